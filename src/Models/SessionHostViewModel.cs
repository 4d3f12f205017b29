/*
 * Extends the session host entity with its V2 resource and advanced details for views.
 */
using HydraShared;
using HydraShared.Entities;
using HydraShared.V2;

namespace Portal.Models
{
    public class SessionHostViewModel : SessionHostEntity
    {
        public HydraShared.V2.SessionHost Resource { get; set; }
        public SessionHostAdvanced Advanced { get; set; }
    }
}
