using Microsoft.Data.Sqlite;
using Newtonsoft.Json;

namespace HydraShared.Entities
{
    /// <summary>
    /// The portal's data store: one SQLite file shared with the worker engine, one table per entity
    /// type (Id, Json). Filters run in C# on the deserialized rows.
    /// </summary>
    public static class Repository
    {
        static readonly Type[] Tables =
        {
            typeof(Action), typeof(Scene), typeof(HostPoolEntity), typeof(SessionHostEntity), typeof(UserSessionEntity),
            typeof(RoleBasedAccessByUserGroupId), typeof(SystemState), typeof(SystemNotification), typeof(Script),
            typeof(ScriptCollection), typeof(AzResourceAutomation), typeof(WorkerEngineEntity), typeof(SpReminder)
        };
        static readonly TimeSpan GlobalConfigInterval = TimeSpan.FromSeconds(60);

        static string connectionString;
        static bool runningFromPortal;
        static SystemStateGlobalConfig globalConfig;
        static DateTime globalConfigReadUtc;

        /// <summary>Marks this process as the portal, which caches the global config.</summary>
        public static void RunningFromPortal() => runningFromPortal = true;

        /// <summary>Points the repository at the database file and creates the tables that are missing.</summary>
        internal static async Task OpenDatabaseAsync(string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            connectionString = new SqliteConnectionStringBuilder { DataSource = path }.ToString();
            globalConfig = null;
            await RunAsync("PRAGMA journal_mode=WAL");
            foreach (var table in Tables)
            {
                await RunAsync($"CREATE TABLE IF NOT EXISTS \"{table.Name}\" (Id TEXT PRIMARY KEY, Json TEXT NOT NULL)");
            }
        }

        /// <summary>Runs one statement on its own connection and returns the first column of each row.</summary>
        static async Task<List<string>> RunAsync(string sql, string id = null, string json = null)
        {
            using var connection = new SqliteConnection(connectionString);
            await connection.OpenAsync();
            using var command = connection.CreateCommand();
            // The engine writes the same file from another process: wait for its locks.
            command.CommandText = "PRAGMA busy_timeout=10000";
            await command.ExecuteNonQueryAsync();
            command.CommandText = sql;
            if (id != null) command.Parameters.AddWithValue("$id", id);
            if (json != null) command.Parameters.AddWithValue("$json", json);
            using var reader = await command.ExecuteReaderAsync();
            var rows = new List<string>();
            while (await reader.ReadAsync()) rows.Add(reader.GetString(0));
            return rows;
        }

        static string Table<T>() => "\"" + typeof(T).Name + "\"";

        /// <summary>Inserts or replaces the entity stored under id.</summary>
        public static Task StoreAsync<T>(string id, T entity) =>
            RunAsync($"INSERT OR REPLACE INTO {Table<T>()} (Id, Json) VALUES ($id, $json)", id, JsonConvert.SerializeObject(entity));

        /// <summary>The entity stored under id, or default when there is none.</summary>
        public static async Task<T> GetAsync<T>(string id)
        {
            var rows = await RunAsync($"SELECT Json FROM {Table<T>()} WHERE Id = $id", id);
            return rows.Count == 0 ? default : JsonConvert.DeserializeObject<T>(rows[0]);
        }

        public static async Task<List<T>> GetAllAsync<T>() =>
            (await RunAsync($"SELECT Json FROM {Table<T>()}")).Select(JsonConvert.DeserializeObject<T>).ToList();

        /// <summary>True when a row was deleted.</summary>
        public static async Task<bool> DeleteAsync<T>(string id) =>
            (await RunAsync($"DELETE FROM {Table<T>()} WHERE Id = $id RETURNING Id", id)).Count > 0;

        static bool Same(string a, string b) => !string.IsNullOrEmpty(a) && string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

        /// <summary>A new action (empty Id) gets an Id and CreatedUtc; its state is kept, so it waits for the worker.</summary>
        public static Task ActionSetOrUpdateAsync(Action action)
        {
            if (action.Id == Guid.Empty)
            {
                action.Id = Guid.NewGuid();
                action.CreatedUtc = DateTime.UtcNow;
            }
            return StoreAsync(action.Id.ToString(), action);
        }

        public static Task<Action> ActionGetAsync(Guid id) => GetAsync<Action>(id.ToString());

        /// <summary>
        /// Newest first, at most top: the actions created by upnOrEmptyForAll (empty = all users) or
        /// in one of the full-admin tenants, of the given type (UNKNOWN = all), from the last days.
        /// </summary>
        public static async Task<List<Action>> ActionsGetAsync(string upnOrEmptyForAll, ActionType filter, int lastDays, int top, List<Guid> fullAdminTenants)
        {
            var now = DateTime.UtcNow;
            return (await GetAllAsync<Action>())
                .Where(a => string.IsNullOrEmpty(upnOrEmptyForAll) || Same(a.CreatedFrom, upnOrEmptyForAll) || (fullAdminTenants?.Contains(a.Scene) ?? false))
                .Where(a => filter == ActionType.UNKNOWN || a.Type == filter)
                .Where(a => (now - a.CreatedUtc).TotalDays <= lastDays)
                .OrderByDescending(a => a.CreatedUtc)
                .Take(top)
                .ToList();
        }

        /// <summary>The GlobalConfig system state (defaults when none), cached for an interval in the portal.</summary>
        public static async Task<SystemStateGlobalConfig> SystemStateGlobalConfigGetInterval()
        {
            if (runningFromPortal && globalConfig != null && DateTime.UtcNow - globalConfigReadUtc < GlobalConfigInterval) return globalConfig;
            var store = (await SystemStateGetAsync(SystemStateType.GlobalConfig))?.Store;
            SystemStateGlobalConfig config = null;
            try
            {
                if (!string.IsNullOrEmpty(store)) config = JsonConvert.DeserializeObject<SystemStateGlobalConfig>(store);
            }
            catch (JsonException)
            {
            }
            globalConfigReadUtc = DateTime.UtcNow;
            return globalConfig = config ?? new SystemStateGlobalConfig();
        }

        public static Task<SystemState> SystemStateGetAsync(SystemStateType id) => GetAsync<SystemState>(id.ToString());

        public static async Task<bool> SystemStateSetOrUpdateAsync(SystemState state)
        {
            if (state == null) return false;
            await StoreAsync(state.Id.ToString(), state);
            if (state.Id == SystemStateType.GlobalConfig) globalConfig = null;
            return true;
        }

        /// <summary>Notifications whose window StartUtc &lt;= now &lt; EndUtc holds.</summary>
        public static async Task<IEnumerable<SystemNotification>> SystemNotificationsActiveGetAsync()
        {
            var now = DateTime.UtcNow;
            return (await GetAllAsync<SystemNotification>()).Where(n => n.StartUtc <= now && now < n.EndUtc).ToList();
        }

        public static Task<SessionHostEntity> SessionHostEntityGetAsync(Guid id, Correlation? correlation = null) => GetAsync<SessionHostEntity>(id.ToString());

        /// <summary>The scene's session host whose resource id (…/hostpools/{pool}/sessionhosts/{host}) matches, ignoring case.</summary>
        public static async Task<SessionHostEntity> SessionHostEntityGetAsync(Guid scene, string resourceId, Correlation? correlation = null) =>
            (await GetAllAsync<SessionHostEntity>()).FirstOrDefault(h => h.Scene == scene && Same(h.ResourceId, resourceId));

        public static async Task<IEnumerable<SessionHostEntity>> SessionHostEntitiesGetAsync(Guid hostPoolId) =>
            (await GetAllAsync<SessionHostEntity>()).Where(h => h.HostPoolId == hostPoolId).ToList();

        public static async Task<IEnumerable<SessionHostEntity>> SessionHostEntitiesGetAsync(List<Guid> ids, Correlation? correlation) =>
            (await GetAllAsync<SessionHostEntity>()).Where(h => ids.Contains(h.Id)).ToList();

        public static async Task<List<SessionHostEntity>> SessionHostEntitiesGetByAssignedUserAsync(string upn, Correlation? correlation = null) =>
            (await GetAllAsync<SessionHostEntity>()).Where(h => Same(h.AssignedUser, upn)).ToList();

        public static Task<List<SessionHostEntity>> SessionHostEntitiesGetAllHostsAsync(Correlation? correlation) => GetAllAsync<SessionHostEntity>();

        public static Task<UserSessionEntity> UserSessionEntityGetAsync(Guid id) => GetAsync<UserSessionEntity>(id.ToString());

        /// <summary>The sessions of a host pool; Guid.Empty gives all sessions.</summary>
        public static async Task<IEnumerable<UserSessionEntity>> UserSessionsOverviewGetAsync(Guid hostPoolId) =>
            (await GetAllAsync<UserSessionEntity>()).Where(s => hostPoolId == Guid.Empty || s.HostPoolId == hostPoolId).ToList();

        public static async Task<List<UserSessionEntity>> UserSessionsOverviewByUserGetAsync(string upn) =>
            (await GetAllAsync<UserSessionEntity>()).Where(s => Same(s.Upn, upn)).ToList();

        public static Task<HostPoolEntity> HostPoolEntityGetAsync(Guid id) => GetAsync<HostPoolEntity>(id.ToString());
        public static Task<List<HostPoolEntity>> HostPoolEntitiesGetAsync() => GetAllAsync<HostPoolEntity>();

        /// <summary>Null when the pool or its configuration is missing.</summary>
        public static async Task<HostPoolConfiguration> HostPoolEntityConfigurationGetAsync(Guid hostPoolId)
        {
            return ConfigurationOf(await HostPoolEntityGetAsync(hostPoolId));
        }

        static HostPoolConfiguration ConfigurationOf(HostPoolEntity hostPool) =>
            string.IsNullOrEmpty(hostPool?.Configuration) ? null : JsonConvert.DeserializeObject<HostPoolConfiguration>(hostPool.Configuration);

        /// <summary>False when the pool is missing.</summary>
        public static async Task<bool> HostPoolEntityConfigurationSetAsync(Guid hostPoolId, HostPoolConfiguration configuration)
        {
            var hostPool = await HostPoolEntityGetAsync(hostPoolId);
            if (hostPool == null) return false;
            hostPool.Configuration = JsonConvert.SerializeObject(configuration);
            await StoreAsync(hostPool.Id.ToString(), hostPool);
            return true;
        }

        static HostPoolOverview Overview(HostPoolEntity hp) =>
            new HostPoolOverview { Id = hp.Id, Scene = hp.Scene, ResourceId = hp.ResourceId, Name = Tools.Az.GetPartOfId(hp.ResourceId ?? "", 8) };

        public static async Task<IEnumerable<HostPoolOverview>> HostPoolsOverviewGetAsync() =>
            (await HostPoolEntitiesGetAsync()).Select(Overview).ToList();

        /// <summary>Null when the pool is missing.</summary>
        public static async Task<HostPoolOverview> HostPoolsOverviewWithConfigurationGetAsync(Guid hostPoolId)
        {
            var hostPool = await HostPoolEntityGetAsync(hostPoolId);
            if (hostPool == null) return null;
            var overview = Overview(hostPool);
            overview.Configuration = ConfigurationOf(hostPool);
            return overview;
        }

        /// <summary>
        /// Counts of the pool's session hosts and user sessions, in total ("SessionHosts") and by
        /// state ("SessionHosts.Available", "UserSessions.Active", ...).
        /// </summary>
        public static async Task<IEnumerable<HostPoolStatisticDetail>> LocalHostPoolStatisticsGetAsync(Guid hostPoolId)
        {
            var hosts = (await SessionHostEntitiesGetAsync(hostPoolId))
                .Select(h => JsonConvert.DeserializeObject<V2.SessionHost>(h.Resource ?? "")?.Properties?.Status ?? "Unknown").ToList();
            var sessions = (await GetAllAsync<UserSessionEntity>()).Where(s => s.HostPoolId == hostPoolId)
                .Select(s => (JsonConvert.DeserializeObject<V2.UserSession>(s.Resource ?? "")?.Properties?.SessionState ?? V2.SessionState.Unknown).ToString()).ToList();
            IEnumerable<HostPoolStatisticDetail> Count(string name, List<string> states) =>
                states.GroupBy(n => n).OrderBy(g => g.Key).Select(g => new HostPoolStatisticDetail { Name = name + "." + g.Key, Count = g.Count() })
                    .Prepend(new HostPoolStatisticDetail { Name = name, Count = states.Count });
            return Count("SessionHosts", hosts).Concat(Count("UserSessions", sessions)).ToList();
        }

        /// <summary>The enabled scenes, or all scenes with includeDisabled.</summary>
        public static async Task<IEnumerable<Scene>> ScenesGetAsync(bool includeDisabled) =>
            (await GetAllAsync<Scene>()).Where(s => includeDisabled || s.Enabled).ToList();

        public static async Task<Dictionary<Guid, string>> ScenesGetNamesByIdAsync() =>
            (await GetAllAsync<Scene>()).ToDictionary(s => s.Id, s => s.DisplayName);

        /// <summary>The user's own rows (UPN ignoring case) and the rows of the groups given.</summary>
        public static async Task<List<RoleBasedAccessByUserGroupId>> RoleBasedAccessByUserGroupIdGetAsync(string upn, List<Guid> groupIds) =>
            (await GetAllAsync<RoleBasedAccessByUserGroupId>())
                .Where(r => r.GroupId == Guid.Empty ? Same(r.UpnOrGroupName, upn) : (groupIds?.Contains(r.GroupId) ?? false)).ToList();

        public static async Task<IEnumerable<RoleBasedAccessByUserGroupId>> RoleBasedAccessGetAsync() => await GetAllAsync<RoleBasedAccessByUserGroupId>();

        public static Task<Script> ScriptGetAsync(Guid id) => GetAsync<Script>(id.ToString());

        /// <summary>All scripts; the short version leaves out Code.</summary>
        public static async Task<IEnumerable<Script>> ScriptsGetAsync(bool shortVersion)
        {
            var scripts = await GetAllAsync<Script>();
            if (shortVersion) scripts.ForEach(s => s.Code = null);
            return scripts;
        }

        public static Task<IEnumerable<Script>> ScriptsGetShortAsync() => ScriptsGetAsync(true);

        /// <summary>A new script (empty Id) gets an Id.</summary>
        public static async Task<bool> ScriptSetOrUpdateAsync(Script script)
        {
            if (script.Id == Guid.Empty) script.Id = Guid.NewGuid();
            await StoreAsync(script.Id.ToString(), script);
            return true;
        }

        public static Task<bool> ScriptDeleteAsync(Guid id) => DeleteAsync<Script>(id.ToString());

        public static Task<ScriptCollection> ScriptCollectionGetAsync(Guid id) => GetAsync<ScriptCollection>(id.ToString());
        public static async Task<IEnumerable<ScriptCollection>> ScriptCollectionsGetAsync() => await GetAllAsync<ScriptCollection>();

        /// <summary>All collections without their steps (Configuration).</summary>
        public static async Task<IEnumerable<ScriptCollection>> ScriptCollectionsShortGetAsync()
        {
            var collections = await GetAllAsync<ScriptCollection>();
            collections.ForEach(c => c.Configuration = null);
            return collections;
        }

        /// <summary>A new collection (empty Id) gets an Id.</summary>
        public static async Task<bool> ScriptCollectionSetOrUpdateAsync(ScriptCollection scriptCollection)
        {
            if (scriptCollection.Id == Guid.Empty) scriptCollection.Id = Guid.NewGuid();
            await StoreAsync(scriptCollection.Id.ToString(), scriptCollection);
            return true;
        }

        public static Task<bool> ScriptCollectionDeleteAsync(Guid id) => DeleteAsync<ScriptCollection>(id.ToString());

        /// <summary>True for an empty id, or for a script or collection that is shared (empty scene) or belongs to the scene.</summary>
        public static async Task<bool> ScriptOrCollectionAllowedInScene(Guid sceneId, Guid scriptOrCollectionId)
        {
            if (scriptOrCollectionId == Guid.Empty) return true;
            var scene = (await ScriptGetAsync(scriptOrCollectionId))?.Scene ?? (await ScriptCollectionGetAsync(scriptOrCollectionId))?.Scene;
            return scene == Guid.Empty || scene == sceneId;
        }

        public static Task<AzResourceAutomation> AzResourceAutomationGetAsync(Guid id) => GetAsync<AzResourceAutomation>(id.ToString());

        public static async Task<IEnumerable<AzResourceAutomation>> AzResourceAutomationsGetAsync(List<Guid> sceneIds, AzResourceAutomationType type, bool enabledOnly) =>
            (await GetAllAsync<AzResourceAutomation>()).Where(a => sceneIds.Contains(a.Scene) && a.Type == type && (a.Enabled || !enabledOnly)).ToList();

        /// <summary>The scene's automations of the type; with a resource id only that resource's (ignoring case).</summary>
        public static async Task<List<AzResourceAutomation>> AzResourceAutomationsGetAsync(Guid sceneId, AzResourceAutomationType type, string resourceId = null) =>
            (await GetAllAsync<AzResourceAutomation>()).Where(a => a.Scene == sceneId && a.Type == type && (resourceId == null || Same(a.ResourceId, resourceId))).ToList();

        /// <summary>Stores the engine's flag row (restart/update requested by AssignedUser).</summary>
        public static async Task<bool> WorkerEngineSetOrUpdateAsync(WorkerEngineEntity entity)
        {
            await StoreAsync(entity.Id.ToString(), entity);
            return true;
        }

        /// <summary>The user's reminder row, or one with an empty Upn when there is none.</summary>
        public static async Task<SpReminder> LocalSpReminderGetAsync(string upn) =>
            await GetAsync<SpReminder>(upn.ToLowerInvariant()) ?? new SpReminder { Upn = "" };

        public static Task LocalSpReminderAddAsync(string upn) =>
            StoreAsync(upn.ToLowerInvariant(), new SpReminder { Upn = upn, LastReminded = DateTime.UtcNow });
    }
}
