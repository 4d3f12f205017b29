/*
 * Holds the fields a view shows for one user session, such as its state, user, host pool, host and
 * session id. Advanced starts as an empty UserSessionAdvanced, so it is not null unless a caller
 * sets it to null.
 */
using System;
using HydraShared;
using HydraShared.Entities;
using HydraShared.V2;

namespace Portal.Models
{
    public class UserSessionViewModel
    {
        public Guid Id { get; set; }
        public Guid HpId { get; set; }
        public SessionState SessionState { get; set; }
        public string Upn { get; set; }
        public string HostPoolName { get; set; }
        public string SessionHostName { get; set; }
        public int SessionId { get; set; }
        public string ActiveDirectoryUserName { get; set; }
        public string ApplicationType { get; set; }

        public bool VmWinSockAvailable { get; set; }

        public DateTime CreateTime { get; set; }

        public UserSessionAdvanced Advanced { get; set; } = new UserSessionAdvanced();
    }
}
