/*
 * Exposes scene-scoped endpoints that queue VM image work, and endpoints that list the Azure
 * regions and VM sizes available to a scene. The four image handlers share one path. They check
 * that the caller holds at least the Editor role, read the body as an
 * AzResourceAutomationVmImageCreation and pin its SceneId to the route id. They then find the
 * enabled scene, make sure the service-domain password is encrypted with that scene, and store one
 * or two Action records through Repository.ActionSetOrUpdateAsync. With a "mode: async" header
 * they answer 202 with the action id; otherwise they return whatever WaitForCompletion yields for
 * that action.
 */
using HydraShared;
using HydraShared.Entities;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Identity.Web;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Action = HydraShared.Entities.Action;

namespace Portal.Controllers
{
    public partial class DataController : ControllerBase
    {
        [HttpPost]
        [Route("scenes/{id}/createimage")]
        public async Task<ContentResult> CreateImage([FromRoute] Guid id, [FromRoute] string subscriptionId)
        {
            // The caller is resolved from the HTTP context and the Graph client, then asked for
            // its role on the route scene; the result is an ordered enum, so the comparison below
            // works by rank.
            var currentUser = await Models.WebAuthenticationHelper.GetCurrentUserAsync(_httpContext, _graphServiceClient);
            var sceneAccess = await currentUser.GetAccessRoleBySceneIdAsync(id);

            // Any role ranked below Editor is turned away before the body is read or a scene is
            // looked up.
            if (sceneAccess < RoleBasedAccessRole.Editor)
            {
                // The status is set directly and an empty result is returned, so the response body is
                // empty.
                HttpContext.Response.StatusCode = 401;
                return new ContentResult { StatusCode = 401 };
            }

            // Only the exact header value "async" selects the 202 path; a missing header or any
            // other value, including "Async", means the request waits for completion.
            var asyncMode = _httpContext.HttpContext.Request.Headers.ContainsKey("mode") &&
                _httpContext.HttpContext.Request.Headers["mode"] == "async";

            using StreamReader reader = new(Request.Body);
            {
                // The whole body is read into one string so it can be passed to Newtonsoft in a
                // single call.
                string body = await reader.ReadToEndAsync();

                // An empty body or the literal JSON null deserializes to null and gets the 400
                // below; malformed JSON makes this call throw instead.
                var configuration = Newtonsoft.Json.JsonConvert.DeserializeObject<AzResourceAutomationVmImageCreation>(body);
                if (configuration == null)
                    return new ContentResult { Content = "No valid data", StatusCode = 400 };

                // The route id replaces any SceneId sent in the body, so the scene lookup and the
                // stored configuration use the scene the role was checked against.
                configuration.SceneId = id;

                // Only enabled scenes match, so a disabled scene answers 404 even though the
                // caller passed the role check.
                var scene = AuthenticationEngine.AuthenticationScenes.FirstOrDefault(n => n.Enabled && n.Id == configuration.SceneId);
                if (scene == null)
                    return new ContentResult { Content = "Scene not found", StatusCode = 404 };

                // When decrypting the supplied value with the scene yields null or empty, the
                // value is taken as plain text and replaced by its encryption under this scene; a
                // value that decrypts to something is kept unchanged.
                if (string.IsNullOrEmpty(scene.DecryptString(configuration.ServiceDomainPwEncrypted)))
                {
                    configuration.ServiceDomainPwEncrypted = scene.EncryptString(configuration.ServiceDomainPwEncrypted);
                }

                // The action carries the full request configuration as JSON and targets the scene
                // itself; CreatedFrom looks the current user up a second time instead of reusing
                // currentUser.
                var action = new Action()
                {
                    TargetId = id,
                    CreatedFrom = (await Models.WebAuthenticationHelper.GetCurrentUserAsync(_httpContext,
                        _graphServiceClient)).Upn,
                    Configuration = Newtonsoft.Json.JsonConvert.SerializeObject(configuration),
                    ResourceType = ResourceType.Vm,
                    ResourceId = configuration.VmResourceId,
                    Scene = id,
                    Type = ActionType.ActionLockScene
                };                

                // The id returned on the async path is read from the action after this call has
                // stored it.
                await Repository.ActionSetOrUpdateAsync(action);

                if (asyncMode)
                    return new ContentResult { Content = action.Id.ToString(), StatusCode = 202 };
                
                // Synchronous callers get the ContentResult that WaitForCompletion produces for
                // this one action.
                return await WaitForCompletion(action);
            }
        }


        [HttpPost]
        [Route("scenes/{id}/storageimagedefinition")]
        public async Task<ContentResult> StoreImageDefinition([FromRoute] Guid id, [FromRoute] string subscriptionId)
        {
            // Same role gate as the create handler: below Editor means 401 with an empty body.
            var currentUser = await Models.WebAuthenticationHelper.GetCurrentUserAsync(_httpContext, _graphServiceClient);
            var sceneAccess = await currentUser.GetAccessRoleBySceneIdAsync(id);

            if (sceneAccess < RoleBasedAccessRole.Editor)
            {
                HttpContext.Response.StatusCode = 401;
                return new ContentResult { StatusCode = 401 };
            }

            var asyncMode = _httpContext.HttpContext.Request.Headers.ContainsKey("mode") &&
                _httpContext.HttpContext.Request.Headers["mode"] == "async";

            using StreamReader reader = new(Request.Body);
            {
                string body = await reader.ReadToEndAsync();

                var configuration = Newtonsoft.Json.JsonConvert.DeserializeObject<AzResourceAutomationVmImageCreation>(body);
                if (configuration == null)
                    return new ContentResult { Content = "No valid data", StatusCode = 400 };

                configuration.SceneId = id;

                var scene = AuthenticationEngine.AuthenticationScenes.FirstOrDefault(n => n.Enabled && n.Id == configuration.SceneId);
                if (scene == null)
                    return new ContentResult { Content = "Scene not found", StatusCode = 404 };

                if (string.IsNullOrEmpty(scene.DecryptString(configuration.ServiceDomainPwEncrypted)))
                {
                    configuration.ServiceDomainPwEncrypted = scene.EncryptString(configuration.ServiceDomainPwEncrypted);
                }

                // An existing definition is loaded by TemplateId so fields not set below, such as
                // LastRunMessage, survive; when none exists a new object is filled instead.
                var azConfiguration = await Repository.AzResourceAutomationGetAsync(configuration.TemplateId) ?? new AzResourceAutomation();
                // A definition stored under another scene stays with that scene.
                if (azConfiguration.Scene != Guid.Empty && azConfiguration.Scene != id)
                    return new ContentResult { Content = "Access denied", StatusCode = 401 };

                // The stored fields are overwritten from the request: the route scene, the VM
                // resource, the stored-image type, enabled, and a fresh LastTimeSeenUtc.
                azConfiguration.Id = configuration.TemplateId;
                azConfiguration.Scene = id;
                azConfiguration.ResourceId = configuration.VmResourceId;
                azConfiguration.Type = AzResourceAutomationType.StorageAccountStoredImage;
                azConfiguration.Enabled = true;
                azConfiguration.LastTimeSeenUtc = DateTime.UtcNow;
                // The request configuration, with its password already encrypted, is nested as
                // JSON inside the definition, which itself is serialized again into the action
                // below.
                azConfiguration.ConfigurationJson = Newtonsoft.Json.JsonConvert.SerializeObject(configuration);
                // An earlier run message is kept; only a definition without one gets the default
                // text.
                azConfiguration.LastRunMessage = azConfiguration.LastRunMessage ?? "Imaging definition stored";

                // Unlike the create handler, this action sets no TargetId, and its Configuration
                // is the whole definition rather than the raw request.
                var action = new Action()
                {                    
                    CreatedFrom = (await Models.WebAuthenticationHelper.GetCurrentUserAsync(_httpContext,
                        _graphServiceClient)).Upn,
                    Configuration = Newtonsoft.Json.JsonConvert.SerializeObject(azConfiguration),
                    ResourceType = ResourceType.Vm,
                    ResourceId = configuration.VmResourceId,
                    Scene = id,
                    Type = ActionType.StorageAccountStoredImage
                };

                // Storing the action is the only write here; the definition object itself is not
                // passed to the repository in this handler.
                await Repository.ActionSetOrUpdateAsync(action);

                if (asyncMode)
                    return new ContentResult { Content = action.Id.ToString(), StatusCode = 202 };

                return await WaitForCompletion(action);
            }
        }



        [Route("scenes/{id}/deletestorageimagedefinition")]
        public async Task<ContentResult> DeleteImageDefinition([FromRoute] Guid id, [FromRoute] string subscriptionId)
        {
            // Same Editor gate and body handling as the store handler.
            var currentUser = await Models.WebAuthenticationHelper.GetCurrentUserAsync(_httpContext, _graphServiceClient);
            var sceneAccess = await currentUser.GetAccessRoleBySceneIdAsync(id);

            if (sceneAccess < RoleBasedAccessRole.Editor)
            {
                HttpContext.Response.StatusCode = 401;
                return new ContentResult { StatusCode = 401 };
            }

            var asyncMode = _httpContext.HttpContext.Request.Headers.ContainsKey("mode") &&
                _httpContext.HttpContext.Request.Headers["mode"] == "async";

            using StreamReader reader = new(Request.Body);
            {
                string body = await reader.ReadToEndAsync();

                var configuration = Newtonsoft.Json.JsonConvert.DeserializeObject<AzResourceAutomationVmImageCreation>(body);
                if (configuration == null)
                    return new ContentResult { Content = "No valid data", StatusCode = 400 };

                configuration.SceneId = id;

                var scene = AuthenticationEngine.AuthenticationScenes.FirstOrDefault(n => n.Enabled && n.Id == configuration.SceneId);
                if (scene == null)
                    return new ContentResult { Content = "Scene not found", StatusCode = 404 };

                if (string.IsNullOrEmpty(scene.DecryptString(configuration.ServiceDomainPwEncrypted)))
                {
                    configuration.ServiceDomainPwEncrypted = scene.EncryptString(configuration.ServiceDomainPwEncrypted);
                }

                // A definition stored under another scene stays with that scene.
                if ((await Repository.AzResourceAutomationGetAsync(configuration.TemplateId))?.Scene is Guid storedScene && storedScene != id)
                    return new ContentResult { Content = "Access denied", StatusCode = 401 };

                // Getting here means no definition exists for TemplateId or its Scene equals the
                // route id. A stored Scene of Guid.Empty is also turned away by the check above,
                // unlike in the store handler. Only Id, Scene and Type are sent, which is enough
                // to name the definition to delete.
                var azConfiguration = new AzResourceAutomation()
                {
                    Id = configuration.TemplateId,
                    Scene = id,                    
                    Type = AzResourceAutomationType.StorageAccountStoredImage,                    
                };
                                
                // The delete action reuses the VM resource from the request and carries the
                // minimal definition as its configuration.
                var action = new Action()
                {
                    CreatedFrom = (await Models.WebAuthenticationHelper.GetCurrentUserAsync(_httpContext,
                        _graphServiceClient)).Upn,
                    Configuration = Newtonsoft.Json.JsonConvert.SerializeObject(azConfiguration),
                    ResourceType = ResourceType.Vm,
                    ResourceId = configuration.VmResourceId,
                    Scene = id,
                    Type = ActionType.StorageAccountStoredImageDelete
                };

                await Repository.ActionSetOrUpdateAsync(action);

                if (asyncMode)
                    return new ContentResult { Content = action.Id.ToString(), StatusCode = 202 };

                return await WaitForCompletion(action);
            }
        }


        [Route("scenes/{id}/runstorageimagedefinition")]
        public async Task<ContentResult> RunImageDefinition([FromRoute] Guid id, [FromRoute] string subscriptionId)
        {
            // Same Editor gate and body handling as the other image handlers.
            var currentUser = await Models.WebAuthenticationHelper.GetCurrentUserAsync(_httpContext, _graphServiceClient);
            var sceneAccess = await currentUser.GetAccessRoleBySceneIdAsync(id);

            if (sceneAccess < RoleBasedAccessRole.Editor)
            {
                HttpContext.Response.StatusCode = 401;
                return new ContentResult { StatusCode = 401 };
            }

            var asyncMode = _httpContext.HttpContext.Request.Headers.ContainsKey("mode") &&
                _httpContext.HttpContext.Request.Headers["mode"] == "async";

            using StreamReader reader = new(Request.Body);
            {
                string body = await reader.ReadToEndAsync();

                var configuration = Newtonsoft.Json.JsonConvert.DeserializeObject<AzResourceAutomationVmImageCreation>(body);
                if (configuration == null)
                    return new ContentResult { Content = "No valid data", StatusCode = 400 };

                configuration.SceneId = id;

                var scene = AuthenticationEngine.AuthenticationScenes.FirstOrDefault(n => n.Enabled && n.Id == configuration.SceneId);
                if (scene == null)
                    return new ContentResult { Content = "Scene not found", StatusCode = 404 };

                if (string.IsNullOrEmpty(scene.DecryptString(configuration.ServiceDomainPwEncrypted)))
                {
                    configuration.ServiceDomainPwEncrypted = scene.EncryptString(configuration.ServiceDomainPwEncrypted);
                }

                // A definition stored under another scene stays with that scene.
                if ((await Repository.AzResourceAutomationGetAsync(configuration.TemplateId))?.Scene is Guid storedScene && storedScene != id)
                    return new ContentResult { Content = "Access denied", StatusCode = 401 };

                // mark this definition as enabled and reset last run time
                var azConfiguration = new AzResourceAutomation()
                {
                    Id = configuration.TemplateId,
                    Scene = id,
                    ResourceId = configuration.VmResourceId,
                    Type = AzResourceAutomationType.StorageAccountStoredImage,
                    Enabled = true,
                    LastTimeSeenUtc = DateTime.UtcNow,
                    ConfigurationJson = Newtonsoft.Json.JsonConvert.SerializeObject(configuration),
                    LastRunTimeUtc = DateTime.UtcNow
                };

                // The definition sent with this action is built fresh, so nothing from a stored
                // copy, such as LastRunMessage, is carried over; LastRunTimeUtc and
                // LastTimeSeenUtc both take the current time.
                var action = new Action()
                {
                    CreatedFrom = (await Models.WebAuthenticationHelper.GetCurrentUserAsync(_httpContext,
                        _graphServiceClient)).Upn,
                    Configuration = Newtonsoft.Json.JsonConvert.SerializeObject(azConfiguration),
                    ResourceType = ResourceType.Vm,
                    ResourceId = configuration.VmResourceId,
                    Scene = id,
                    Type = ActionType.StorageAccountStoredImage
                };

                // A second action, identical in shape to the one from the create handler, carries
                // the raw request configuration with TargetId set to the scene.
                var actionCreation = new Action()
                {
                    TargetId = id,
                    CreatedFrom = (await Models.WebAuthenticationHelper.GetCurrentUserAsync(_httpContext,
                        _graphServiceClient)).Upn,
                    Configuration = Newtonsoft.Json.JsonConvert.SerializeObject(configuration),
                    ResourceType = ResourceType.Vm,
                    ResourceId = configuration.VmResourceId,
                    Scene = id,
                    Type = ActionType.ActionLockScene
                };

                // The lock-scene action is stored before the definition action, so it exists in
                // the repository first.
                await Repository.ActionSetOrUpdateAsync(actionCreation);
                // Only this second action's id is returned on the async path, and only it is
                // waited on below; the lock-scene action is not tracked by this response.
                await Repository.ActionSetOrUpdateAsync(action);
                
                if (asyncMode)
                    return new ContentResult { Content = action.Id.ToString(), StatusCode = 202 };

                return await WaitForCompletion(action);
            }
        }


        [HttpGet]
        [Route("scenes/{id}/rolloutResources/subscriptions/{subscriptionId}/locations")]
        public async Task<List<SubRegions>> AvailableLocations([FromRoute] Guid id, [FromRoute] string subscriptionId)
        {
            // The location list needs the Editor role; lower roles get null with status 401 set on
            // the response.
            var currentUser = await Models.WebAuthenticationHelper.GetCurrentUserAsync(_httpContext, _graphServiceClient);
            var sceneAccess = await currentUser.GetAccessRoleBySceneIdAsync(id);

            if (sceneAccess < RoleBasedAccessRole.Editor)
            {
                HttpContext.Response.StatusCode = 401;
                return null;
            }

            // load the scene
            await AuthenticationEngine.SceneLoadAsync(false);

            // The count is logged after the reload, so it reflects the scenes just loaded.
            _logger.LogDebug($"Loading scenes. Current number of scenes: {AuthenticationEngine.AuthenticationScenes.Count}");

            // get the scene
            var scene = AuthenticationEngine.AuthenticationScenes.FirstOrDefault(n => n.Enabled && n.Id == id);
            // Regions for the subscription id in the route are fetched with the scene found above,
            // which is null when the scene is missing or disabled.
            var listOfSubRegions = await AzureResources.LocationsAsync(subscriptionId, scene, _logger);

            // Regions are sorted by RegionalDisplayName with the default string comparer before
            // returning.
            return listOfSubRegions.OrderBy(n => n.RegionalDisplayName).ToList();
        }


        [HttpGet]
        [Route("scenes/{id}/rolloutResources/Default/VmSizes")]
        public async Task<Models.ViewRolloutResources> RolloutResourcesVmSizeOnly([FromRoute] Guid id)
        {
            // The VM size list needs the Editor role; lower roles get null with status 401 set on
            // the response.
            var currentUser = await Models.WebAuthenticationHelper.GetCurrentUserAsync(_httpContext, _graphServiceClient);
            var sceneAccess = await currentUser.GetAccessRoleBySceneIdAsync(id);

            if (sceneAccess < RoleBasedAccessRole.Editor)
            {
                HttpContext.Response.StatusCode = 401;
                return null;
            }

            // load the scene
            await AuthenticationEngine.SceneLoadAsync(false);

            _logger.LogDebug($"Loading scenes. Current number of scenes: {AuthenticationEngine.AuthenticationScenes.Count}");

            // get the scene
            var scene = AuthenticationEngine.AuthenticationScenes.FirstOrDefault(n => n.Enabled && n.Id == id);

            var rolloutResources = new Models.ViewRolloutResources();

            // obtain the list of VmSizes
            var vmSizesT = AzureResources.VmSizesAsync(scene, _logger);

            // WhenAll over the single task finishes when that task does; the await that follows
            // then only reads its result.
            await Task.WhenAll(new[] { vmSizesT });

            var vmSizes = await vmSizesT;


            var vmSizesAvailable = new List<Models.ViewRolloutResources.VmSizeResource>();
            // Sizes are walked in name order, and this order is kept among entries whose Family
            // key ties in the final sort, because OrderBy is stable.
            foreach (var vmSize in vmSizes.OrderBy(n => n.name))
            {
                // Every occurrence of "Standard_" is removed, not just a prefix, e.g.
                // "Standard_D4s_v3" becomes "D4s_v3".
                var vmSizeString = vmSize.name.Replace("Standard_", "");

                // A name that is empty after stripping leaves Sort as it came from AzureResources.
                if (!string.IsNullOrEmpty(vmSizeString))
                {
                    if (vmSizeString.StartsWith("Basic"))
                    {
                        // An empty key puts every Basic size ahead of all others when the list is
                        // ordered by Family.
                        vmSize.Sort = "";
                    }
                    else
                    {
                        // All digits are dropped and the core count is appended as eight
                        // zero-padded digits. "D4s_v3" with 4 cores gives "Ds_v00000004", and
                        // "D16s_v3" with 16 cores gives "Ds_v00000016", so one family groups
                        // together and sorts by core count numerically rather than by text.
                        vmSize.Sort = vmSizeString
                            .Replace("0", "")
                            .Replace("8", "")
                            .Replace("9", "")
                            .Replace("1", "")
                            .Replace("2", "")
                            .Replace("3", "")
                            .Replace("4", "")
                            .Replace("5", "")
                            .Replace("6", "")
                            .Replace("7", "")
                            + vmSize.numberOfCores.ToString("D8");
                    }
                }


                // check if confidential available
                var confidentialSuffix = "";
                // The pattern matches DC or EC, one or more digits, then "as" or "ads" and "_v5",
                // anywhere in the stripped name and ignoring case. "DC4as_v5" and "EC8ads_v5"
                // match, while "D4as_v5" does not.
                if (System.Text.RegularExpressions.Regex.IsMatch(vmSizeString, @"[DE]C\d+(?:as|ads)_v5", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                {
                    confidentialSuffix = $", Confidential VM";
                }

                // The display label pads the name to 16 characters without cutting longer names,
                // and pads cores to 3 and gigabytes to 4. For 4 cores and 16384 MB, "D4s_v3"
                // becomes "D4s_v3          (Cores:   4,GB-Ram:   16)".
                vmSizeString = $"{vmSizeString.PadRight(16, ' ')}(Cores: {vmSize.numberOfCores.ToString().PadLeft(3, ' ')},GB-Ram: {(vmSize.memoryInMB / 1024).ToString().PadLeft(4, ' ')}{confidentialSuffix})";

                // Id keeps the full Azure name, including "Standard_", while Name holds the label
                // and Family the sort key built above.
                vmSizesAvailable.Add(new Models.ViewRolloutResources.VmSizeResource
                {
                    Name = vmSizeString,
                    Cores = vmSize.numberOfCores,
                    MemoryGb = (vmSize.memoryInMB / 1024),
                    Id = vmSize.name,
                    Family = vmSize.Sort
                });
            }

            // The final order uses the Family key with the default string comparer, so Basic sizes
            // come first, then each family by ascending cores.
            rolloutResources.VmSizes = vmSizesAvailable.OrderBy(n => n.Family).ToList();

            return rolloutResources;
        }
    }
}
