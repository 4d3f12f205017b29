/*
 * Serves HTTP endpoints for host pools, Azure file shares, imaging definitions and connected
 * endpoints. Most actions follow the same path: resolve the caller through
 * WebAuthenticationHelper, check authentication, a scene role or host pool read access, then read
 * from Repository or AzureResources. Live machine data comes from hosts connected to
 * _notificationsMessageHandler. Those actions send one request per host, wait for all of them, and
 * match each answer to its host by list index. Scene rights are read from the static
 * AuthenticationScenes list, and the Azure share-usage query is gated by the shared _semaphore.
 */
using System;
using System.Net.Http;
using System.Net.WebSockets;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.Routing;
using Microsoft.Identity.Web;
using Microsoft.Identity.Web.Resource;
using Microsoft.Extensions.Logging;
using System.Collections.Generic;
using HydraShared.Entities;
using Portal.Models;
using Newtonsoft.Json;
using System.IO;
using System.Net.Http.Headers;
using Websockets;
using static HydraShared.AuthenticationEngine;
using Microsoft.Graph;
using HydraShared;
using Microsoft.IdentityModel.Tokens;
using System.Security.Cryptography;
using System.Linq;
using static HydraShared.AzureResources;
using HydraShared.V2;
using Microsoft.AspNetCore.Http.Features;
using System.Collections.Concurrent;

namespace Portal.Controllers
{
    public partial class DataController : ControllerBase
    {
        /// <summary>
        /// Returns only the host pool overviews the caller may read; a user with access to none
        /// gets an empty list rather than a 401.
        /// </summary>
        [HttpGet("hostpools")]
        public async Task<IEnumerable<HostPoolOverview>> GetHostPools()
        {
            bool authenticated = await WebAuthenticationHelper.IsUserAuthenticatedAsync(_httpContext, _graphServiceClient);
            if (!authenticated)
            {
                HttpContext.Response.StatusCode = StatusCodes.Status401Unauthorized;
                return null;
            }

            
            // Has user read right? 
            List<HostPoolOverview> hostPoolsOverview = new List<HostPoolOverview>();
            // The user is resolved once and reused for every per-pool check below, which runs one
            // awaited access query per pool in sequence.
            WebAuthenticationHelper.UserWeb user = await WebAuthenticationHelper.GetCurrentUserAsync(_httpContext, _graphServiceClient);
            
            foreach (HostPoolOverview hp in await Repository.HostPoolsOverviewGetAsync())
            {
                bool accessHostPool = await user.HasReadAccessByHostPoolIdAsync(hp.Id);
                if (accessHostPool)
                {
                    hostPoolsOverview.Add(hp);
                }
            }
            return hostPoolsOverview;
        }

        /// <summary>
        /// Lists file share usage for every scene where the caller's role is at least
        /// SceneReaderAdviser; the role comparison relies on the numeric order of the
        /// RoleBasedAccessRole values.
        /// </summary>
        [HttpGet]
        [Route("azure/fileshares")]
        public async Task<IEnumerable<AzResStorageAccountShareUsage>> FileShares()
        {
            bool authenticated = await WebAuthenticationHelper.IsUserAuthenticatedAsync(_httpContext, _graphServiceClient);
            if (!authenticated)
            {
                HttpContext.Response.StatusCode = StatusCodes.Status401Unauthorized;
                return null;
            }

            // Has user read right? 
            WebAuthenticationHelper.UserWeb user = await WebAuthenticationHelper.GetCurrentUserAsync(_httpContext, _graphServiceClient);
            List<Guid> listOfScenes = new List<Guid>();
            // Each scene in the static AuthenticationScenes list costs one awaited role lookup,
            // and only qualifying scene ids go on to the Azure query.
            foreach (AuthenticationScene auth in AuthenticationScenes)
            {
                RoleBasedAccessRole role = await user.GetAccessRoleBySceneIdAsync(auth.Id);
                if (role >= RoleBasedAccessRole.SceneReaderAdviser) listOfScenes.Add(auth.Id);        // only the once with minimum right to change        
            }

            // Some calls per ip are blocked so that we have to wait 30 seconds, so we have to delay the calls in parallel
            await _semaphore.WaitAsync();
            // The release sits in finally, so a query that throws cannot leave the semaphore held
            // and block later callers waiting on it.
            try
            {
                // The scene list may be empty if the caller has no qualifying role; it is passed
                // through as is, together with the literal arguments null, false and true.
                return await AzureResources.GetStorageAccountShareUsagesAsync(listOfScenes, null, false, true, _logger);
            }
            finally
            {
                _semaphore.Release();
            }
        }

        /// <summary>
        /// Builds the imaging definition list for scenes where the caller is at least SceneAdmin.
        /// It merges each stored automation row's JSON configuration with the row's run times and
        /// the scene's display name.
        /// </summary>
        [HttpGet]
        [Route("azure/imagingDefinitions")]
        public async Task<IEnumerable<AzResourceAutomationVmImageCreation>> ImagingDefinitions()
        {
            bool authenticated = await WebAuthenticationHelper.IsUserAuthenticatedAsync(_httpContext, _graphServiceClient);
            if (!authenticated)
            {
                HttpContext.Response.StatusCode = StatusCodes.Status401Unauthorized;
                return null;
            }

            // Has user read right? 
            WebAuthenticationHelper.UserWeb user = await WebAuthenticationHelper.GetCurrentUserAsync(_httpContext, _graphServiceClient);
            List<Guid> listOfScenes = new List<Guid>();
            foreach (AuthenticationScene auth in AuthenticationScenes)
            {
                RoleBasedAccessRole role = await user.GetAccessRoleBySceneIdAsync(auth.Id);
                if (role >= RoleBasedAccessRole.SceneAdmin) listOfScenes.Add(auth.Id);             // only for a certain rights
            }

            // Only automations of type VmImageCreation for the permitted scenes are fetched.
            var azResourceAutomations = await Repository.AzResourceAutomationsGetAsync(listOfScenes, AzResourceAutomationType.VmImageCreation, true);
            List<AzResourceAutomationVmImageCreation> imagingDefinitions = new List<AzResourceAutomationVmImageCreation>();

            // Scene names are loaded once as an id-to-name dictionary and reused for every
            // definition in the loop.
            var scenes = await Repository.ScenesGetNamesByIdAsync();
            foreach (AzResourceAutomation definition in azResourceAutomations)
            {
                AzResourceAutomationVmImageCreation deploymentInfo = null;
                // A row whose ConfigurationJson cannot be parsed still appears in the list, as an
                // "Orphan" entry carrying the row's scene and id, so it stays visible instead of
                // failing the whole request.
                try
                {
                    deploymentInfo = JsonConvert.DeserializeObject<AzResourceAutomationVmImageCreation>(definition.ConfigurationJson);
                }
                catch (Exception)
                {
                    deploymentInfo = new AzResourceAutomationVmImageCreation()
                    {
                        TemplateName = "Orphan",
                        SceneId = definition.Scene,
                        TemplateId = definition.Id,
                        VmResourceId = "/////////////"
                    };
                }
                // If the scene id has no known name, the Guid's string form is shown instead, so
                // SceneName is never left unset.
                if (scenes.ContainsKey(deploymentInfo.SceneId))
                {
                    deploymentInfo.SceneName = scenes[deploymentInfo.SceneId];
                }
                else
                {
                    deploymentInfo.SceneName = deploymentInfo.SceneId.ToString();
                }

                // DateTime.MinValue marks a run time that was never set, so only later values are
                // copied.
                if (definition.LastRunTimeUtc > DateTime.MinValue)
                {
                    deploymentInfo.LastRunTime = definition.LastRunTimeUtc;
                }

                // Unlike LastRunTime, NextRunTime is explicitly cleared when unset, so a value
                // from the JSON cannot show through.
                if (definition.NextRunUtc > DateTime.MinValue)
                {
                    deploymentInfo.NextRunTime = definition.NextRunUtc;
                }
                else
                {
                    deploymentInfo.NextRunTime = null;
                }

                // A disabled schedule hides the next run even when the row has a valid NextRunUtc.
                if (deploymentInfo.TemplateSchedule.Enabled == false) deploymentInfo.NextRunTime = null;


                // The row id always overwrites whatever TemplateId the configuration JSON carried,
                // so later calls address the stored row.
                deploymentInfo.TemplateId = definition.Id;

                imagingDefinitions.Add(deploymentInfo);
            }

            // Sorted by scene name, then template name; for example, scenes "B" and "A" with
            // templates "y" and "x" come out as A/x, A/y, B/x, B/y.
            return imagingDefinitions.OrderBy(n => n.SceneName).ThenBy(m => m.TemplateName);
        }

        /// <summary>
        /// Closes the open file handles listed in the JSON request body on one share. The caller
        /// needs at least SceneHelpdesk on the scene; the result is whatever the Azure close call
        /// returns.
        /// </summary>
        [HttpPost]
        [Route("azure/fileshares/{sceneId}/{resourceId64}/{share}/handles/close")]
        public async Task<bool> FileSharesResetHandles([FromRoute] Guid sceneId, string resourceId64, string share)
        {
            bool authenticated = await WebAuthenticationHelper.IsUserAuthenticatedAsync(_httpContext, _graphServiceClient);
            if (!authenticated)
            {
                HttpContext.Response.StatusCode = StatusCodes.Status401Unauthorized;
                return false;
            }

            // The reader wraps the request body and is disposed in finally on every path,
            // including the early 401 return and exceptions.
            var reader = new StreamReader(Request.Body);
            List<AzureStorageFileHandle> handles = null;
            string resourceId = "";
            AuthenticationScene auth = null;
            try
            {
                //decode data
                handles = JsonConvert.DeserializeObject<List<AzureStorageFileHandle>>(await reader.ReadToEndAsync());
                // The route carries the resource id in encoded form (resourceId64); it is decoded
                // here and then reduced with GetPartsOfId using 8 before it is used.
                resourceId = Tools.DecodeFrom64(resourceId64);
                resourceId = HydraShared.Tools.Az.GetPartsOfId(resourceId, 8);

                // The scene is matched on AuthenticationScene.Id; an unknown sceneId yields null.
                auth = AuthenticationScenes.FirstOrDefault(n => n.Id == sceneId);

                // Has user write right? 
                WebAuthenticationHelper.UserWeb user = await WebAuthenticationHelper.GetCurrentUserAsync(_httpContext, _graphServiceClient);
                // A missing scene is given RoleBasedAccessRole.None and then compared against the
                // threshold like any other role.
                RoleBasedAccessRole role = auth == null ? RoleBasedAccessRole.None : await user.GetAccessRoleBySceneIdAsync(auth.Id);

                // The body has already been read and parsed at this point, so a malformed body
                // throws before the role check is reached.
                if (role < RoleBasedAccessRole.SceneHelpdesk)
                {
                    HttpContext.Response.StatusCode = StatusCodes.Status401Unauthorized;
                    return false;
                }

                // The matched scene object is passed along with the decoded handles and share
                // name.
                return await AzureResources.FileSharesOpenFileCloseAsync(sceneId, resourceId, share, handles, auth, _logger);
            }
            finally
            {
                if (reader != null)
                {
                    reader.Dispose();
                }
            }
        }

        /// <summary>
        /// Lists the open handles on a share for callers with at least SceneAdmin on the scene; an
        /// unauthenticated caller or insufficient role gets null with status 401.
        /// </summary>
        [HttpGet]
        [Route("azure/fileshares/{sceneId}/{resourceId64}/{share}/handles")]
        public async Task<IEnumerable<AzureStorageFileHandle>> FileSharesGetHandles([FromRoute] Guid sceneId, string resourceId64, string share)
        {
            bool authenticated = await WebAuthenticationHelper.IsUserAuthenticatedAsync(_httpContext, _graphServiceClient);
            if (!authenticated)
            {
                HttpContext.Response.StatusCode = StatusCodes.Status401Unauthorized;
                return null;
            }

            //decode data
            string resourceId = Tools.DecodeFrom64(resourceId64);
            resourceId = HydraShared.Tools.Az.GetPartsOfId(resourceId, 8);

            // Here the scene is matched on auth.Scene.Id, and the same property is used for the
            // role lookup below.
            var auth = AuthenticationScenes.FirstOrDefault(n => n.Scene.Id == sceneId);

            // Has user write right? 
            var user = await WebAuthenticationHelper.GetCurrentUserAsync(_httpContext, _graphServiceClient);
            var role = auth == null ? RoleBasedAccessRole.None : await user.GetAccessRoleBySceneIdAsync(auth.Scene.Id);

            if (role < RoleBasedAccessRole.SceneAdmin)
            {
                HttpContext.Response.StatusCode = StatusCodes.Status401Unauthorized;
                return null;
            }

            return await AzureResources.FileSharesOpenFileGetListAsync(sceneId, resourceId, share, auth, _logger);
        }

        /// <summary>
        /// Only the host pool read check guards this action; it returns the pool overview including
        /// its configuration.
        /// </summary>
        [HttpGet]
        [Route("hostpools/{id}/configuration")]
        public async Task<HostPoolOverview> HostPoolConfiguration([FromRoute] Guid id)
        {
            WebAuthenticationHelper.UserWeb user = await WebAuthenticationHelper.GetCurrentUserAsync(_httpContext, _graphServiceClient);
            bool accessHostPool = await user.HasReadAccessByHostPoolIdAsync(id);

            if (!accessHostPool)
            {
                HttpContext.Response.StatusCode = StatusCodes.Status401Unauthorized;
                return null;
            }

            return await Repository.HostPoolsOverviewWithConfigurationGetAsync(id);
        }

        /// <summary>
        /// The id arrives as a string and is parsed with Guid.Parse, which throws a FormatException
        /// on a malformed id before any access check.
        /// </summary>
        [HttpGet]
        [Route("hostpools/{id}/statistics")]
        public async Task<IEnumerable<HostPoolStatisticDetail>> HostPoolStatistics([FromRoute] string id)
        {
            WebAuthenticationHelper.UserWeb user = await WebAuthenticationHelper.GetCurrentUserAsync(_httpContext, _graphServiceClient);
            bool accessHostPool = await user.HasReadAccessByHostPoolIdAsync(Guid.Parse(id));

            if (!accessHostPool)
            {
                HttpContext.Response.StatusCode = StatusCodes.Status401Unauthorized;
                return null;
            }

            return await Repository.LocalHostPoolStatisticsGetAsync(Guid.Parse(id));
        }

        /// <summary>
        /// Reports whether native scaling is enabled for a host pool, using the Azure credentials
        /// of the pool's scene.
        /// </summary>
        [HttpGet]
        [Route("hostpools/{id}/isnativescalingactive")]
        public async Task<bool> HostPoolIsNativeScalingActiv([FromRoute] Guid id)
        {
            WebAuthenticationHelper.UserWeb user = await WebAuthenticationHelper.GetCurrentUserAsync(_httpContext, _graphServiceClient);
            bool accessHostPool = await user.HasReadAccessByHostPoolIdAsync(id);

            if (!accessHostPool)
            {
                HttpContext.Response.StatusCode = StatusCodes.Status401Unauthorized;
                return false;
            }

            // The scene list is reloaded before the lookup below so AuthenticationScenes reflects
            // the stored scenes, and the debug log records how many there are after loading.
            await HydraShared.AuthenticationEngine.SceneLoadAsync(false);
            _logger.LogDebug($"Loading scenes. Current number of scenes: {HydraShared.AuthenticationEngine.AuthenticationScenes.Count}");
            var hostPool = await Repository.HostPoolEntityGetAsync(id);
            // Only an enabled scene whose Id equals the pool's Scene qualifies; if none does, null
            // is passed on to the Azure check.
            var auth = AuthenticationScenes.FirstOrDefault(n => n.Enabled == true && n.Id == hostPool.Scene);
            return await AzureResources.IsNativeScalingEnabledAsync(hostPool.ResourceId, auth, _logger);
        }

        /// <summary>
        /// Lazy iterator yielding "Item 1" through "Item 1500"; the throw runs only when
        /// enumeration continues past the last item.
        /// </summary>
        IEnumerable<string> GetStrings()
        {
            foreach (var i in Enumerable.Range(1, 1500))
            {
                yield return $"Item {i}";
            }
            throw new Exception();
        }

        /// <summary>
        /// No access check guards this action. ToList forces full enumeration of GetStrings, so the
        /// throw after item 1500 is reached and the catch block runs.
        /// </summary>
        [HttpGet]
        [Route("hostpools/{id}/xxx")]
        public IEnumerable<string> Get()
        {
            try
            {
                return GetStrings().ToList();
            }
            catch (Exception ex)
            {
                // The exception is logged as critical along with its message.
                _logger.LogCritical(ex, "Exception during return of viewing host data: " + ex.Message);
                // try find out
                try
                {
                    // Both serialization forms run inside their own try, so an exception from
                    // either is logged separately rather than propagated.
                    JsonConvert.SerializeObject(GetStrings());
                    JsonConvert.SerializeObject(GetStrings().ToList());
                }
                catch (Exception ex2)
                {
                    // The text appended is the first exception's message, while the second
                    // exception is attached as the logged exception object.
                    _logger.LogCritical(ex2, "Exception during return of viewing host data - detailed: " + ex.Message);
                }
            }
            
            return GetStrings().ToList();
        }

        /// <summary>
        /// Builds session host view models from stored entities. If any host is connected, it
        /// enriches each model with live device information requested from that host.
        /// </summary>
        [HttpGet]
        [Route("hostpools/{id}/sessionhosts")]
        public async Task<IEnumerable<SessionHostViewModel>> SessionHosts([FromRoute] string id)
        {
            WebAuthenticationHelper.UserWeb user = await WebAuthenticationHelper.GetCurrentUserAsync(_httpContext, _graphServiceClient);
            bool accessHostPool = await user.HasReadAccessByHostPoolIdAsync(Guid.Parse(id));

            if (!accessHostPool)
            {
                HttpContext.Response.StatusCode = StatusCodes.Status401Unauthorized;
                return null;
            }

            List<SessionHostViewModel> sessionHosts = new List<SessionHostViewModel>();                         // To show offline machines

            // Decode all session hosts and add them
            var result = await Repository.SessionHostEntitiesGetAsync(Guid.Parse(id));
            // A null repository result leaves the list empty, and the live query below then has
            // nothing to ask.
            if (result != null)
            {
                foreach (var sessionHost in result)
                {
                    var newSessionHost = new SessionHostViewModel()
                    {
                        Id = sessionHost.Id,
                        ResourceId = sessionHost.ResourceId,
                        Scene = sessionHost.Scene,
                        ChangedUtc = sessionHost.ChangedUtc,
                        DeploymentState = sessionHost.DeploymentState,
                        DeploymentType = sessionHost.DeploymentType,
                        HostPoolId = sessionHost.HostPoolId,
                        VmResourceId = sessionHost.VmResourceId
                    };

                    // Advanced and Resource are stored as JSON text; an empty or null string
                    // leaves the corresponding view model field null.
                    if (string.IsNullOrEmpty(sessionHost.Advanced) == false)
                    {
                        newSessionHost.Advanced = JsonConvert.DeserializeObject<SessionHostAdvanced>(sessionHost.Advanced);
                    }
                    if (string.IsNullOrEmpty(sessionHost.Resource) == false)
                    {
                        newSessionHost.Resource = JsonConvert.DeserializeObject<HydraShared.V2.SessionHost>(sessionHost.Resource);
                    }

                    sessionHosts.Add(newSessionHost);
                }
            }

            // The live query is skipped entirely when no host is connected, leaving only stored
            // data in the result.
            if (_notificationsMessageHandler.HostsConnected())
            {
                // Get Details
                Communication comm = new()
                {
                    Type = CommunicationType.Information
                };
                List<Task<Websockets.Result>> tasks = new List<Task<Websockets.Result>>();

                foreach (var host in sessionHosts)
                {
                    // Tasks are added in the same order as sessionHosts, so tasks[i] holds the
                    // answer for sessionHosts[i]; hosts are addressed by VmResourceId.
                    tasks.Add(_notificationsMessageHandler.RequestAnswerAsync(host.VmResourceId, comm));
                }
                // Task.WaitAll blocks the current thread until every request finishes; if any task
                // faults, it throws an AggregateException and the loop below is not reached.
                Task.WaitAll(tasks.ToArray());

                for (int i = 0; i < tasks.Count; i++)
                {
                    // Only completed, successful answers are parsed; any other outcome falls to
                    // the else branch.
                    if (tasks[i].IsCompleted && tasks[i].Result.Success)
                    {
                        try
                        {
                            // Advanced is created on demand when the stored entity had none, so
                            // Info always has a parent object.
                            sessionHosts[i].Advanced ??= new SessionHostAdvanced();
                            sessionHosts[i].Advanced.Info = JsonConvert.DeserializeObject<DeviceInformation>(tasks[i].Result.ResultString);
                            if (sessionHosts[i].Advanced.Info != null)
                            {
                                // Infinite readings are clamped before the model is returned:
                                // positive infinity becomes 100 and negative infinity becomes 0.
                                // For example, a MemoryFree of +∞ is returned as 100 and logged as
                                // a warning. NaN and finite values pass through unchanged.
                                if (float.IsPositiveInfinity(sessionHosts[i].Advanced.Info.MemoryFree))
                                {
                                    _logger.LogWarning("MemoryFree IsPositiveInfinity for " + sessionHosts[i].ResourceId);
                                    sessionHosts[i].Advanced.Info.MemoryFree = 100;
                                }

                                if (float.IsNegativeInfinity(sessionHosts[i].Advanced.Info.MemoryFree))
                                {
                                    _logger.LogWarning("MemoryFree IsNegativeInfinity for " + sessionHosts[i].ResourceId);
                                    sessionHosts[i].Advanced.Info.MemoryFree = 0;
                                }

                                if (float.IsPositiveInfinity(sessionHosts[i].Advanced.Info.MemoryUsage))
                                {
                                    _logger.LogWarning("MemoryUsage IsPositiveInfinity for " + sessionHosts[i].ResourceId);
                                    sessionHosts[i].Advanced.Info.MemoryUsage = 100;
                                }

                                if (float.IsNegativeInfinity(sessionHosts[i].Advanced.Info.MemoryUsage))
                                {
                                    _logger.LogWarning("MemoryUsage IsNegativeInfinity for " + sessionHosts[i].ResourceId);
                                    sessionHosts[i].Advanced.Info.MemoryUsage = 0;
                                }

                                if (float.IsPositiveInfinity(sessionHosts[i].Advanced.Info.DiskQueueLength))
                                {
                                    _logger.LogWarning("DiskQueueLength IsPositiveInfinity for " + sessionHosts[i].ResourceId);
                                    sessionHosts[i].Advanced.Info.DiskQueueLength = 100;
                                }

                                if (float.IsNegativeInfinity(sessionHosts[i].Advanced.Info.DiskQueueLength))
                                {
                                    _logger.LogWarning("DiskQueueLength IsNegativeInfinity for " + sessionHosts[i].ResourceId);
                                    sessionHosts[i].Advanced.Info.DiskQueueLength = 0;
                                }

                                if (float.IsPositiveInfinity(sessionHosts[i].Advanced.Info.ProcessorQueueLength))
                                {
                                    _logger.LogWarning("ProcessorQueueLength IsPositiveInfinity for " + sessionHosts[i].ResourceId);
                                    sessionHosts[i].Advanced.Info.ProcessorQueueLength = 100;
                                }

                                if (float.IsNegativeInfinity(sessionHosts[i].Advanced.Info.ProcessorQueueLength))
                                {
                                    _logger.LogWarning("ProcessorQueueLength IsNegativeInfinity for " + sessionHosts[i].ResourceId);
                                    sessionHosts[i].Advanced.Info.ProcessorQueueLength = 0;
                                }

                                if (float.IsPositiveInfinity(sessionHosts[i].Advanced.Info.ProcessorUsage))
                                {
                                    _logger.LogWarning("ProcessorUsage IsPositiveInfinity for " + sessionHosts[i].ResourceId);
                                    sessionHosts[i].Advanced.Info.ProcessorUsage = 100;
                                }

                                if (float.IsNegativeInfinity(sessionHosts[i].Advanced.Info.ProcessorUsage))
                                {
                                    _logger.LogWarning("ProcessorUsage IsNegativeInfinity for " + sessionHosts[i].ResourceId);
                                    sessionHosts[i].Advanced.Info.ProcessorUsage = 0;
                                }

                                if (float.IsPositiveInfinity(sessionHosts[i].Advanced.Info.UserInputDelay))
                                {
                                    _logger.LogWarning("UserInputDelay IsPositiveInfinity for " + sessionHosts[i].ResourceId);
                                    sessionHosts[i].Advanced.Info.UserInputDelay = 100;
                                }

                                if (float.IsNegativeInfinity(sessionHosts[i].Advanced.Info.UserInputDelay))
                                {
                                    _logger.LogWarning("UserInputDelay IsNegativeInfinity for " + sessionHosts[i].ResourceId);
                                    sessionHosts[i].Advanced.Info.UserInputDelay = 0;
                                }
                            }
                        }

                        catch
                        {
                        }
                    }
                    else if (sessionHosts[i].Advanced != null)
                    {
                        sessionHosts[i].Advanced.Info = null;                       // so that it is not delivered
                    }
                }
            }

            return sessionHosts;
        }

        /// <summary>
        /// Collects live device information from every connected endpoint. The caller must be a
        /// full admin and also have read access to the host pool whose id is parsed from the route.
        /// </summary>
        [HttpGet]
        [Route("tenants/{id}/endpoints")]
        public async Task<List<DeviceInformation>> Endpoints([FromRoute] string id)
        {
            WebAuthenticationHelper.UserWeb user = await WebAuthenticationHelper.GetCurrentUserAsync(_httpContext, _graphServiceClient);

            if (!user.IsFullAdmin)
            {
                HttpContext.Response.StatusCode = StatusCodes.Status401Unauthorized;
                return null;
            }

            bool accessHostPool = await user.HasReadAccessByHostPoolIdAsync(Guid.Parse(id));

            if (!accessHostPool)
            {
                HttpContext.Response.StatusCode = StatusCodes.Status401Unauthorized;
                return null;
            }

            // The result stays empty when no host is connected.
            List<DeviceInformation> endpoints = new List<DeviceInformation>();

            if (_notificationsMessageHandler.HostsConnected())
            {
                // Get Details
                List<Tuple<string, string>> hosts = _notificationsMessageHandler.GetHostsAndConnections().Where(n => n.Item1.StartsWith("/endpoints/")).ToList();

                // The list above keeps only connections whose path starts with "/endpoints/", and
                // each gets an EndpointInformation request keyed by that path.
                Communication comm = new()
                {
                    Type = CommunicationType.EndpointInformation
                };
                List<Task<Websockets.Result>> tasks = new List<Task<Websockets.Result>>();

                foreach (var host in hosts)
                {
                    tasks.Add(_notificationsMessageHandler.RequestAnswerAsync(host.Item1, comm));
                }
                // This blocks until every request finishes; the result order follows the order of
                // the hosts list.
                Task.WaitAll(tasks.ToArray());

                for (int i = 0; i < tasks.Count; i++)
                {
                    // Failed, incomplete or unparsable answers are dropped, so the result can hold
                    // fewer entries than there are connected endpoints.
                    if (tasks[i].IsCompleted && tasks[i].Result.Success)
                    {
                        try
                        {
                            endpoints.Add(JsonConvert.DeserializeObject<DeviceInformation>(tasks[i].Result.ResultString));                            
                        }

                        catch
                        {
                        }
                    }
                }
            }

            return endpoints;
        }


        /// <summary>
        /// Asks one connected endpoint for its process or activity list and relays the answer; only
        /// full admins may call it.
        /// </summary>
        [HttpGet]
        [Route("endpoints/{id}/processes")]
        public async Task<ContentResult> EndpointProcesses([FromRoute] Guid id)
        {
            
            WebAuthenticationHelper.UserWeb user = await WebAuthenticationHelper.GetCurrentUserAsync(_httpContext, _graphServiceClient);

            if (!user.IsFullAdmin)
            {
                HttpContext.Response.StatusCode = StatusCodes.Status401Unauthorized;
                return new ContentResult { StatusCode = StatusCodes.Status401Unauthorized };
            }

            // Endpoints are addressed by the connection path "/endpoints/{id}", the same prefix
            // used to filter connections in Endpoints.
            string sessionHostPath = $"/endpoints/{id}";
            if (_notificationsMessageHandler.HostExist(sessionHostPath))
            {
                int version = _notificationsMessageHandler.GetVersionById(sessionHostPath);
                var communicationType = CommunicationType.GetProcesses;
                // The request type depends on the version the endpoint reported: a version of
                // 3000000 or more gets Activity, a lower one gets GetProcesses.
                if (version >= 3000000)
                {
                    communicationType = CommunicationType.Activity;
                }
                Communication comm = new()
                {
                    Type = communicationType,
                    Content = "-2"                                                      // Full CU, not hydra, we need to increase could break compatibility
                };

                var result = await _notificationsMessageHandler.RequestAnswerAsync(sessionHostPath, comm);
                if (result.Success)
                {
                    // On success the whole Result object is serialized, not just its ResultString,
                    // so the client receives the success flag and message as well.
                    return new ContentResult() { Content = JsonConvert.SerializeObject(result), StatusCode = 200 };
                }
                else
                {
                    // A failed request returns the handler's message text with status 400.
                    return new ContentResult() { Content = result.Message, StatusCode = 400 };
                }
            }
            else
            {
                // A path with no registered host returns 404 without sending anything.
                return new ContentResult() { Content = "Session not found.", StatusCode = 404 };
            }
        }

        /// <summary>
        /// Sends a kill request for the given pid to one connected endpoint; only full admins may
        /// call it.
        /// </summary>
        [HttpPost]
        [Route("endpoints/{id}/processes/{pid}/kill")]
        public async Task<ContentResult> EndpointProcessKill([FromRoute] Guid id, string pid)
        {
            WebAuthenticationHelper.UserWeb user = await WebAuthenticationHelper.GetCurrentUserAsync(_httpContext, _graphServiceClient);

            if (!user.IsFullAdmin)
            {
                HttpContext.Response.StatusCode = StatusCodes.Status401Unauthorized;
                return new ContentResult { StatusCode = StatusCodes.Status401Unauthorized };
            }

            string sessionHostPath = $"/endpoints/{id}";
            if (_notificationsMessageHandler.HostExist(sessionHostPath))
            {
                Communication comm = new()
                {
                    Type = CommunicationType.KillProcessById,
                    Content = pid 
                };
                // The message is only sent; no answer is awaited, so "Done" reports delivery of
                // the request, not that the process ended.
                await _notificationsMessageHandler.SendMessage2HostAsync(sessionHostPath, comm);
                return new ContentResult() { Content = "Done", StatusCode = 200 };
            }
            else
            {                
                return new ContentResult() { Content = "Endpoint not found.", StatusCode = 404 };
            }
        }
    }
}
