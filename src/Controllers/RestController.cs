/*
 * Serves REST endpoints that list scripts and session hosts, queue host and host pool actions for
 * later processing, and report an action's state. Three request headers (LimitToSubscriptions,
 * LimitToPoolGroups, LimitToPoolType) are parsed into filters by the private Get/Limit helpers.
 * The three FilterMatch methods then decide whether each session host is visible. Host pool
 * entities are loaded only when the pool-type or pool-group filter needs them. The action
 * endpoints store a new Action and return its Id with status 202, which a caller then passes to
 * actions/{id} to poll the outcome.
 */
using Action = HydraShared.Entities.Action;
using HydraShared;
using HydraShared.Entities;
using static HydraShared.ResourceGraphClass;
using static HydraShared.Tools;
using HydraShared.V2;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace Portal.Controllers;

[ApiController]
[Route("[controller]")]
[ApiKey()]
public class RestController : ControllerBase
{
    /// <summary>
    /// Only used in this controller to log the scene count while session hosts are listed.
    /// </summary>
    private readonly ILogger<DataController> _logger;
    private readonly IHttpContextAccessor _httpContext;
    private readonly Microsoft.Graph.GraphServiceClient _graphServiceClient;
    private readonly NotificationsMessageHandler _notificationsMessageHandler;

    public RestController(ILogger<DataController> logger, IHttpContextAccessor httpContextAccessor, Microsoft.Graph.GraphServiceClient graphServiceClient, NotificationsMessageHandler notificationsMessageHandler)
    {
        _logger = logger;
        _httpContext = httpContextAccessor;
        _graphServiceClient = graphServiceClient;
        _notificationsMessageHandler = notificationsMessageHandler;
    }




    /// <summary>
    /// Returns the repository's short form of every script, with no header filtering.
    /// </summary>
    [HttpGet("scripts")]
    public async Task<IEnumerable<Script>> ScriptsGet()
    {
        return await Repository.ScriptsGetShortAsync();
    }

    [HttpGet("scriptcollections")]
    public async Task<IEnumerable<ScriptCollection>> ScriptCollectionsGet()
    {
        return await Repository.ScriptCollectionsGetAsync();
    }

    /// <summary>
    /// Returns a flat list of session hosts. A user of "*" means every host, and any other value
    /// means the hosts assigned to that user. An id of Guid.Empty means hosts of any host pool.
    /// Each entry gets VM size data from ResourceGraph and the host pool name and pool group from
    /// the repository.
    /// </summary>
    [HttpGet("hostpools/{id}/users/{user}/sessionhosts")]
    public async Task<List<RestSessionHostPoolGroupResponse>> HostPoolGetSessionHostsByUser([FromRoute] Guid id, [FromRoute] string user)
    {

        List<SessionHostEntity>? allSessionHosts = new();
        List<HostPoolEntity>? hostPools = new();
        // Only an exact "*" selects all hosts. Any other string, including an empty one, is
        // treated as an assigned user name.
        if (string.Equals(user, "*"))
        {
            allSessionHosts = await Repository.SessionHostEntitiesGetAllHostsAsync(null);
        }
        else
        {
            allSessionHosts = await Repository.SessionHostEntitiesGetByAssignedUserAsync(user, null);
        }

        var subscriptionFilter = GetSubscriptionFilter(HttpContext);
        var poolGroupFilter = GetPoolGroupFilter(HttpContext);
        var hpTypeFilter = LimitToPoolType(HttpContext);
        // When both filters are off, hostPools stays an empty list. That is harmless because
        // HostPoolTypeFilterMatch and PoolGroupFilterMatch return true without reading it in that
        // case.
        if (hpTypeFilter != 0 || poolGroupFilter.Any())
        {
            hostPools = await Repository.HostPoolEntitiesGetAsync();
        }

        var returnValue = new List<RestSessionHostPoolGroupResponse>();
        if (allSessionHosts != null)
        {
            // ResourceGraph is queried once per distinct scene instead of once per host. The
            // results are merged into vmInfo and matched to hosts later.
            var involvedScenes = allSessionHosts.Select(n => n.Scene).Distinct();
            // Scenes must be loaded before AuthenticationScenes is searched below.
            await AuthenticationEngine.SceneLoadAsync();
            _logger.LogDebug($"Loading scenes. Current number of scenes: {AuthenticationEngine.AuthenticationScenes.Count}");


            var vmInfo = new List<VmShortInfoClass>();
            foreach (var sceneId in involvedScenes)
            {
                var scene = AuthenticationEngine.AuthenticationScenes.FirstOrDefault(n => n.Enabled && n.Id == sceneId);
                var resourceGraph = new ResourceGraphClass(scene, _logger, null);
                await resourceGraph.GetVmInfo(null);
                // If a scene yields no VmShortInfo, nothing is added for it, and its hosts keep
                // VmSize and OsDiskSizeGb unset.
                vmInfo.AddRange(resourceGraph?.VmShortInfo ?? new List<VmShortInfoClass>());

                resourceGraph = null;
            }

            foreach (SessionHostEntity sessionHost in allSessionHosts)
            {

                var filterIsOk = true;
                // The filters run in order: pool type, then subscription, then pool group. The &&
                // chain skips the later checks once one fails.
                filterIsOk = HostPoolTypeFilterMatch(LimitToPoolType(HttpContext), hostPools, sessionHost.HostPoolId);
                filterIsOk = filterIsOk && SubscriptionFilterMatch(subscriptionFilter, sessionHost.VmResourceId);
                filterIsOk = filterIsOk && PoolGroupFilterMatch(poolGroupFilter, hostPools, sessionHost.HostPoolId);
                // With id set to Guid.Empty, only the header filters apply. With a real id, hosts
                // of every other pool are skipped as well.
                if (!filterIsOk || (sessionHost.HostPoolId != id && id != Guid.Empty)) continue;

                var sessionHostResponse = new RestSessionHostPoolGroupResponse();
                sessionHostResponse.SessionHostId = sessionHost.Id;
                sessionHostResponse.SessionHostName = Az.GetPartOfId(sessionHost.ResourceId, 10);
                sessionHostResponse.HostPoolId = sessionHost.HostPoolId;
                sessionHostResponse.Scene = sessionHost.Scene;
                sessionHostResponse.AssignedUser = sessionHost.AssignedUser;
                sessionHostResponse.DeploymentState = sessionHost.DeploymentState.ToString();

                // try to set the vm size and disk size from ResourceGraph
                var vmInfoResponse = vmInfo.FirstOrDefault(n => string.Equals(n.VmResourceId, sessionHost.VmResourceId, StringComparison.CurrentCultureIgnoreCase));
                if (vmInfoResponse != null)
                {
                    sessionHostResponse.VmSize = vmInfoResponse.VmSize;
                    sessionHostResponse.OsDiskSizeGb = vmInfoResponse.OsDiskSizeGb;
                }

                // The name and pool group are copied from an earlier entry of the same pool. This
                // means each pool is read from the repository at most once, even when that read
                // found nothing.
                if (returnValue.FirstOrDefault(n => n.HostPoolId == sessionHost.HostPoolId) is { } alreadyLoadedHostPool)
                {
                    sessionHostResponse.HostPoolName = alreadyLoadedHostPool.HostPoolName;
                    sessionHostResponse.PoolGroup = alreadyLoadedHostPool.PoolGroup;
                }
                else
                {
                    // try to find the hostpool either by runtime-based collection or by the database
                    HostPoolEntity? hostPoolEntity = await Repository.HostPoolEntityGetAsync(sessionHost.HostPoolId);
                    if (hostPoolEntity != null)
                    {
                        sessionHostResponse.HostPoolName = Az.GetPartOfId(hostPoolEntity.ResourceId, 8);
                        // The pool group comes from the AVD.PoolGroup deployment tag in the pool's
                        // Configuration JSON, with the key compared ignoring case. If the tag is
                        // absent, PoolGroup stays null.
                        HostPoolConfiguration? hpConfig = JsonConvert.DeserializeObject<HostPoolConfiguration>(hostPoolEntity.Configuration);
                        var poolGroupConfig = hpConfig?.DeploymentTags.FirstOrDefault(n => string.Equals(n.Key, "AVD.PoolGroup", StringComparison.CurrentCultureIgnoreCase));
                        if (poolGroupConfig != null) sessionHostResponse.PoolGroup = poolGroupConfig.Value.Value;
                    }
                }

                returnValue.Add(sessionHostResponse);
            }
        }
        return returnValue;

    }

    /// <summary>
    /// A filter of 0 lets every host through. A filter of 1 (personal) keeps pools whose load
    /// balancer type is Persistent or Automatic, and 2 (pooled) keeps all others. For example,
    /// filter 2 with a Persistent pool returns false. A pool missing from hostPools, or any
    /// exception such as malformed Resource JSON, excludes the host.
    /// </summary>
    private static bool HostPoolTypeFilterMatch(int hpTypeFilter, List<HostPoolEntity> hostPools, Guid hostPoolId)
    {
        var matches = true;

        try
        {
            if (hpTypeFilter != 0)
            {

                var hp = hostPools.FirstOrDefault(n => n.Id == hostPoolId);
                if (hp != null)
                {
                    // The pool type is read from the Resource JSON, not from Configuration.
                    var hpConfig = JsonConvert.DeserializeObject<HostPool>(hp.Resource);

                    if (hpTypeFilter == 1 && hpConfig.Properties.LoadBalancerType != SessionHostLoadBalancingAlgorithm.Persistent && hpConfig.Properties.LoadBalancerType != SessionHostLoadBalancingAlgorithm.Automatic)
                    {
                        // only persistent hostpool wanted   // and filter do not match
                        return false;
                    }
                    if (hpTypeFilter == 2 && (hpConfig.Properties.LoadBalancerType == SessionHostLoadBalancingAlgorithm.Persistent || hpConfig.Properties.LoadBalancerType == SessionHostLoadBalancingAlgorithm.Automatic))
                    {
                        // only pooled hostpool wanted // and filter do not match
                        return false;
                    }
                }
                else
                {
                    // hostpool not found
                    return false;
                }
            }

        }
        catch (Exception)
        {
            return false;
        }

        return matches;

    }

    /// <summary>
    /// An empty filter lets every host through. The host is excluded when its pool is not in
    /// hostPools, when its Configuration has no AVD.PoolGroup tag, or when any exception occurs. A
    /// tag whose value is null leaves matches true, so the host is kept.
    /// </summary>
    private static bool PoolGroupFilterMatch(List<string> poolGroupFilter, List<HostPoolEntity> hostPools, Guid hostPoolId)
    {
        var matches = true;
        try
        {
            if (poolGroupFilter.Any())
            {
                var hp = hostPools.FirstOrDefault(n => n.Id == hostPoolId);
                if (hp != null)
                {
                    var hpConfig = JsonConvert.DeserializeObject<HostPoolConfiguration>(hp.Configuration);
                    if (hpConfig.DeploymentTags.ContainsKey("AVD.PoolGroup"))
                    {
                        var hpPoolGroup = hpConfig.DeploymentTags["AVD.PoolGroup"];
                        if (hpPoolGroup != null)
                        {
                            // per default the filter do not match
                            matches = false;

                            // Any one case-insensitive match is enough. For example, the filter
                            // ["GroupA", "groupb"] matches the tag "GroupB".
                            foreach (string poolGroup in poolGroupFilter)
                            {
                                if (string.Equals(hpPoolGroup, poolGroup, StringComparison.CurrentCultureIgnoreCase))
                                {
                                    matches = true;
                                }
                            }
                        }
                    }
                    else
                    {
                        // Do not use the hostpool because the filter does not match
                        return false;
                    }

                }
                else
                {
                    return false;
                }
            }

        }
        catch (Exception)
        {
            return false;
        }
        return matches;
    }

    /// <summary>
    /// An empty filter lets every host through. Otherwise the subscription taken from the resource
    /// id must parse as a Guid and appear in the filter. Both an unparsable subscription and any
    /// exception exclude the host.
    /// </summary>
    private static bool SubscriptionFilterMatch(List<Guid> subscriptionFilter, string resourceId)
    {
        var matches = true;
        try
        {
            if (subscriptionFilter.Any())
            {
                var resIdSub = Az.GetSubscriptionFromId(resourceId);
                Guid subGuid;
                if (Guid.TryParse(resIdSub, out subGuid))
                {
                    if (!subscriptionFilter.Contains(subGuid))
                    {
                        return false;
                    }
                }
                else
                {
                    // try to parse to guid does not work
                    return false;
                }

            }

        }
        catch (Exception)
        {
            return false;
        }
        return matches;
    }

    /// <summary>
    /// This GET queues a side effect: it stores a DeleteSessionHost action for the host. A host
    /// hidden by the header filters gets the same 404 as one that does not exist.
    /// </summary>
    [HttpGet("sessionhosts/{id}/{sessionhostAction}")]
    public async Task<ContentResult> SessionHostHandling([FromRoute] Guid id, [FromRoute] string sessionhostAction)
    {
        // handle filter
        List<HostPoolEntity> hostPools = new();
        var subscriptionFilter = GetSubscriptionFilter(HttpContext);
        var poolGroupFilter = GetPoolGroupFilter(HttpContext);
        var hpTypeFilter = LimitToPoolType(HttpContext);
        if (hpTypeFilter != 0 || poolGroupFilter.Any())
        {
            hostPools = await Repository.HostPoolEntitiesGetAsync();
        }
        // The header filters are applied to this single host just as they are in the listing
        // endpoint. This keeps a caller from acting on hosts it could not list.
        if (await Repository.SessionHostEntityGetAsync(id, null) is { } sh && SubscriptionFilterMatch(subscriptionFilter, sh.VmResourceId)
                                                                           && HostPoolTypeFilterMatch(hpTypeFilter, hostPools, sh.HostPoolId)
                                                                           && PoolGroupFilterMatch(poolGroupFilter, hostPools, sh.HostPoolId))
        {

            // create a new action
            Action action = new Action
            {
                TargetId = id,
                ResourceId = sh.ResourceId,
                ResourceName = HydraShared.Tools.Az.GetPartOfId(sh.ResourceId, 10),
                ResourceType = ResourceType.SessionHost,
                CreatedFrom = "REST-Call",
                Scene = sh.Scene
            };

            // Action names are matched after lowercasing, so "Delete" and "DELETE" both work. An
            // unknown name returns 501 before anything is stored.
            switch (sessionhostAction.ToLower())
            {
                case "delete":
                    action.Type = ActionType.DeleteSessionHost;
                    break;
                default:
                    return new ContentResult { Content = "Not Implemented", StatusCode = 501 };
            }
           

            // store the action for processing
            await Repository.ActionSetOrUpdateAsync(action);

            // The body is the new action's Id, which the caller polls via actions/{id}.
            return new ContentResult { Content = action.Id.ToString(), StatusCode = 202 };
        }

        return new ContentResult { Content = "Session host not found", StatusCode = 404 };
    }

    /// <summary>
    /// This POST counterpart supports resize and scriptorscriptcollection. It stores the raw
    /// request body as the action's Configuration without parsing or validating it.
    /// </summary>
    [HttpPost("sessionhosts/{id}/{sessionhostAction}")]
    public async Task<ContentResult> SessionHostHandlingPost([FromRoute] Guid id, [FromRoute] string sessionhostAction)
    {
        // handle filter
        List<HostPoolEntity> hostPools = new();
        var subscriptionFilter = GetSubscriptionFilter(HttpContext);
        var poolGroupFilter = GetPoolGroupFilter(HttpContext);
        var hpTypeFilter = LimitToPoolType(HttpContext);
        if (hpTypeFilter != 0 || poolGroupFilter.Any())
        {
            hostPools = await Repository.HostPoolEntitiesGetAsync();
        }

        if (await Repository.SessionHostEntityGetAsync(id, null) is { } sh && SubscriptionFilterMatch(subscriptionFilter, sh.VmResourceId)
                                                                           && HostPoolTypeFilterMatch(hpTypeFilter, hostPools, sh.HostPoolId)
                                                                           && PoolGroupFilterMatch(poolGroupFilter, hostPools, sh.HostPoolId))
        {

            // create a new action
            Action action = new Action
            {
                TargetId = id,
                ResourceId = sh.ResourceId,
                ResourceName = HydraShared.Tools.Az.GetPartOfId(sh.ResourceId, 10),
                ResourceType = ResourceType.SessionHost,
                CreatedFrom = "REST-Call",
                Scene = sh.Scene
            };


            // The action name is checked before the body is read. An unsupported name therefore
            // returns 501 without consuming the body or storing anything.
            switch (sessionhostAction.ToLower())
            {
                case "resize":
                    action.Type = ActionType.SessionHostResize;
                    break;
                case "scriptorscriptcollection":
                    action.Type = ActionType.ApplyScriptOrCollection;
                    break;
                default:
                    return new ContentResult { Content = "Not Implemented", StatusCode = 501 };
            }
            using StreamReader reader = new StreamReader(Request.Body);
            // The body text is stored as is. An empty body gives an empty Configuration string.
            action.Configuration = await reader.ReadToEndAsync();

            // store the action for processing
            await Repository.ActionSetOrUpdateAsync(action);

            return new ContentResult { Content = action.Id.ToString(), StatusCode = 202 };
        }

        return new ContentResult { Content = "Session host not found", StatusCode = 404 };
    }




    /// <summary>
    /// Queues a host pool action, currently only addhostspartial. An id of Guid.Empty skips the
    /// repository lookup and builds an in-memory entity with an empty scene, so the action can be
    /// queued without a stored pool. Any other id must exist, or the result is 404.
    /// </summary>
    [HttpPost("hostpools/{id}/{hostPoolAction}")]
    public async Task<ContentResult> HostPoolSetSettings([FromRoute] Guid id, [FromRoute] string hostPoolAction)
    {
        HostPoolEntity? hostPoolEntity;
        if (id == Guid.Empty)
        {
            hostPoolEntity = new HostPoolEntity() { Scene = Guid.Empty, ResourceId = "/-/-/-/-/-/-/-/ToBeDefine" };
        }
        else
        {
            hostPoolEntity = await Repository.HostPoolEntityGetAsync(id);
        }

        if (hostPoolEntity == null)
        {
            return new ContentResult { Content = "Host pool not found", StatusCode = 404 };
        }

        Action action = new Action
        {
            TargetId = id,
            ResourceId = hostPoolEntity.ResourceId,
            ResourceName = HydraShared.Tools.Az.GetPartOfId(hostPoolEntity.ResourceId, 8),
            ResourceType = ResourceType.HostPool,
            CreatedFrom = "REST-Call",
            Scene = hostPoolEntity.Scene
        };

        // Unknown action names return 501 before the body is read or anything is stored.
        switch (hostPoolAction.ToLower())
        {
            case "addhostspartial":
                action.Type = ActionType.AddSessionHostsPartial;
                break;
            default:
                return new ContentResult { Content = "Not Implemented", StatusCode = 501 };
        }

        using StreamReader reader = new StreamReader(Request.Body);
        action.Configuration = await reader.ReadToEndAsync();
        // If the new action's State is anything other than NotDefined, it is stamped as finished
        // now. Its Result then names the type and outcome, for example "AddSessionHostsPartial:
        // Done".
        if (action.State != ActionState.NotDefined)
        {
            action.FinishedUtc = DateTime.UtcNow;
            action.Result = action.State == ActionState.Done ? $"{action.Type:G}: Done" : $"{action.Type:G}: Failed";
        }
        // store the action for processing
        await Repository.ActionSetOrUpdateAsync(action);

        return new ContentResult { Content = action.Id.ToString(), StatusCode = 202 };
    }



    /// <summary>
    /// Maps an action's state to a status code, and the body is always the action's Result. Done
    /// gives 200, NotDefined or Running gives 202, and every other state gives 409. An id that does
    /// not parse as a Guid, or an action that is not found, gives 404.
    /// </summary>
    [HttpGet("actions/{id}")]
    public async Task<ContentResult> GetActionState([FromRoute] string id)
    {
        if (Guid.TryParse(id, out Guid actionId) && await Repository.ActionGetAsync(actionId) is { } action)
        {
            switch (action.State)
            {
                case ActionState.Done:
                    // if already completed
                    return new ContentResult { Content = action.Result, StatusCode = 200 };
                case ActionState.NotDefined:
                case ActionState.Running:
                    // if still running, but we don't wait for completion
                    return new ContentResult { Content = action.Result, StatusCode = 202 };
                default:
                    return new ContentResult { Content = action.Result, StatusCode = 409 };
            }
        }

        // if we are unable to find the action anymore
        return new ContentResult { Content = "Action not found", StatusCode = 404 };
    }



    /// <summary>
    /// Reads LimitToSubscriptions as a comma-separated list after removing spaces. Entries that are
    /// not Guids are dropped silently, so a header of "G1, bad" yields only G1. If every entry is
    /// invalid, the list is empty and the subscription filter is off.
    /// </summary>
    private static List<Guid> GetSubscriptionFilter(HttpContext context)
    {
        var returnValue = new List<Guid>();

        try
        {
            var subs = (string)context.Request.Headers["LimitToSubscriptions"];
            if (!string.IsNullOrEmpty(subs))
            {
                foreach (string s in subs.Replace(" ", "").Split(","))
                {
                    Guid subG;
                    if (Guid.TryParse(s, out subG))
                    {
                        returnValue.Add(subG);
                    }
                }
            }
        }
        catch (Exception)
        {
            // nothing to do. ignore the filter
        }


        return returnValue;
    }

    /// <summary>
    /// Spaces are removed everywhere, including inside names, so "Group A" is compared as "GroupA".
    /// Empty entries such as the middle of "A,,B" are kept as empty strings.
    /// </summary>
    private static List<string> GetPoolGroupFilter(HttpContext context)
    {
        var returnValue = new List<string>();

        try
        {
            var poolGroups = (string)context.Request.Headers["LimitToPoolGroups"];
            if (!string.IsNullOrEmpty(poolGroups))
            {
                foreach (string s in poolGroups.Replace(" ", "").Split(","))
                {
                    returnValue.Add(s);
                }
            }
        }
        catch (Exception)
        {
            // nothing to do. ignore the filter
        }


        return returnValue;
    }

    /// <summary>
    /// Returns 1 for "personal" and 2 for "pooled", ignoring case. A missing or unrecognised header
    /// gives 0, which HostPoolTypeFilterMatch treats as no filter.
    /// </summary>
    private static int LimitToPoolType(HttpContext context)
    {
        var returnValue = 0;

        try
        {
            var poolType = (string)context.Request.Headers["LimitToPoolType"];
            if (!string.IsNullOrEmpty(poolType))
            {

                if (string.Equals(poolType, "personal", StringComparison.CurrentCultureIgnoreCase)) return 1;
                if (string.Equals(poolType, "pooled", StringComparison.CurrentCultureIgnoreCase)) return 2;

            }
        }
        catch (Exception)
        {
            // nothing to do. ignore the filter
        }


        return returnValue;
    }

    /// <summary>
    /// One entry per visible session host. VmSize and OsDiskSizeGb are set only when ResourceGraph
    /// returned that VM. PoolGroup comes from the host pool's AVD.PoolGroup tag.
    /// </summary>
    public class RestSessionHostPoolGroupResponse
    {
        public Guid SessionHostId { get; set; }
        public string SessionHostName { get; set; }
        public string HostPoolName { get; set; }
        public Guid HostPoolId { get; set; }
        public Guid Scene { get; set; }
        public string AssignedUser { get; set; }
        public string DeploymentState { get; set; }
        public string PoolGroup { get; set; }
        public string VmSize { get; set; }
        public double? OsDiskSizeGb { get; set; }
    }
}
