/*
 * Handles script deletion, sync and add-or-modify requests, and read-only Azure Resource Graph
 * lookups for a scene. Every endpoint first resolves the current web user and compares that user's
 * role for a scene against a minimum role, where Guid.Empty stands for the global scope. Script
 * changes are recorded as Action entries through the repository, so each outcome leaves a stored
 * record. The resource endpoints pick the matching scene from
 * AuthenticationEngine.AuthenticationScenes and send a KQL query through ResourceGraphClass. Each
 * query projects column names that match the properties of the typed result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;

using Portal.Models;

namespace Portal.Controllers
{

    public partial class DataController : ControllerBase
    {

        /// <summary>
        /// Runs a named action on one script and returns the result as plain text with an HTTP
        /// status. The action name is matched without regard to case. "delete" is carried out here
        /// directly. Any other recognised type with a non-empty id returns 501. With an empty id,
        /// the action is stored and the response comes from WaitForCompletion.
        /// </summary>
        [HttpPost]
        [Route("scripts/{id}/{scriptAction}")]
        public async Task<ContentResult> ScriptsAction([FromRoute]Guid id, [FromRoute]string scriptAction)
        {
            var webUser = await WebAuthenticationHelper.GetCurrentUserAsync(_httpContext, _graphServiceClient);
            // This is the user's role at the global scope, not the script's scene. Script access
            // below Owner is checked per scene further down.
            var userRole = await webUser.GetAccessRoleBySceneIdAsync(Guid.Empty);

            
            // The Action record is prepared before the type is known. FinishedUtc is set now
            // because a delete completes within this request.
            HydraShared.Entities.Action action = new HydraShared.Entities.Action() { TargetId = id, ResourceId = id.ToString(), ResourceType = HydraShared.Entities.ResourceType.Script, CreatedFrom = (await WebAuthenticationHelper.GetCurrentUserAsync(_httpContext, _graphServiceClient)).Upn, Scene = Guid.Empty, FinishedUtc = DateTime.UtcNow };
            // This is loaded once and reused by both the permission check and the delete. It is
            // null when no script has this id.
            var scriptOrg = await HydraShared.Entities.Repository.ScriptGetAsync(id);

            switch (scriptAction.ToLower())
            {
                case "delete":
                    var globalConfig = await HydraShared.Entities.Repository.SystemStateGlobalConfigGetInterval();
                    // When the global config does not let host pool admins manage scripts, only
                    // Owner or higher may delete.
                    if ((!globalConfig.ScriptCollectionAllowHostPoolAdmins) && (userRole < HydraShared.Entities.RoleBasedAccessRole.Owner))
                        return new ContentResult() { Content = "Access denied", StatusCode = 401 };

                    // Check if the scene is set for allow host pool administrators to access
                    var sysState = await HydraShared.Entities.Repository.SystemStateGlobalConfigGetInterval();
                    // When host pool admins are allowed, a non-Owner must hold
                    // AvdSessionHostsAdministrator or higher in at least one scene. The script
                    // must also belong to one of those scenes. For example, with sceneIds [A, B],
                    // a script in scene C is refused with 401.
                    if (sysState.ScriptCollectionAllowHostPoolAdmins == true && userRole < HydraShared.Entities.RoleBasedAccessRole.Owner)
                    {
                        var web = await WebAuthenticationHelper.GetCurrentUserAsync(_httpContext, _graphServiceClient);
                        var sceneIds = await web.GetSceneIdsWithPermissionOrHigherAsync(HydraShared.Entities.RoleBasedAccessRole.AvdSessionHostsAdministrator);
                        if (sceneIds.Count == 0)
                            return new ContentResult() { Content = "Access denied", StatusCode = 401 };

                        //check that script is in scene!
                        if (scriptOrg == null || sceneIds.IndexOf(scriptOrg.Scene) < 0)
                            return new ContentResult() { Content = "Access denied", StatusCode = 401 };
                    }

                    action.Type = HydraShared.Entities.ActionType.ScriptDelete;
                    break;

                case "sync":
                    // Sync needs Owner at the global scope, whatever the config says.
                    if (userRole < HydraShared.Entities.RoleBasedAccessRole.Owner)
                        return new ContentResult() { Content = "Access denied", StatusCode = 401 };
                    action.Type =  HydraShared.Entities.ActionType.ScriptSync;
                    break;

                default:
                    return new ContentResult() { Content = "Not Implemented", StatusCode = 501 };                    
            }

            // An empty id skips this block, so the action is stored and then passed to
            // WaitForCompletion below.
            if (id != Guid.Empty) { 
                if (scriptOrg != null)
                {
                    action.ResourceName = scriptOrg.Name;

                    // Only ScriptDelete is handled here. A ScriptSync with a non-empty id reaches
                    // the default branch and returns 501.
                    switch (action.Type)
                    {
                        case HydraShared.Entities.ActionType.ScriptDelete:
                            // Internal scripts are never deleted. The attempt is recorded as an
                            // Error with the same message a failed database delete gets.
                            if ((scriptOrg.Internal == false))
                            {
                                if ((await HydraShared.Entities.Repository.ScriptDeleteAsync(id)) == true)
                                {
                                    action.State = HydraShared.Entities.ActionState.Finished;
                                    action.Result = "Script deleted";
                                }
                                else
                                {
                                    action.State = HydraShared.Entities.ActionState.Error;
                                    action.Result = "Script couldn't be deleted in the database";
                                }
                            }
                            else
                            {
                                action.State = HydraShared.Entities.ActionState.Error;
                                action.Result = "Script couldn't be deleted in the database";
                            }

                            // The action is stored in both outcomes, so a refused or failed delete
                            // still leaves a record.
                            await HydraShared.Entities.Repository.ActionSetOrUpdateAsync(action);
                            // Returns 202 when the delete finished and 500 otherwise. Both cases
                            // carry the result text as the body.
                            return new ContentResult() { Content = action.Result, StatusCode = (action.State == HydraShared.Entities.ActionState.Finished ? 202 : 500) };

                        default:
                            return new ContentResult() { Content = "Not Implemented", StatusCode = 501 };
                    }
                } else
                {
                    // No script was found for a non-empty id, so an error action is recorded and
                    // 500 is returned.
                    action.State = HydraShared.Entities.ActionState.Error;
                    action.Result = "Script couldn't be deleted in the database";

                    await HydraShared.Entities.Repository.ActionSetOrUpdateAsync(action);
                    return new ContentResult() { Content = action.Result, StatusCode = 500 };
                }
            }

            await HydraShared.Entities.Repository.ActionSetOrUpdateAsync(action);

            return await WaitForCompletion(action);
        }


        [HttpPost]
        [Route("scripts")]
        public async Task<HydraShared.Entities.Script> ScriptAddOrModify()
        {

            var webUser = await WebAuthenticationHelper.GetCurrentUserAsync(_httpContext, _graphServiceClient);
            var userRole = await webUser.GetAccessRoleBySceneIdAsync(Guid.Empty);

            // Check if the scene is set for allow host pool administrators to access
            HydraShared.Entities.SystemStateGlobalConfig sysState = await HydraShared.Entities.Repository.SystemStateGlobalConfigGetInterval();
            // Unlike delete, this endpoint only requires Owner when host pool admins are not
            // allowed by the global config.
            if (sysState.ScriptCollectionAllowHostPoolAdmins == false && userRole < HydraShared.Entities.RoleBasedAccessRole.Owner)
            {
                HttpContext.Response.StatusCode = 401; // Unauthorized
                return null;
            }

            // The body is read by hand and deserialized with Newtonsoft.Json rather than through
            // model binding. The finally block disposes the reader on every exit path.
            var reader = new StreamReader(Request.Body);
            string body;
            HydraShared.Entities.Script script;
            try
            {
                body = await reader.ReadToEndAsync();
                script = Newtonsoft.Json.JsonConvert.DeserializeObject<HydraShared.Entities.Script>(body);

                // This looks up the stored version, if any, by the id sent in the body. Both the
                // scene check and the Internal check rely on it.
                var orgScript = await HydraShared.Entities.Repository.ScriptGetAsync(script.Id);
                if (userRole < HydraShared.Entities.RoleBasedAccessRole.Owner)
                {
                    //keep script in scene that user had access to. Otherwise use only first scene
                    var web = await WebAuthenticationHelper.GetCurrentUserAsync(_httpContext, _graphServiceClient);
                    // Non-Owners are limited to scenes where they hold
                    // AvdSessionHostsAdministrator or higher. An empty list means no scene
                    // qualifies, so the request is refused.
                    var sceneIds = await web.GetSceneIdsWithPermissionOrHigherAsync(HydraShared.Entities.RoleBasedAccessRole.AvdSessionHostsAdministrator);
                    if (sceneIds.Count == 0)
                    {
                        HttpContext.Response.StatusCode = 401; // Unauthorized
                        return null;
                    }
                    if (orgScript != null)
                    {
                        // An existing script can only be changed by a user who has access to the
                        // scene it currently sits in. Changing the Scene value in the body does
                        // not get around this.
                        if (sceneIds.FindIndex(n => n == orgScript.Scene) < 0)
                        {
                            HttpContext.Response.StatusCode = 401; // Unauthorized
                            return null;
                        }
                    }
                    if (sceneIds.FindIndex(n => n == script.Scene) < 0)
                    {
                        // A new script (empty Id) whose scene is not allowed is moved to the first
                        // allowed scene. For example, with sceneIds [A, B] and Scene C, it becomes
                        // A. An existing script moved to a foreign scene is refused instead.
                        if (script.Id == Guid.Empty) script.Scene = sceneIds[0]; else
                        {
                            HttpContext.Response.StatusCode = 401; // Unauthorized
                            return null;
                        }
                    }
                }

                // This check applies to every role, Owners included, so stored internal scripts
                // cannot be overwritten through this endpoint.
                if (script.Id != Guid.Empty && orgScript != null && orgScript.Internal)
                {
                        HttpContext.Response.StatusCode = 401; // Unauthorized
                        return null;
                }

                // These flags are forced whatever the client sent. A script saved here is always
                // non-internal, editable and stamped with the current UTC time.
                script.Internal = false;
                script.ChangedUtc = DateTime.UtcNow;
                script.Edit = true;

                var returnValue = await HydraShared.Entities.Repository.ScriptSetOrUpdateAsync(script);
                // The action takes its Id and Name from the script after the save call. It is
                // created before the result is checked so that success and failure are both
                // recorded.
                HydraShared.Entities.Action action = new HydraShared.Entities.Action() { Type = HydraShared.Entities.ActionType.ScriptAddModify, TargetId = script.Id, ResourceId = script.Id.ToString(), ResourceName = script.Name, ResourceType = HydraShared.Entities.ResourceType.Script, CreatedFrom = (await WebAuthenticationHelper.GetCurrentUserAsync(_httpContext, _graphServiceClient)).Upn, Scene = Guid.Empty, FinishedUtc = DateTime.UtcNow };
                if (!returnValue)
                {
                    HttpContext.Response.StatusCode = 400; // Bad request
                    action.State = HydraShared.Entities.ActionState.Error;
                    action.Result = "Script couldn't be stored to the database";
                    await HydraShared.Entities.Repository.ActionSetOrUpdateAsync(action);
                    return null;
                }

                action.State = HydraShared.Entities.ActionState.Finished;
                action.Result = "Script added/updated to the database";
                await HydraShared.Entities.Repository.ActionSetOrUpdateAsync(action);

                return script;
            }
            finally  {
                reader?.Dispose();
            }

        }


        /// <summary>
        /// Returns the Log Analytics workspaces and resource groups of a scene. These are sorted
        /// into two lists for the resource-creation form.
        /// </summary>
        [HttpGet]
        [Route("scenes/{id}/avdresources/resources")]
        public async Task<HydraShared.AvdResourcesForCreation> ScenesAvdResourcesForCreation([FromRoute] Guid id)
        {
            var webUser = await WebAuthenticationHelper.GetCurrentUserAsync(_httpContext, _graphServiceClient);
            // This uses the for-all-resource variant of the role lookup. The other scene endpoints
            // use GetAccessRoleBySceneIdAsync.
            var userRole = await webUser.GetAccessRoleBySceneIdForAllResourceAsync(id);
            if (userRole < HydraShared.Entities.RoleBasedAccessRole.AvdMonitoringReader) {
                HttpContext.Response.StatusCode = 401; // Unauthorized
                return null;
            }


            // The scene is taken from the list already held in memory, without calling
            // SceneLoadAsync first as Subscriptions and Networks do.
            var scene = HydraShared.AuthenticationEngine.AuthenticationScenes.FirstOrDefault(n => n.Id == id);
            var clsResourceGraph = new HydraShared.ResourceGraphClass(scene, _logger);
            string kql;

            // This unions workspaces with resource groups. The left outer join to subscriptions
            // adds the subscription name as name1, so a resource group is shown as "subscription -
            // group". Type is lowercased so the loop below can match it.
            kql = @"resources
| where type =~ ""Microsoft.OperationalInsights/workspaces""
| project id,name,type,location
| union(
resourcecontainers
| where type == ""microsoft.resources/subscriptions/resourcegroups""
   | join kind=leftouter (
       resourcecontainers
       | where type == ""microsoft.resources/subscriptions""
       | project subscriptionId, name
   ) on subscriptionId
   | project id,name=strcat(name1,"" - "",name),type,location
)
| project Id=id, Name=name, Type=tolower(type), Location=location
| order by ['Type'] asc, Name";

            var resources = await clsResourceGraph.QueryResourceGraph<HydraShared.GeneralResourceClassWithLocation>(kql);
            var returnValue = new HydraShared.AvdResourcesForCreation();
            foreach (var resource in resources)
            {
                if (resource.Type.Equals("microsoft.resources/subscriptions/resourcegroups", StringComparison.CurrentCultureIgnoreCase))
                {
                    // Resource groups are collected into the Subscriptions list, and their display
                    // name already includes the subscription.
                    returnValue.Subscriptions.Add(new HydraShared.AzResourceIdNameDesc() { Id = resource.Id, Location = resource.Location, Name = resource.Name });
                    continue;
                }

                // Any row that is neither a resource group nor a workspace is skipped.
                if (resource.Type.Equals("microsoft.operationalinsights/workspaces", StringComparison.CurrentCultureIgnoreCase))
                {
                    returnValue.LogAnalyticsWorkspaces.Add(new HydraShared.AzResourceIdNameDesc() { Id = resource.Id, Location = resource.Location, Name = resource.Name });
                    continue;
                }
            }
                
            return returnValue;
        }

        /// <summary>
        /// Lists enabled scenes the user may at least monitor. It needs no global role and filters
        /// each scene by the user's role for that scene.
        /// </summary>
        [HttpGet]
        [Route("views/scenes")]
        public async Task<IEnumerable<ViewScene>> ViewScenes()
        {
            var scenes = await HydraShared.Entities.Repository.ScenesGetAsync(true);
            var viewScenes = new List<ViewScene>();

            foreach (var scene in scenes)
            {
                // The user is resolved again on each pass, once per scene returned by the
                // repository.
                var webUser = await WebAuthenticationHelper.GetCurrentUserAsync(_httpContext, _graphServiceClient);
                var userRole = await webUser.GetAccessRoleBySceneIdAsync(scene.Id);
                if (scene.Enabled && userRole >= HydraShared.Entities.RoleBasedAccessRole.AvdMonitoringReader)
                    viewScenes.Add(new ViewScene() { Id = scene.Id, DisplayName = scene.DisplayName });
            }

            // Results are ordered by DisplayName after filtering.
            return viewScenes.OrderBy(n => n.DisplayName);
        }

        [HttpGet]
        [Route("scenes/{id}/resourcegroups")]
        public async Task<IEnumerable<HydraShared.AzResResourceGroups>> ScenesResourceGroups([FromRoute] Guid id)
        {
            var webUser = await WebAuthenticationHelper.GetCurrentUserAsync(_httpContext, _graphServiceClient);
            var userRole = await webUser.GetAccessRoleBySceneIdAsync(id);
            if (userRole < HydraShared.Entities.RoleBasedAccessRole.AvdMonitoringReader)
            {
                HttpContext.Response.StatusCode = 401; // Unauthorized
                return null;
            }


            var scene = HydraShared.AuthenticationEngine.AuthenticationScenes.FirstOrDefault(n => n.Id == id);
            var clsResourceGraph = new HydraShared.ResourceGraphClass(scene, _logger);
            string kql;

            // The resource-group Id is rebuilt from subscriptionId and name rather than taken from
            // the row. The subscription name is joined in for display.
            kql = @"ResourceContainers 
| where type =~ ""microsoft.resources/subscriptions/resourcegroups""
| join kind= leftouter  (ResourceContainers | where type =~'microsoft.resources/subscriptions' | project SubscriptionName=name, subscriptionId) on subscriptionId
| project Name=name, SubscriptionId=subscriptionId, SubscriptionName, Id=strcat(""/subscriptions/"",subscriptionId,""/resourceGroups/"",name) | order by Name asc";

            return await clsResourceGraph.QueryResourceGraph<HydraShared.AzResResourceGroups>(kql);
        }

        [HttpGet]
        [Route("scenes/{id}/galleryimages")]
        public async Task<IEnumerable<HydraShared.AzResGalleryImages>> ScenesGalleryImages([FromRoute] Guid id)
        {
            var webUser = await WebAuthenticationHelper.GetCurrentUserAsync(_httpContext, _graphServiceClient);
            var userRole = await webUser.GetAccessRoleBySceneIdAsync(id);
            if (userRole < HydraShared.Entities.RoleBasedAccessRole.AvdMonitoringReader)
            {
                HttpContext.Response.StatusCode = 401; // Unauthorized
                return null;
            }

            var scene = HydraShared.AuthenticationEngine.AuthenticationScenes.FirstOrDefault(n => n.Id == id);
            var clsResourceGraph = new HydraShared.ResourceGraphClass(scene, _logger);
            string kql;

            // When an image's AVD.TestImage tag is '1', " (Test)" is appended to its name. HyperV
            // comes from the image's hyperVGeneration property.
            kql = @"resources
| where type =~ ""microsoft.compute/galleries/images""
| join kind= leftouter  (ResourceContainers | where type =~'microsoft.resources/subscriptions' | project SubscriptionName=name, subscriptionId) on subscriptionId
| extend name=iff(tags['AVD.TestImage']!='1',name,strcat(name,' (Test)'))
| project Name=name, SubscriptionId=subscriptionId, SubscriptionName, Id=id,HyperV=properties.hyperVGeneration | order by Name asc";

            return await clsResourceGraph.QueryResourceGraph<HydraShared.AzResGalleryImages>(kql);
        }

        [HttpGet]
        [Route("scenes/{id}/customlocations")]
        public async Task<IEnumerable<HydraShared.AzResCustomLocations>> ScenesCustomlocations([FromRoute] Guid id)
        {
            var webUser = await WebAuthenticationHelper.GetCurrentUserAsync(_httpContext, _graphServiceClient);
            var userRole = await webUser.GetAccessRoleBySceneIdAsync(id);
            if (userRole < HydraShared.Entities.RoleBasedAccessRole.AvdMonitoringReader)
            {
                HttpContext.Response.StatusCode = 401; // Unauthorized
                return null;
            }

            var scene = HydraShared.AuthenticationEngine.AuthenticationScenes.FirstOrDefault(n => n.Id == id);
            var clsResourceGraph = new HydraShared.ResourceGraphClass(scene, _logger);
            string kql;

            // This projects the custom location's display name, host resource id and namespace
            // from its properties.
            kql = @"resources
| where type =~ ""microsoft.extendedlocation/customlocations""
| project Id=id, Name=name, DisplayName=properties.displayName, HostResourceId=properties.hostResourceId, NameSpace=properties.nameSpace
| order by Name";

            return await clsResourceGraph.QueryResourceGraph<HydraShared.AzResCustomLocations>(kql);
        }

        /// <summary>
        /// Returns the full stored scene list, so it needs Owner at the global scope rather than a
        /// per-scene role.
        /// </summary>
        [HttpGet]
        [Route("scenes")]
        public async Task<IEnumerable<HydraShared.Entities.Scene>> Scenes()
        {
            var webUser = await WebAuthenticationHelper.GetCurrentUserAsync(_httpContext, _graphServiceClient);
            var userRole = await webUser.GetAccessRoleBySceneIdAsync(Guid.Empty);
            if (userRole < HydraShared.Entities.RoleBasedAccessRole.Owner)
            {
                HttpContext.Response.StatusCode = 401; // Unauthorized
                return null;
            }

            return await HydraShared.Entities.Repository.ScenesGetAsync(true);
        }


        [HttpGet]
        [Route("scenes/{id}/subscriptions")]
        public async Task<IEnumerable<HydraShared.RestAzureSubscription>> Subscriptions([FromRoute] Guid id)
        {
            var webUser = await WebAuthenticationHelper.GetCurrentUserAsync(_httpContext, _graphServiceClient);
            var userRole = await webUser.GetAccessRoleBySceneIdAsync(id);
            if (userRole < HydraShared.Entities.RoleBasedAccessRole.AvdMonitoringReader)
            {
                HttpContext.Response.StatusCode = 401; // Unauthorized
                return null;
            }

            // Scenes are reloaded before the lookup, and only an enabled scene with the given id
            // is selected. Otherwise scene is null when it is passed on.
            await HydraShared.AuthenticationEngine.SceneLoadAsync();
            _logger.LogDebug($"Loading scenes. Current number of scenes: {HydraShared.AuthenticationEngine.AuthenticationScenes.Count}");
            var scene = HydraShared.AuthenticationEngine.AuthenticationScenes.FirstOrDefault(n => (n.Enabled) && n.Id==id);
            return await HydraShared.AzureResources.SubscriptionsListAsync(scene, _logger);
        }

        [HttpGet]
        [Route("scenes/{id}/networks")]
        public async Task<IEnumerable<ViewNetwork>> Networks([FromRoute] Guid id)
        {
            var webUser = await WebAuthenticationHelper.GetCurrentUserAsync(_httpContext, _graphServiceClient);
            var userRole = await webUser.GetAccessRoleBySceneIdAsync(id);
            if (userRole < HydraShared.Entities.RoleBasedAccessRole.AvdMonitoringReader)
            {
                HttpContext.Response.StatusCode = 401; // Unauthorized
                return null;
            }

            await HydraShared.AuthenticationEngine.SceneLoadAsync();
            _logger.LogDebug($"Loading scenes. Current number of scenes: {HydraShared.AuthenticationEngine.AuthenticationScenes.Count}");
            var scene = HydraShared.AuthenticationEngine.AuthenticationScenes.FirstOrDefault(n => (n.Enabled) && n.Id == id);
            // This combines virtual-network subnets (excluding GatewaySubnet) with Azure Stack HCI
            // logical networks. The custom location name is element 8 of extendedLocation.name
            // split on "/". For example,
            // "/subscriptions/s/resourceGroups/r/providers/Microsoft.ExtendedLocation/customLocations/cl"
            // gives "cl", which is added to the Id after "/customLocations/" and used as the name
            // prefix.
            string kql = @"resources
| where type =~ ""Microsoft.Network/virtualNetworks""
| mv-expand properties.subnets
| where properties_subnets.name !=""GatewaySubnet""
| join kind=leftouter  (resourcecontainers | where type=='microsoft.resources/subscriptions' | project SubscriptionName=name, subscriptionId) on subscriptionId
| project Id=tostring(properties_subnets.id), SubscriptionId=subscriptionId, SubscriptionName, Location=location, Name=strcat(name,"" / "",properties_subnets.name,"" ("",SubscriptionName,"")"")
| union (
    resources| where type =~ ""microsoft.azurestackhci/logicalNetworks""
    | join kind=leftouter  (resourcecontainers | where type=='microsoft.resources/subscriptions' | project SubscriptionName=name, subscriptionId) on subscriptionId
    | extend customLocation=split(extendedLocation.name,""/"")[8]
    | project Id=strcat(tostring(id),""/customLocations/"",customLocation), SubscriptionId=subscriptionId, SubscriptionName, Location=location, Name=strcat(customLocation,"" / "",name,"" ("",SubscriptionName,"")"")
)
| order by Name";

            // A new ResourceGraphClass is built for this scene, and the rows are mapped onto
            // ViewNetwork by the projected column names.
            return await new HydraShared.ResourceGraphClass(scene, _logger).QueryResourceGraph<ViewNetwork>(kql);
        }


    }
}
