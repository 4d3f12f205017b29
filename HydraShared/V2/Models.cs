/*
 * Plain data classes for host pools, session hosts and user sessions, each holding an Id and a
 * Name, with its details in a nested Properties object that the initializer creates, so a newly
 * built instance already has one.
 */
namespace HydraShared.V2
{
    /// <summary>
    /// Resource Manager shapes of the desktop virtualization resources, as stored by the worker.
    /// </summary>
    public class HostPool
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Location { get; set; }
        public HostPoolProperties Properties { get; set; } = new HostPoolProperties();
    }

    public class HostPoolProperties
    {
        public string FriendlyName { get; set; }
        public string HostPoolType { get; set; }
        /// <summary>
        /// An unset value reads as BreadthFirst, the enum's zero member.
        /// </summary>
        public SessionHostLoadBalancingAlgorithm LoadBalancerType { get; set; }
    }

    public enum SessionHostLoadBalancingAlgorithm
    {
        BreadthFirst,
        DepthFirst,
        Persistent,
        Automatic
    }

    public class SessionHost
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public SessionHostProperties Properties { get; set; } = new SessionHostProperties();
    }

    public class SessionHostProperties
    {
        public string Status { get; set; }
        /// <summary>
        /// False by default, so a host built without this set reports no new sessions allowed.
        /// </summary>
        public bool AllowNewSession { get; set; }
        /// <summary>
        /// A count of sessions on the host, 0 when unset.
        /// </summary>
        public int Sessions { get; set; }
        public string AssignedUser { get; set; }
        /// <summary>
        /// A resource id that can be split with Tools.Az, where segment 2 is the subscription and 4
        /// the resource group.
        /// </summary>
        public string ResourceId { get; set; }
    }

    public class UserSession
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public UserSessionProperties Properties { get; set; } = new UserSessionProperties();
    }

    public class UserSessionProperties
    {
        public string UserPrincipalName { get; set; }
        public string ActiveDirectoryUserName { get; set; }
        public string ApplicationType { get; set; }
        /// <summary>
        /// An unset state reads as Unknown, the zero member.
        /// </summary>
        public SessionState SessionState { get; set; }
        /// <summary>
        /// DateTime.MinValue when the field is absent; its Kind depends on the deserializer that
        /// fills it.
        /// </summary>
        public DateTime CreateTime { get; set; }
    }

    public enum SessionState
    {
        Unknown,
        Active,
        Disconnected,
        Pending,
        LogOff,
        UserProfileDiskMounted
    }
}
