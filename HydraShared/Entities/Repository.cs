namespace HydraShared.Entities
{
    /// <summary>
    /// The portal's data store.
    /// </summary>
    public static class Repository
    {
        const string Issue = "Repository: store and query every entity in a SQLite database";

        public static void RunningFromPortal() => throw new NotImplementedException(Issue);

        public static Task ActionSetOrUpdateAsync(Action action) => throw new NotImplementedException(Issue);
        public static Task<Action> ActionGetAsync(Guid id) => throw new NotImplementedException(Issue);
        public static Task<List<Action>> ActionsGetAsync(string upnOrEmptyForAll, ActionType filter, int lastDays, int top, List<Guid> fullAdminTenants) => throw new NotImplementedException(Issue);

        public static Task<SystemStateGlobalConfig> SystemStateGlobalConfigGetInterval() => throw new NotImplementedException(Issue);
        public static Task<SystemState> SystemStateGetAsync(SystemStateType id) => throw new NotImplementedException(Issue);
        public static Task<bool> SystemStateSetOrUpdateAsync(SystemState state) => throw new NotImplementedException(Issue);
        public static Task<IEnumerable<SystemNotification>> SystemNotificationsActiveGetAsync() => throw new NotImplementedException(Issue);

        public static Task<SessionHostEntity> SessionHostEntityGetAsync(Guid id, Correlation? correlation = null) => throw new NotImplementedException(Issue);
        public static Task<SessionHostEntity> SessionHostEntityGetAsync(Guid scene, string resourceId, Correlation? correlation = null) => throw new NotImplementedException(Issue);
        public static Task<IEnumerable<SessionHostEntity>> SessionHostEntitiesGetAsync(Guid hostPoolId) => throw new NotImplementedException(Issue);
        public static Task<IEnumerable<SessionHostEntity>> SessionHostEntitiesGetAsync(List<Guid> ids, Correlation? correlation) => throw new NotImplementedException(Issue);
        public static Task<List<SessionHostEntity>> SessionHostEntitiesGetByAssignedUserAsync(string upn, Correlation? correlation = null) => throw new NotImplementedException(Issue);
        public static Task<List<SessionHostEntity>> SessionHostEntitiesGetAllHostsAsync(Correlation? correlation) => throw new NotImplementedException(Issue);

        public static Task<UserSessionEntity> UserSessionEntityGetAsync(Guid id) => throw new NotImplementedException(Issue);
        public static Task<IEnumerable<UserSessionEntity>> UserSessionsOverviewGetAsync(Guid hostPoolId) => throw new NotImplementedException(Issue);
        public static Task<List<UserSessionEntity>> UserSessionsOverviewByUserGetAsync(string upn) => throw new NotImplementedException(Issue);

        public static Task<HostPoolEntity> HostPoolEntityGetAsync(Guid id) => throw new NotImplementedException(Issue);
        public static Task<List<HostPoolEntity>> HostPoolEntitiesGetAsync() => throw new NotImplementedException(Issue);
        public static Task<HostPoolConfiguration> HostPoolEntityConfigurationGetAsync(Guid hostPoolId) => throw new NotImplementedException(Issue);
        public static Task<bool> HostPoolEntityConfigurationSetAsync(Guid hostPoolId, HostPoolConfiguration configuration) => throw new NotImplementedException(Issue);
        public static Task<IEnumerable<HostPoolOverview>> HostPoolsOverviewGetAsync() => throw new NotImplementedException(Issue);
        public static Task<HostPoolOverview> HostPoolsOverviewWithConfigurationGetAsync(Guid hostPoolId) => throw new NotImplementedException(Issue);
        public static Task<IEnumerable<HostPoolStatisticDetail>> LocalHostPoolStatisticsGetAsync(Guid hostPoolId) => throw new NotImplementedException(Issue);

        public static Task<IEnumerable<Scene>> ScenesGetAsync(bool includeDisabled) => throw new NotImplementedException(Issue);
        public static Task<Dictionary<Guid, string>> ScenesGetNamesByIdAsync() => throw new NotImplementedException(Issue);

        public static Task<List<RoleBasedAccessByUserGroupId>> RoleBasedAccessByUserGroupIdGetAsync(string upn, List<Guid> groupIds) => throw new NotImplementedException(Issue);
        public static Task<IEnumerable<RoleBasedAccessByUserGroupId>> RoleBasedAccessGetAsync() => throw new NotImplementedException(Issue);

        public static Task<Script> ScriptGetAsync(Guid id) => throw new NotImplementedException(Issue);
        public static Task<IEnumerable<Script>> ScriptsGetAsync(bool withCode) => throw new NotImplementedException(Issue);
        public static Task<IEnumerable<Script>> ScriptsGetShortAsync() => throw new NotImplementedException(Issue);
        public static Task<bool> ScriptSetOrUpdateAsync(Script script) => throw new NotImplementedException(Issue);
        public static Task<bool> ScriptDeleteAsync(Guid id) => throw new NotImplementedException(Issue);

        public static Task<ScriptCollection> ScriptCollectionGetAsync(Guid id) => throw new NotImplementedException(Issue);
        public static Task<IEnumerable<ScriptCollection>> ScriptCollectionsGetAsync() => throw new NotImplementedException(Issue);
        public static Task<IEnumerable<ScriptCollection>> ScriptCollectionsShortGetAsync() => throw new NotImplementedException(Issue);
        public static Task<bool> ScriptCollectionSetOrUpdateAsync(ScriptCollection scriptCollection) => throw new NotImplementedException(Issue);
        public static Task<bool> ScriptCollectionDeleteAsync(Guid id) => throw new NotImplementedException(Issue);
        public static Task<bool> ScriptOrCollectionAllowedInScene(Guid sceneId, Guid scriptOrCollectionId) => throw new NotImplementedException(Issue);

        public static Task<AzResourceAutomation> AzResourceAutomationGetAsync(Guid id) => throw new NotImplementedException(Issue);
        public static Task<IEnumerable<AzResourceAutomation>> AzResourceAutomationsGetAsync(List<Guid> sceneIds, AzResourceAutomationType type, bool enabledOnly) => throw new NotImplementedException(Issue);
        public static Task<List<AzResourceAutomation>> AzResourceAutomationsGetAsync(Guid sceneId, AzResourceAutomationType type, string resourceId = null) => throw new NotImplementedException(Issue);

        public static Task<bool> WorkerEngineSetOrUpdateAsync(WorkerEngineEntity entity) => throw new NotImplementedException(Issue);

        public static Task<SpReminder> LocalSpReminderGetAsync(string upn) => throw new NotImplementedException(Issue);
        public static Task LocalSpReminderAddAsync(string upn) => throw new NotImplementedException(Issue);
    }
}
