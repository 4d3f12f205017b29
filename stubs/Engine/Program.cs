// Stands in for the worker engine, a separate program that is not part of this project. It shares the portal's
// database (HydraShared's Repository) and exchange folder. On start it seeds an empty database from seed.json; then,
// every second, it takes each queued Action, marks it Running, does the part of the job that lives in the portal's
// database (PerformAsync), appends a line to WorkerEngine.log in the exchange folder and finishes the action with a
// result text. What the real engine does to VMs, agents and Azure is not rebuilt: those jobs are logged only.
// Settings as in the portal, from environment variables and the command line: config:LocalExchangePath,
// config:DatabasePath, Hydra-CryptoKey, or config:KeyVaultUri (the key then comes from the vault).
using AutoMapper;
using Azure.Identity;
using HydraShared;
using HydraShared.Entities;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Action = HydraShared.Entities.Action;

static class Engine
{
    static ILogger logger;
    static JObject seed;

    static async Task Main(string[] args)
    {
        var builder = new ConfigurationBuilder().AddEnvironmentVariables().AddCommandLine(args);
        var keyVaultUri = builder.Build()["config:KeyVaultUri"];
        if (!string.IsNullOrEmpty(keyVaultUri)) builder.AddAzureKeyVault(new Uri(keyVaultUri), new DefaultAzureCredential(false));
        var configuration = builder.Build();
        logger = LoggerFactory.Create(n => n.AddSimpleConsole(o => o.SingleLine = true)).CreateLogger("Engine");

        Hydra.HydraClassInit(logger, null, configuration);
        await Hydra.InitializeDatabaseConnectionAndLogAnalyticsAsync();
        var mapper = new Mapper(new MapperConfiguration(cfg =>
        {
            cfg.CreateMap<Scene, AuthenticationEngine.AuthenticationScene>();
            cfg.CreateMap<AuthenticationEngine.AuthenticationScene, Scene>();
        }));
        AuthenticationEngine.Initialize(logger, mapper, configuration);
        await AuthenticationEngine.SetAllCryptoKeys();

        seed = JObject.Parse(await File.ReadAllTextAsync(Path.Combine(AppContext.BaseDirectory, "seed.json")));
        Directory.CreateDirectory(Config.LocalExchangePath);
        if (!(await Repository.ScenesGetAsync(true)).Any()) await SeedAsync();
        await LogAsync($"Engine started, exchange folder {Config.LocalExchangePath}");

        while (true)
        {
            try
            {
                await RunQueueAsync();
            }
            catch (Exception e)
            {
                logger.LogError(e, "Queue pass failed");
            }
            await Task.Delay(1000);
        }
    }

    static async Task SeedAsync()
    {
        // A new scene takes the crypto key set above, so its secret is encrypted as the portal decrypts it.
        var encryption = new AuthenticationEngine.AuthenticationScene();
        foreach (JObject n in seed["scenes"]) n["ResApplicationSecret"] = encryption.EncryptString((string)n["ResApplicationSecret"]);
        await StoreAllAsync<Scene>("scenes");
        await StoreAllAsync<HostPoolEntity>("hostPools", ("Resource", typeof(HydraShared.V2.HostPool)), ("Configuration", typeof(HostPoolConfiguration)));
        await StoreAllAsync<SessionHostEntity>("sessionHosts", ("Resource", typeof(HydraShared.V2.SessionHost)), ("Advanced", typeof(SessionHostAdvanced)));
        await StoreAllAsync<UserSessionEntity>("userSessions", ("Resource", typeof(HydraShared.V2.UserSession)), ("Advanced", typeof(UserSessionAdvanced)));
        await StoreAllAsync<RoleBasedAccessByUserGroupId>("roles");
        await StoreAllAsync<Script>("scripts");
        await StoreAllAsync<ScriptCollection>("scriptCollections");
        await StoreAllAsync<SystemNotification>("notifications");
        await LogAsync("Database seeded from seed.json");
    }

    /// <summary>
    /// Stores the entries of seed[list] as T. The named members are objects in seed.json and JSON text in the entity;
    /// a member that an entry leaves out stays empty.
    /// </summary>
    static async Task StoreAllAsync<T>(string list, params (string Name, Type Type)[] json)
    {
        foreach (JObject n in seed[list].DeepClone())
        {
            foreach (var (name, type) in json.Where(m => n[m.Name] != null)) n[name] = JsonConvert.SerializeObject(n[name].ToObject(type));
            await Repository.StoreAsync(Guid.Parse((string)n["Id"]).ToString(), n.ToObject<T>());
        }
    }

    static async Task RunQueueAsync()
    {
        // engine/restart and engine/update both store the same flag row; there is nothing to restart here.
        foreach (var flag in await Repository.GetAllAsync<WorkerEngineEntity>())
        {
            await LogAsync($"Restart/update of the engine requested by {flag.AssignedUser}: noted");
            await Repository.DeleteAsync<WorkerEngineEntity>(flag.Id.ToString());
        }

        foreach (var queued in (await Repository.GetAllAsync<Action>()).Where(n => n.State == ActionState.Waiting).OrderBy(n => n.CreatedUtc))
        {
            // Read again: a cancel that landed since the list was read stays.
            var action = await Repository.ActionGetAsync(queued.Id);
            if (action?.State != ActionState.Waiting) continue;
            action.State = ActionState.Running;
            await Repository.ActionSetOrUpdateAsync(action);
            var name = action.TargetId.ToString();
            try
            {
                name = await NameAsync(action);
                await PerformAsync(action);
                action.State = ActionState.Finished;
                action.Result = $"{action.Type} on {name}: done";
            }
            catch (Exception e)
            {
                action.State = ActionState.Failed;
                action.Result = $"{action.Type} on {name}: failed: {e.GetBaseException().Message}";
            }
            if ((await Repository.ActionGetAsync(action.Id))?.State == ActionState.CancellationRequested)
            {
                await LogAsync($"{action.Type} on {name}: cancellation requested, left as it is");
                continue;
            }
            // The line is in the log before the action is finished, so providelogs finds its own entry.
            await LogAsync(action.Result);
            action.FinishedUtc = DateTime.UtcNow;
            await Repository.ActionSetOrUpdateAsync(action);
        }
    }

    /// <summary>
    /// The part of a job that lives in the portal's own database, which the portal reads back. Jobs that only
    /// command VMs, agents or Azure leave a log line naming what they carry. A job on a target that is not in the
    /// database fails.
    /// </summary>
    static async Task PerformAsync(Action action)
    {
        if (!await TargetFoundAsync(action)) throw new KeyNotFoundException("not found");
        switch (action.Type)
        {
            case ActionType.DrainModeOn:
            case ActionType.DrainModeOff:
                // A host in drain mode takes no new sessions.
                await ChangeSessionHostAsync(action.TargetId, (_, resource) => resource.Properties.AllowNewSession = action.Type == ActionType.DrainModeOff);
                break;
            case ActionType.AssignUserSessionHost:
                var upn = (string)JObject.Parse(action.Configuration)["AssignedUser"];
                await ChangeSessionHostAsync(action.TargetId, (host, resource) => host.AssignedUser = resource.Properties.AssignedUser = upn);
                break;
            case ActionType.PowerOnSessionHost:
                await ChangeSessionHostAsync(action.TargetId, (_, resource) => resource.Properties.Status = "Available");
                break;
            case ActionType.DeallocateSessionHost:
            case ActionType.HibernateSessionHost:
            case ActionType.HibernateOnlySessionHost:
                await ChangeSessionHostAsync(action.TargetId, (_, resource) => resource.Properties.Status = "Shutdown");
                break;
            case ActionType.RemoveFromHostPool:
            case ActionType.RemoveFromHostPoolWithoutVm:
            case ActionType.DeleteSessionHost:
                await RemoveUserSessionsAsync(action.TargetId);
                await Repository.DeleteAsync<SessionHostEntity>(action.TargetId.ToString());
                break;
            case ActionType.LogOffUsersSessionHost:
                await RemoveUserSessionsAsync(action.TargetId);
                break;
            case ActionType.DisconnectUserSession:
                var session = await Repository.UserSessionEntityGetAsync(action.TargetId);
                var sessionResource = JsonConvert.DeserializeObject<HydraShared.V2.UserSession>(session.Resource);
                sessionResource.Properties.SessionState = HydraShared.V2.SessionState.Disconnected;
                session.Resource = JsonConvert.SerializeObject(sessionResource);
                await Repository.StoreAsync(session.Id.ToString(), session);
                break;
            case ActionType.LogOffUserSession:
                await Repository.DeleteAsync<UserSessionEntity>(action.TargetId.ToString());
                break;
            case ActionType.SessionHostMulti:
                var batch = JsonConvert.DeserializeObject<ActionsBody>(action.Configuration);
                foreach (var id in batch.Ids) await PerformAsync(new Action { Type = batch.Action, TargetId = id, Configuration = action.Configuration });
                break;
            case ActionType.SceneSetAllScenes:
                await SetAllScenesAsync(JsonConvert.DeserializeObject<List<Scene>>(action.Configuration));
                break;
            case ActionType.SceneStoreRoleBasedAccesses:
                await StoreRoleBasedAccessesAsync(action.TargetId, JsonConvert.DeserializeObject<List<RoleBasedAccessByUserGroupId>>(action.Configuration));
                break;
            case ActionType.SceneTestServicePrincipal:
                // The scene's credential gets a Resource Manager token and lists the tenants, as the portal's calls do.
                await AuthenticationEngine.SceneLoadAsync(false);
                var arm = await AuthenticationEngine.AuthenticationScenes.First(n => n.Id == action.TargetId).GetAzResArmClientAsync();
                await foreach (var _ in arm.GetTenants().GetAllAsync()) break;
                break;
            case ActionType.SceneResourceSave:
            case ActionType.StorageAccountStoredImage:
                var automation = JsonConvert.DeserializeObject<AzResourceAutomation>(action.Configuration);
                if (automation.Id == Guid.Empty)
                {
                    automation.Id = (await Repository.AzResourceAutomationsGetAsync(automation.Scene, automation.Type, automation.ResourceId)).FirstOrDefault()?.Id ?? Guid.NewGuid();
                }
                await Repository.StoreAsync(automation.Id.ToString(), automation);
                break;
            case ActionType.StorageAccountStoredImageDelete:
                await Repository.DeleteAsync<AzResourceAutomation>(JsonConvert.DeserializeObject<AzResourceAutomation>(action.Configuration).Id.ToString());
                break;
            case ActionType.ConfigurationShareDelete:
                var share = JsonConvert.DeserializeObject<AzResourceAutomation>(action.Configuration);
                foreach (var n in await Repository.AzResourceAutomationsGetAsync(share.Scene, AzResourceAutomationType.StorageAccountFileShare, share.ResourceId))
                {
                    await Repository.DeleteAsync<AzResourceAutomation>(n.Id.ToString());
                }
                break;
            case ActionType.ScriptSync:
            case ActionType.RunnerScriptCollectionSync:
                // The internal scripts and collections come from the seed data, as from a vendor's repository.
                foreach (var script in seed["scripts"].ToObject<List<Script>>().Where(n => n.Internal))
                {
                    script.ChangedUtc = DateTime.UtcNow;
                    await Repository.ScriptSetOrUpdateAsync(script);
                }
                foreach (var collection in seed["scriptCollections"].ToObject<List<ScriptCollection>>().Where(n => n.Internal))
                {
                    collection.ChangedUtc = DateTime.UtcNow;
                    await Repository.ScriptCollectionSetOrUpdateAsync(collection);
                }
                break;
            default:
                var carried = string.IsNullOrWhiteSpace(action.Configuration) ? "nothing" : action.Configuration;
                await LogAsync($"{action.Type} on {await NameAsync(action)} carries {carried}: logged only, the stand-in commands no VM, agent or Azure");
                break;
        }
    }

    /// <summary>
    /// False when the scene, host pool, session host or user session that the action's type works on is not in the
    /// database. An empty scene or host pool stands for all scenes or a pool not yet stored.
    /// </summary>
    static async Task<bool> TargetFoundAsync(Action action)
    {
        var id = action.TargetId;
        switch (action.Type)
        {
            case ActionType.SceneTestServicePrincipal:
                return await Repository.GetAsync<Scene>(id.ToString()) != null;
            case ActionType.SceneSetAllScenes or ActionType.SceneStoreRoleBasedAccesses or ActionType.HostRequestZipProvideLogs or ActionType.SecurityUpdate
                or ActionType.ActionLockScene:
                return id == Guid.Empty || await Repository.GetAsync<Scene>(id.ToString()) != null;
            case ActionType.HostPoolAddHosts or ActionType.HostPoolSubstituteHosts or ActionType.AddSessionHostsPartial:
                return id == Guid.Empty || await Repository.HostPoolEntityGetAsync(id) != null;
            case ActionType.DisconnectUserSession or ActionType.LogOffUserSession or ActionType.MessageUserSession or ActionType.DeleteFSLogix:
                return await Repository.UserSessionEntityGetAsync(id) != null;
            case ActionType.AssignUserSessionHost or ActionType.DeallocateSessionHost or ActionType.DeleteSessionHost or ActionType.DrainModeOff
                or ActionType.DrainModeOn or ActionType.HibernateOnlySessionHost or ActionType.HibernateSessionHost or ActionType.LogOffUsersSessionHost
                or ActionType.MessageUserSessionHost or ActionType.PowerOnSessionHost or ActionType.RemoveFromHostPool or ActionType.RemoveFromHostPoolWithoutVm
                or ActionType.ReplaceRecreateSessionHost or ActionType.RestartSessionHost or ActionType.RunScriptSessionHost or ActionType.SetNote
                or ActionType.SetSchedulesSessionHost or ActionType.SessionHostResize or ActionType.ApplyScriptOrCollection or ActionType.VmOsDiskSizeAdjust
                or ActionType.VmSizeAdjust:
                return await Repository.SessionHostEntityGetAsync(id) != null;
            default:
                return true;
        }
    }

    /// <summary>
    /// Changes the session host's row and its resource (status, drain mode, assigned user) and stores both.
    /// </summary>
    static async Task ChangeSessionHostAsync(Guid sessionHostId, Action<SessionHostEntity, HydraShared.V2.SessionHost> change)
    {
        var host = await Repository.SessionHostEntityGetAsync(sessionHostId);
        var resource = JsonConvert.DeserializeObject<HydraShared.V2.SessionHost>(host.Resource);
        change(host, resource);
        host.Resource = JsonConvert.SerializeObject(resource);
        host.ChangedUtc = DateTime.UtcNow;
        await Repository.StoreAsync(host.Id.ToString(), host);
    }

    /// <summary>
    /// Logs off every user session on the session host: their rows are removed.
    /// </summary>
    static async Task RemoveUserSessionsAsync(Guid sessionHostId)
    {
        var host = await Repository.SessionHostEntityGetAsync(sessionHostId);
        foreach (var session in await Repository.UserSessionsOverviewGetAsync(host.HostPoolId))
        {
            if (string.Equals(session.SessionHostResourceId, host.ResourceId, StringComparison.OrdinalIgnoreCase))
            {
                await Repository.DeleteAsync<UserSessionEntity>(session.Id.ToString());
            }
        }
    }

    /// <summary>
    /// The posted scenes become the stored scenes: new ones are stored (an empty Id gets one), changed ones replaced,
    /// absent ones removed. A secret that does not decrypt is taken as plain text and encrypted, as the portal does
    /// with the passwords it is sent.
    /// </summary>
    static async Task SetAllScenesAsync(List<Scene> scenes)
    {
        var encryption = new AuthenticationEngine.AuthenticationScene();
        foreach (var scene in scenes)
        {
            if (scene.Id == Guid.Empty) scene.Id = Guid.NewGuid();
            if (string.IsNullOrEmpty(encryption.DecryptString(scene.ResApplicationSecret))) scene.ResApplicationSecret = encryption.EncryptString(scene.ResApplicationSecret);
            await Repository.StoreAsync(scene.Id.ToString(), scene);
        }
        foreach (var stored in await Repository.ScenesGetAsync(true))
        {
            if (!scenes.Any(n => n.Id == stored.Id)) await Repository.DeleteAsync<Scene>(stored.Id.ToString());
        }
    }

    /// <summary>
    /// The scene's role rows are replaced by the posted ones, which are the scene's (an empty Id gets one).
    /// </summary>
    static async Task StoreRoleBasedAccessesAsync(Guid sceneId, List<RoleBasedAccessByUserGroupId> roles)
    {
        foreach (var stored in (await Repository.RoleBasedAccessGetAsync()).Where(n => n.SceneId == sceneId))
        {
            await Repository.DeleteAsync<RoleBasedAccessByUserGroupId>(stored.Id.ToString());
        }
        foreach (var role in roles)
        {
            if (role.Id == Guid.Empty) role.Id = Guid.NewGuid();
            role.SceneId = sceneId;
            await Repository.StoreAsync(role.Id.ToString(), role);
        }
    }

    /// <summary>
    /// What the action works on, for its result text: the resource's name, a host, a session, the resource or a scene.
    /// </summary>
    static async Task<string> NameAsync(Action action)
    {
        if (action.Type == ActionType.SessionHostMulti)
        {
            var batch = JsonConvert.DeserializeObject<ActionsBody>(action.Configuration);
            return $"{batch.Ids.Count} session hosts ({batch.Action})";
        }
        if (!string.IsNullOrEmpty(action.ResourceName)) return action.ResourceName;
        if (await Repository.SessionHostEntityGetAsync(action.TargetId) is { } host) return Tools.Az.GetPartOfId(host.ResourceId, 10);
        if (await Repository.UserSessionEntityGetAsync(action.TargetId) is { } session) return string.Join("/", session.ResourceId.Split('/')[^3..]);
        if (!string.IsNullOrEmpty(action.ResourceId) && action.ResourceId != Guid.Empty.ToString()) return action.ResourceId.Split('/').Last();
        if (await Repository.GetAsync<Scene>(action.TargetId.ToString()) is { } scene) return scene.DisplayName;
        return action.TargetId == Guid.Empty ? "all" : action.TargetId.ToString();
    }

    static async Task LogAsync(string line)
    {
        logger.LogInformation(line);
        await File.AppendAllTextAsync(Path.Combine(Config.LocalExchangePath, "WorkerEngine.log"), $"{DateTime.UtcNow:u} {line}{Environment.NewLine}");
    }
}
