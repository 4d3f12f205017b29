/*
 * Enumerations kept inside the entities' JSON. Newtonsoft writes enums as numbers by default, so
 * the numbers persist; SystemStateType is the exception, since its names are SystemState row keys.
 * Aliases give several names one value, so different vocabularies compare equal and value checks
 * treat them as one tier.
 */
namespace HydraShared.Entities
{
    /// <summary>
    /// Roles ordered by privilege: a higher value includes every right of a lower one. Names that
    /// parallel code uses for the same tier share its value.
    /// </summary>
    public enum RoleBasedAccessRole
    {
        /// <summary>
        /// Zero is also what a row without a stored Role reads as, below every granted tier; stored
        /// rows keep these numbers, so existing values must stay as they are.
        /// </summary>
        None = 0,
        DesktopUser = 10,
        PowerUser = 20,
        User = 50,
        HostPoolUser = User,
        ReadOnly = 100,
        Viewer = ReadOnly,
        Reader = ReadOnly,
        HostPoolReader = ReadOnly,
        AvdMonitoringReader = ReadOnly,
        SceneReaderAdviser = ReadOnly,
        ReadOwnSessions = ReadOnly,
        /// <summary>
        /// ReadAllSessions (110) outranks every ReadOnly alias, ReadOwnSessions included, since all
        /// of those share 100; a check for at least 110 admits HostPoolContributor and higher but
        /// not Reader.
        /// </summary>
        ReadAllSessions = 110,
        HostPoolContributor = 120,
        HostPoolOwner = 130,
        UserSessionHandler = 200,
        SessionHostHandler = UserSessionHandler,
        Validator = UserSessionHandler,
        SceneHelpdesk = UserSessionHandler,
        Editor = 210,
        Modifier = Editor,
        Contributor = Editor,
        Deployer = Editor,
        Manages = Editor,
        SceneOwner = 250,
        /// <summary>
        /// A host-pool admin row therefore ranks equal to a scene owner (250) in any value
        /// comparison; the row's SceneId and HostPoolId carry the scope, not the role.
        /// </summary>
        HostPoolAdmin = SceneOwner,
        AvdSessionHostsAdministrator = SceneOwner,
        SceneContributor = 300,
        Administrator = 400,
        SceneAdministrator = Administrator,
        SceneAdmin = Administrator,
        Admin = Administrator,
        WorkspaceAdmin = Administrator,
        Owner = 500,
        GlobalAdministrator = Owner,
        DeveloperGlobal = 1000
    }

    /// <summary>
    /// A new action starts as NotDefined (= Waiting) until a worker picks it up.
    /// </summary>
    public enum ActionState
    {
        /// <summary>
        /// Zero is also what an action reads as when its JSON lacks State, so such an action looks
        /// waiting; because aliases share values, ToString may return any of them, so compare
        /// values, not names.
        /// </summary>
        NotDefined = 0,
        Unknown = NotDefined,
        New = NotDefined,
        Waiting = NotDefined,
        Running = 1,
        Stalled = Running,
        Successful = 2,
        Finished = Successful,
        Done = Successful,
        Completed = Successful,
        Error = 3,
        Failed = Error,
        CancellationRequested = 4
    }

    public enum ActionType
    {
        /// <summary>
        /// Later members take consecutive values in declaration order, and stored actions keep
        /// those numbers, so inserting or reordering a member changes what stored rows mean; as an
        /// ActionsGetAsync filter, UNKNOWN selects all types.
        /// </summary>
        UNKNOWN = 0,
        NoAccess,
        NotImplemented,
        ActionLockScene,
        AddSessionHostsPartial,
        ApplyScriptOrCollection,
        AssignUserSessionHost,
        ConfigurationShareDelete,
        DeallocateSessionHost,
        DeleteFSLogix,
        DeleteSessionHost,
        DisconnectUserSession,
        DrainModeOff,
        DrainModeOn,
        HibernateOnlySessionHost,
        HibernateSessionHost,
        HostPoolAddHosts,
        HostPoolSetAutoHealthSettings,
        HostPoolSetAutoLogoffSettings,
        HostPoolSetAutoScalePropertiesShared,
        HostPoolSetAutoScalePropertiesWvdType,
        HostPoolSetBasePropertiesWvdType,
        HostPoolSetDeploymentSettings,
        HostPoolSetDeploymentTags,
        HostPoolSetScriptCollection,
        HostPoolSetSessionHostOsConfigurationClass,
        HostPoolSubstituteHosts,
        HostRequestZipProvideLogs,
        LogOffUserSession,
        LogOffUsersSessionHost,
        MessageUserSession,
        MessageUserSessionHost,
        PowerOnSessionHost,
        RemoveFromHostPool,
        RemoveFromHostPoolWithoutVm,
        ReplaceRecreateSessionHost,
        RestartSessionHost,
        RunScriptSessionHost,
        RunnerScriptCollectionSync,
        SceneResourceSave,
        SceneSetAllScenes,
        SceneStoreRoleBasedAccesses,
        SceneTestServicePrincipal,
        ScriptAddModify,
        ScriptCollectionAddUpdate,
        ScriptCollectionDelete,
        ScriptDelete,
        ScriptSync,
        SecurityUpdate,
        SessionHostMulti,
        SessionHostResize,
        SetNote,
        SetSchedulesSessionHost,
        StorageAccountStoredImage,
        StorageAccountStoredImageDelete,
        VmOsDiskSizeAdjust,
        VmSizeAdjust
    }

    public enum ResourceType
    {
        /// <summary>
        /// Values run from 0 in this order and are stored by number, so only appending keeps stored
        /// rows meaning the same.
        /// </summary>
        File,
        Handler,
        HostPool,
        Runner,
        Script,
        ScriptCollection,
        SessionHost,
        StorageAccount,
        StorageAccountFileShare,
        Vm
    }

    public enum SystemStateType
    {
        /// <summary>
        /// Each name is the id of one SystemState row, so renaming a member detaches its stored
        /// row.
        /// </summary>
        GlobalConfig,
        Maintenance,
        Notifcation,
        NotifcationsKey,
        EmailConfig,
        ChatGBT
    }

    public enum AzResourceAutomationType
    {
        Shell,
        StorageAccountFileShare,
        StorageAccountStoredImage,
        /// <summary>
        /// Shares value 2 with StorageAccountStoredImage, so type filters on automations cannot
        /// tell the two names apart.
        /// </summary>
        VmImageCreation = StorageAccountStoredImage
    }

    public enum ScriptActionEnum
    {
        Direct,
        Collection
    }
}
