/*
 * Plain data classes that the repository stores as Newtonsoft JSON, one SQLite table per type,
 * with each row keyed by a string. For most types that key is the Id Guid. SpReminder uses the
 * lowercased UPN, and SystemState uses the enum name. Several classes carry more JSON in string
 * properties, so those schemas live in other types and only the reader deserializes them.
 * Guid.Empty serves as a wildcard or an unassigned marker: a new Action, Script or
 * ScriptCollection gets its Id when first stored, and an empty Scene or GroupId changes how rows
 * are matched.
 */
namespace HydraShared.Entities
{
    /// <summary>
    /// A job for the worker engine. Configuration holds the job's input as JSON.
    /// </summary>
    public class Action
    {
        /// <summary>
        /// Guid.Empty marks a new action: ActionSetOrUpdateAsync then assigns a fresh Id and sets
        /// CreatedUtc, so callers leave both unset.
        /// </summary>
        public Guid Id { get; set; }
        public Guid TargetId { get; set; }
        public Guid Scene { get; set; }
        public ActionType Type { get; set; }
        public ActionState State { get; set; }
        public ResourceType ResourceType { get; set; }
        public string ResourceId { get; set; }
        public string ResourceName { get; set; }
        /// <summary>
        /// Compared with the requesting UPN ignoring case when actions are listed; a null or empty
        /// value never matches a user, so such an action appears only in the all-users listing or
        /// through a full-admin tenant.
        /// </summary>
        public string CreatedFrom { get; set; }
        public string Configuration { get; set; }
        public string Result { get; set; }
        public string Exception { get; set; }
        /// <summary>
        /// Drives both the newest-first order and the lastDays window in ActionsGetAsync: with
        /// lastDays 7, an action created 7.5 days ago has TotalDays 7.5 and is left out.
        /// </summary>
        public DateTime CreatedUtc { get; set; }
        public DateTime FinishedUtc { get; set; }
    }

    public class Scene
    {
        public Guid Id { get; set; }
        public string DisplayName { get; set; }
        /// <summary>
        /// ScenesGetAsync(false) drops disabled scenes, while the authentication engine loads all
        /// scenes, disabled ones included.
        /// </summary>
        public bool Enabled { get; set; }
        public Guid AadTenantId { get; set; }
        public Guid AadApplicationId { get; set; }
        public Guid ResTenantId { get; set; }
        public Guid ResApplicationId { get; set; }
        public Guid ResApplication2Id { get; set; }
        public Guid ResApplication3Id { get; set; }
        public Guid ResApplication4Id { get; set; }
        public Guid ResApplication5Id { get; set; }
        /// <summary>The resource application's client secret, encrypted with the crypto key.</summary>
        public string ResApplicationSecret { get; set; }
    }

    public class HostPoolEntity
    {
        public Guid Id { get; set; }
        public Guid Scene { get; set; }
        /// <summary>
        /// Passed with 8 to Tools.Az.GetPartOfId to form the Name in host pool overviews; null is
        /// passed as an empty string.
        /// </summary>
        public string ResourceId { get; set; }
        /// <summary>JSON of <see cref="HydraShared.V2.HostPool"/>.</summary>
        public string Resource { get; set; }
        /// <summary>JSON of <see cref="HydraShared.HostPoolConfiguration"/>.</summary>
        public string Configuration { get; set; }
    }

    public class SessionHostEntity
    {
        public Guid Id { get; set; }
        public Guid Scene { get; set; }
        public Guid HostPoolId { get; set; }
        /// <summary>
        /// Looked up within one scene by a case-insensitive match; a null or empty id never matches
        /// any lookup.
        /// </summary>
        public string ResourceId { get; set; }
        public string VmResourceId { get; set; }
        public string AssignedUser { get; set; }
        /// <summary>JSON of <see cref="HydraShared.SessionHostAdvanced"/>.</summary>
        public string Advanced { get; set; }
        /// <summary>JSON of <see cref="HydraShared.V2.SessionHost"/>.</summary>
        public string Resource { get; set; }
        public DateTime ChangedUtc { get; set; }
        public string DeploymentState { get; set; }
        public string DeploymentType { get; set; }
    }

    public class UserSessionEntity
    {
        public Guid Id { get; set; }
        public Guid Scene { get; set; }
        public Guid HostPoolId { get; set; }
        public string Upn { get; set; }
        /// <summary>The session's id: .../hostpools/{pool}/sessionhosts/{host}/usersessions/{n}.</summary>
        public string ResourceId { get; set; }
        public string SessionHostResourceId { get; set; }
        /// <summary>JSON of <see cref="HydraShared.V2.UserSession"/>.</summary>
        public string Resource { get; set; }
        /// <summary>JSON of <see cref="HydraShared.UserSessionAdvanced"/>.</summary>
        public string Advanced { get; set; }
    }

    public class WorkerEngineEntity
    {
        public const string StaticPartitionKey = "WorkerEngine";

        public Guid Id { get; set; }
        public string PartitionKey { get; set; }
        public string AssignedUser { get; set; }
    }

    /// <summary>
    /// One role assignment: a user (by UPN) or a group (by id) holds Role on a scene and host pool;
    /// Guid.Empty stands for all scenes or all host pools.
    /// </summary>
    public class RoleBasedAccessByUserGroupId
    {
        public Guid Id { get; set; }
        /// <summary>
        /// Guid.Empty makes this a user row, matched on UpnOrGroupName ignoring case; any other
        /// value is matched only against the caller's group ids, and UpnOrGroupName is then not
        /// compared.
        /// </summary>
        public Guid GroupId { get; set; }
        public string UpnOrGroupName { get; set; }
        public Guid SceneId { get; set; }
        public Guid HostPoolId { get; set; }
        public RoleBasedAccessRole Role { get; set; }
        public string Note { get; set; }
    }

    /// <summary>A role row as listed to administrators, with its "scene;hostpool" scope key.</summary>
    public class RoleBasedAccessView : RoleBasedAccessByUserGroupId
    {
        public string SceneHpIdf { get; set; }
    }

    public class RoleBasedAccessScopesView
    {
        public string Scope { get; set; }
        public string SceneHpIdf { get; set; }
    }

    public class SystemNotification
    {
        public Guid Id { get; set; }
        /// <summary>Guid.Empty for a notification to every scene.</summary>
        public Guid Scene { get; set; }
        public string Message { get; set; }
        /// <summary>
        /// A notification is active from StartUtc inclusive up to EndUtc exclusive, so one with
        /// EndUtc equal to StartUtc is never shown.
        /// </summary>
        public DateTime StartUtc { get; set; }
        public DateTime EndUtc { get; set; }
    }

    public class SystemState
    {
        /// <summary>
        /// The row key is this value's name rather than its number, so each enum member addresses
        /// exactly one row; Store holds that row's payload, such as the GlobalConfig JSON or the
        /// web-socket key.
        /// </summary>
        public SystemStateType Id { get; set; }
        public string Store { get; set; }
        public string Message { get; set; }
    }

    public class SystemStateGlobalConfig
    {
        /// <summary>
        /// Read through SystemStateGlobalConfigGetInterval, which caches the value in the portal
        /// for up to 60 seconds, so a change can take a minute to show there; a missing or
        /// unreadable GlobalConfig leaves both flags false.
        /// </summary>
        public bool ScriptCollectionAllowHostPoolAdmins { get; set; }
        public bool ScriptCollectionAllowHostPoolAdminsSeeSharedScripts { get; set; }
    }

    /// <summary>Scene Guid.Empty marks a script shared by all scenes.</summary>
    public class Script
    {
        public Guid Id { get; set; }
        public Guid Scene { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Set to null in the short listing, so storing a script obtained from
        /// ScriptsGetAsync(true) back would erase its code.
        /// </summary>
        public string Code { get; set; }
        public string Parameters { get; set; }
        public bool Internal { get; set; }
        public bool Edit { get; set; }
        public DateTime ChangedUtc { get; set; }
    }

    public class ScriptCollection
    {
        public Guid Id { get; set; }
        public Guid Scene { get; set; }
        public string Name { get; set; }
        public bool Internal { get; set; }
        public bool Edit { get; set; }
        public DateTime ChangedUtc { get; set; }
        /// <summary>
        /// ScriptCollectionsShortGetAsync sets this to null despite the initializer, so code that
        /// handles short collections must allow null.
        /// </summary>
        public ScriptCollectionConfiguration Configuration { get; set; } = new ScriptCollectionConfiguration();
    }

    public class ScriptCollectionConfiguration
    {
        public List<ScriptCollectionStep> RunScriptSteps { get; set; } = new List<ScriptCollectionStep>();
        public List<ScriptCollectionStep> OnErrorScriptSteps { get; set; } = new List<ScriptCollectionStep>();
    }

    public class ScriptCollectionStep
    {
        public ScriptActionEnum ScriptAction { get; set; }
        public Guid ScriptId { get; set; }
    }

    public class AzResourceAutomation
    {
        public Guid Id { get; set; }
        public Guid Scene { get; set; }
        public string ResourceId { get; set; }
        public AzResourceAutomationType Type { get; set; }
        public bool Enabled { get; set; }
        public string ConfigurationJson { get; set; }
        public DateTime LastRunTimeUtc { get; set; }
        public DateTime NextRunUtc { get; set; }
        public DateTime LastTimeSeenUtc { get; set; }
        public string LastRunMessage { get; set; }
    }

    public class UpnHostPool
    {
        public Guid HostPoolId { get; set; }
        public Guid SessionId { get; set; }
        public string Upn { get; set; }
    }

    public class ActionsBody
    {
        public List<Guid> Ids { get; set; } = new List<Guid>();
        public ActionType Action { get; set; }
    }

    /// <summary>Tags the repository calls of one request for tracing.</summary>
    public struct Correlation
    {
    }

    /// <summary>When a user was last reminded of expiring service-principal secrets.</summary>
    public class SpReminder
    {
        /// <summary>
        /// Stored under the lowercased UPN; when no row exists, the lookup returns an instance with
        /// Upn "" and LastReminded at DateTime.MinValue, which reads as never reminded.
        /// </summary>
        public string Upn { get; set; } = "";
        public DateTime LastReminded { get; set; }
    }
}
