// Stands in for the worker engine, a separate program that is not part of this project. It shares the portal's
// database (HydraShared's Repository) and exchange folder. On start it seeds an empty database from seed.json; then,
// every second, it takes each queued Action, marks it Running, does the part of the job whose result the portal
// reads back, appends a line to WorkerEngine.log in the exchange folder and finishes the action with a result text.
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
    /// Stores the entries of seed[list] as T. The named members are objects in seed.json and JSON text in the entity.
    /// </summary>
    static async Task StoreAllAsync<T>(string list, params (string Name, Type Type)[] json)
    {
        foreach (JObject n in seed[list].DeepClone())
        {
            foreach (var (name, type) in json) n[name] = JsonConvert.SerializeObject(n[name].ToObject(type));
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

        foreach (var action in (await Repository.GetAllAsync<Action>()).Where(n => n.State == ActionState.Waiting).OrderBy(n => n.CreatedUtc))
        {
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
                action.Result = $"{action.Type} on {name}: failed: {e.Message}";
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
    /// The part of a job whose result the portal reads back; every other job only finishes.
    /// </summary>
    static async Task PerformAsync(Action action)
    {
        switch (action.Type)
        {
            case ActionType.DrainModeOn:
            case ActionType.DrainModeOff:
                await AllowNewSessionAsync(action.TargetId, action.Type == ActionType.DrainModeOff);
                break;
            case ActionType.SessionHostMulti:
                var batch = JsonConvert.DeserializeObject<ActionsBody>(action.Configuration);
                if (batch.Action is ActionType.DrainModeOn or ActionType.DrainModeOff)
                {
                    foreach (var id in batch.Ids) await AllowNewSessionAsync(id, batch.Action == ActionType.DrainModeOff);
                }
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
        }
    }

    /// <summary>
    /// Drain mode: a host in drain mode takes no new sessions.
    /// </summary>
    static async Task AllowNewSessionAsync(Guid sessionHostId, bool allow)
    {
        var host = await Repository.SessionHostEntityGetAsync(sessionHostId);
        var resource = JsonConvert.DeserializeObject<HydraShared.V2.SessionHost>(host.Resource);
        resource.Properties.AllowNewSession = allow;
        host.Resource = JsonConvert.SerializeObject(resource);
        host.ChangedUtc = DateTime.UtcNow;
        await Repository.StoreAsync(host.Id.ToString(), host);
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
