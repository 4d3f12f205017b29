/*
 * Serves the portal's endpoints for role scopes, script collections and scripts. Each endpoint
 * first resolves the signed-in user through WebAuthenticationHelper, then compares
 * RoleBasedAccessRole values before reading or writing through Repository. Guid.Empty as a scene
 * id stands for shared or all-tenant items throughout: the global role is read with
 * GetAccessRoleBySceneIdAsync(Guid.Empty), and the scenes a user administers come from
 * GetSceneIdsWithPermissionOrHigherAsync(HostPoolAdmin). The global config flag
 * ScriptCollectionAllowHostPoolAdmins decides whether users below the global thresholds may reach
 * the script collection and script endpoints at all. Refusals either set status 401 and return
 * null or return a ContentResult, and changes to collections are logged as Action records through
 * ActionSetOrUpdateAsync.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Graph;
using Microsoft.Identity.Web;
using HydraShared.Entities;
using Newtonsoft.Json;
using Portal.Models;
using Action = HydraShared.Entities.Action;

namespace Portal.Controllers {
    public partial class DataController : ControllerBase {

        /// <summary>
        /// Lists the scopes a role assignment can target, for global administrators only.
        /// SceneHpIdf joins the lowercase scene id and the lowercase host pool id with ";", and
        /// Guid.Empty in either half means every scene or every host pool.
        /// </summary>
        [HttpGet]
        [Route("rbacs/scopes")]
        public async Task<IEnumerable<RoleBasedAccessScopesView>> RbacsScopes() {
            var user = await WebAuthenticationHelper.GetCurrentUserAsync(_httpContext, _graphServiceClient);
            // The role is read for Guid.Empty, the same all-tenant scope the first result row
            // stands for.
            var role = await user.GetAccessRoleBySceneIdAsync(Guid.Empty);                                  

            // A 401 status with a null body is how every list endpoint in this class refuses a
            // caller.
            if (role < RoleBasedAccessRole.Administrator) {
                HttpContext.Response.StatusCode = 401;
                return null;
            }

            var hostPools = await Repository.HostPoolEntitiesGetAsync();
            var allScenes = await Repository.ScenesGetAsync(true);

            // The join drops host pools whose Scene matches no scene, and the where drops those
            // with an empty or too short ResourceId. Scope uses the ninth "/"-separated segment:
            // "/a/b/c/d/e/f/g/h/pool" splits into nine parts, the first of them empty, so index 8
            // is "pool" and Scope becomes "<scene name> - pool".
            var results = from hp in hostPools
                    join scene in allScenes on hp.Scene equals scene.Id
                    where (!string.IsNullOrEmpty(hp.ResourceId) && hp.ResourceId.Split("/").Length > 7)
                    select new { SceneId = scene.Id, SceneDisplayName = scene.DisplayName, Scope = scene.DisplayName + " - " + hp.ResourceId.Split("/")[8], SceneHpIdf = scene.Id.ToString().ToLower() + ";" + hp.Id.ToString().ToLower()};
            // Starting at Guid.Empty makes the first result open a header row for its scene.
            Guid lastSceneId = Guid.Empty;
            List<RoleBasedAccessScopesView> result = new List<RoleBasedAccessScopesView>();

            result.Add(new RoleBasedAccessScopesView() { Scope = "All tenants - All resources", SceneHpIdf = Guid.Empty.ToString().ToLower() + ";" + Guid.Empty.ToString().ToLower() });
            // Scope starts with the scene display name, so sorting on it places the host pools of
            // one scene next to each other, and a header row is added whenever SceneId changes.
            // Example: scene A with pools p1 and p2, and scene B with pool q, give All tenants, A
            // - All resources, A - p1, A - p2, B - All resources, B - q.
            foreach (var res in results.OrderBy(n => n.Scope)) {
                if (res.SceneId != lastSceneId) {
                    result.Add(new RoleBasedAccessScopesView() { Scope = res.SceneDisplayName + " - All resources", SceneHpIdf = res.SceneId.ToString().ToLower() + ";" + Guid.Empty.ToString().ToLower() });
                    lastSceneId = res.SceneId;
                }
                result.Add(new RoleBasedAccessScopesView() { Scope = res.Scope, SceneHpIdf = res.SceneHpIdf });
            }
            return result;
        }

        /// <summary>
        /// Picker list of script collections for one scene. The caller needs at least User in some
        /// tenant and, for a non-empty scene, at least User in that scene. It returns the shared
        /// collections (Scene Guid.Empty) plus those of the requested scene, so scene Guid.Empty
        /// yields only shared ones.
        /// </summary>
        [HttpGet]
        [Route("scriptcollections/shortselect/{scene}")]
        public async Task<IEnumerable<ScriptCollection>> ScriptCollectionsShortGet([FromRoute] Guid scene) {
            var user = await WebAuthenticationHelper.GetCurrentUserAsync(_httpContext, _graphServiceClient);
            var role = await user.GetAccessHighestRoleInAnyTenant();

            if (role < RoleBasedAccessRole.User) {
                HttpContext.Response.StatusCode = 401;
                return null;
            }

            if (scene != Guid.Empty && await user.GetAccessRoleBySceneIdAsync(scene) < RoleBasedAccessRole.User) {
                HttpContext.Response.StatusCode = 401;
                return null;
            }

            // The short query returns every stored collection, and the scene filter below is
            // applied in memory.
            var scriptCollections = await Repository.ScriptCollectionsShortGetAsync();

            return scriptCollections.Where(n => n.Scene == Guid.Empty || n.Scene == scene);
        }

        /// <summary>
        /// Returns the full script collection list, with an Edit flag set on each repository object
        /// before it is returned.
        /// </summary>
        [HttpGet]
        [Route("scriptcollections")]
        public async Task<IEnumerable<ScriptCollection>> ScriptCollectionsGet() {
            var user = await WebAuthenticationHelper.GetCurrentUserAsync(_httpContext, _graphServiceClient);
            var userRole = await user.GetAccessRoleBySceneIdAsync(Guid.Empty);

            var configGlobal = await Repository.SystemStateGlobalConfigGetInterval();

            // When ScriptCollectionAllowHostPoolAdmins is off, only users whose global role is
            // User or higher get past this point. When it is on, the next check decides.
            if (!configGlobal.ScriptCollectionAllowHostPoolAdmins && userRole < RoleBasedAccessRole.User) {
                HttpContext.Response.StatusCode = 401;
                return null;
            }

            var allowedScenes = await user.GetSceneIdsWithPermissionOrHigherAsync(RoleBasedAccessRole.HostPoolAdmin);

            // To pass, the user needs either a scene where they are HostPoolAdmin or higher, or a
            // global role of User or higher.
            if (allowedScenes.Count == 0 && userRole < RoleBasedAccessRole.User) {
                HttpContext.Response.StatusCode = 401;
                return null;
            }

            var scriptCollections = await Repository.ScriptCollectionsGetAsync();
            var results = new List<ScriptCollection>();

            // Shared collections are editable only by global Administrators. Collections in one of
            // the user's host-pool-admin scenes are editable by this user. Internal collections
            // are never editable, and collections of other scenes are left out.
            foreach (var scriptCollection in scriptCollections) {
                if (scriptCollection.Scene == Guid.Empty) {
                    scriptCollection.Edit = userRole == RoleBasedAccessRole.Administrator && !scriptCollection.Internal;
                    results.Add(scriptCollection);
                }

                if (allowedScenes.Any(n => n == scriptCollection.Scene)) {
                    scriptCollection.Edit = !scriptCollection.Internal;
                    results.Add(scriptCollection);
                }
            }

            return results;
        }

        /// <summary>
        /// Runs "delete" or "sync", matched case-insensitively, on a script collection. Any other
        /// action word gets 501. Because the method carries only a Route attribute, it answers any
        /// HTTP method. Recorded outcomes become an Action with ResourceType Runner, the caller's
        /// UPN and Scene Guid.Empty.
        /// </summary>
        [Route("scriptcollections/{id}/{scriptCollectionAction}")]
        public async Task<ContentResult> ScriptCollectionsAction([FromRoute] Guid id, [FromRoute] string scriptCollectionAction) {
            var user = await WebAuthenticationHelper.GetCurrentUserAsync(_httpContext, _graphServiceClient);
            var userRole = await user.GetAccessRoleBySceneIdAsync(Guid.Empty);

            // The action is built before the switch, which only fills in Type. FinishedUtc is
            // stamped when the action is created.
            var action = new Action() { TargetId = id, ResourceId = id.ToString(), ResourceType = ResourceType.Runner, CreatedFrom = (await WebAuthenticationHelper.GetCurrentUserAsync(_httpContext, _graphServiceClient)).Upn, Scene = Guid.Empty, FinishedUtc = DateTime.UtcNow };
            // The collection is loaded before the switch because the delete permission check needs
            // its Scene. It is null when no collection has this id.
            var scriptCollectionOrg = await Repository.ScriptCollectionGetAsync(id);

            switch (scriptCollectionAction.ToLower()) {
                case "delete":
                    var configGlobalDelete = await Repository.SystemStateGlobalConfigGetInterval();

                    // With host-pool admins disallowed, only global Administrators may delete.
                    if (!configGlobalDelete.ScriptCollectionAllowHostPoolAdmins && userRole < RoleBasedAccessRole.Administrator) {
                        return new ContentResult() { Content = "Access denied", StatusCode = 401 };
                    }

                    var config = await Repository.SystemStateGlobalConfigGetInterval();

                    // With host-pool admins allowed, a non-administrator may delete only an
                    // existing collection whose Scene is one of their HostPoolAdmin-or-higher
                    // scenes. Global Administrators skip this check.
                    if (config.ScriptCollectionAllowHostPoolAdmins && userRole < RoleBasedAccessRole.Administrator) {      
                        user = await WebAuthenticationHelper.GetCurrentUserAsync(_httpContext, _graphServiceClient);
                        var allowedScenes = await user.GetSceneIdsWithPermissionOrHigherAsync(RoleBasedAccessRole.HostPoolAdmin);

                        if (allowedScenes.Count == 0) {
                            return new ContentResult() { Content = "Access denied", StatusCode = 401 };
                        }

                        if ((scriptCollectionOrg == null) || (allowedScenes.IndexOf(scriptCollectionOrg.Scene) < 0)) {
                            return new ContentResult() { Content = "Access denied", StatusCode = 401 };
                        }
                    }

                    action.Type = ActionType.ScriptCollectionDelete;
                    break;
                case "sync":
                    // Syncing is limited to global Administrators whatever the config flag says.
                    if (userRole < RoleBasedAccessRole.Administrator) {
                        return new ContentResult() { Content = "Access denied", StatusCode = 401 };
                    }

                    action.Type = ActionType.RunnerScriptCollectionSync;
                    break;
                default:
                    return new ContentResult() { Content = "Not Implemented", StatusCode = 501 };
            }

            // A non-empty id targets one stored collection, and only delete is carried out here. A
            // non-internal collection for which ScriptCollectionDeleteAsync returns true gives a
            // Completed action and 202. Otherwise the result is a Failed action and 500. A missing
            // collection also logs a Failed action and returns 500. Sync with a non-empty id
            // returns 501 and records nothing.
            if (id != Guid.Empty) {
                if (scriptCollectionOrg != null) {
                    action.ResourceName = scriptCollectionOrg.Name;

                    if (action.Type == ActionType.ScriptCollectionDelete) {
                        if (!scriptCollectionOrg.Internal && await Repository.ScriptCollectionDeleteAsync(id)) {
                            action.State = ActionState.Completed;
                            action.Result = "Script collection deleted";
                            await Repository.ActionSetOrUpdateAsync(action);

                            return new ContentResult() { Content = action.Result, StatusCode = 202 };
                        }
                        else {
                            action.State = ActionState.Failed;
                            action.Result = "Script collection couldn't be deleted in the database";
                            await Repository.ActionSetOrUpdateAsync(action);
                            return new ContentResult() { Content = action.Result, StatusCode = 500 };
                        }
                    }

                    return new ContentResult() { Content = "Not Implemented", StatusCode = 501 };
                }
                else {
                    action.State = ActionState.Failed;
                    action.Result = "Script collection couldn't be deleted in the database";
                    await Repository.ActionSetOrUpdateAsync(action);
                    return new ContentResult() { Content = action.Result, StatusCode = 500 }; 
                }
            }

            // Only an id of Guid.Empty reaches this point: the action is stored without a State
            // being set here, and the ContentResult from WaitForCompletion is returned.
            await Repository.ActionSetOrUpdateAsync(action);

            return await WaitForCompletion(action);
        }

        /// <summary>
        /// Creates or updates a script collection from the raw JSON body. It returns the stored
        /// object, or null with a status code when it refuses.
        /// </summary>
        [HttpPost]
        [Route("scriptcollections")]
        public async Task<ScriptCollection> ScriptCollectionAddOrModify() {
            var user = await WebAuthenticationHelper.GetCurrentUserAsync(_httpContext, _graphServiceClient);
            var userRole = await user.GetAccessRoleBySceneIdAsync(Guid.Empty);

            var config = await Repository.SystemStateGlobalConfigGetInterval();

            // Same gate as delete: without ScriptCollectionAllowHostPoolAdmins, only global
            // Administrators continue.
            if (!config.ScriptCollectionAllowHostPoolAdmins && userRole < RoleBasedAccessRole.Administrator) {
                HttpContext.Response.StatusCode = 401;
                return null;
            }

            using (var reader = new StreamReader(Request.Body)) {
                var body = await reader.ReadToEndAsync();
                var scriptCollection = JsonConvert.DeserializeObject<ScriptCollection>(body);
                // The stored copy is looked up by the incoming Id and is null for a new
                // collection. The checks below test its Scene as well as the requested one, so
                // moving a collection needs rights on both scenes.
                var orgScriptCollection = await Repository.ScriptCollectionGetAsync(scriptCollection.Id);

                // Non-administrators face scene checks on the stored copy, on the requested Scene
                // and on every directly referenced script.
                if (userRole < RoleBasedAccessRole.Administrator) {
                    user = await WebAuthenticationHelper.GetCurrentUserAsync(_httpContext, _graphServiceClient);
                    var allowedScenes = await user.GetSceneIdsWithPermissionOrHigherAsync(RoleBasedAccessRole.HostPoolAdmin);

                    if (allowedScenes.Count == 0) {
                        HttpContext.Response.StatusCode = 401;
                        return null;
                    }

                    if ((orgScriptCollection != null) && (allowedScenes.FindIndex(n => n == orgScriptCollection.Scene) < 0)) {
                        HttpContext.Response.StatusCode = 401;
                        return null;
                    }

                    // A requested Scene outside the allowed list is replaced by the first allowed
                    // scene when the collection is new (Id Guid.Empty) and refused when it already
                    // exists. Example: with allowed scenes [S1, S2], a new collection posted with
                    // Scene Guid.Empty is saved under S1.
                    if (allowedScenes.FindIndex(n => n == scriptCollection.Scene) < 0) {
                        if (scriptCollection.Id == Guid.Empty) {
                            scriptCollection.Scene = allowedScenes[0];
                        }
                        else {
                            HttpContext.Response.StatusCode = 401;
                            return null;
                        }
                    }

                    // Each Direct step in RunScriptSteps and OnErrorScriptSteps must name a script
                    // found in the short list that is either shared (Scene Guid.Empty) or in an
                    // allowed scene. Steps with other ScriptAction values are not checked.
                    var scripts = await Repository.ScriptsGetShortAsync();

                    foreach (var item in scriptCollection.Configuration.RunScriptSteps) {
                        if (item.ScriptAction == ScriptActionEnum.Direct) {
                            var tempScript = scripts.FirstOrDefault(n => n.Id == item.ScriptId);

                            if ((tempScript == null) || (tempScript.Scene != Guid.Empty && allowedScenes.IndexOf(tempScript.Scene) < 0)) {
                                HttpContext.Response.StatusCode = 401;
                                return null;
                            }
                        }
                    }

                    foreach (var item in scriptCollection.Configuration.OnErrorScriptSteps) {
                        if (item.ScriptAction == ScriptActionEnum.Direct) {
                            var tempScript = scripts.FirstOrDefault(n => n.Id == item.ScriptId);

                            if ((tempScript == null) || (tempScript.Scene != Guid.Empty && allowedScenes.IndexOf(tempScript.Scene) < 0)) {
                                HttpContext.Response.StatusCode = 401;
                                return null;
                            }
                        }
                    }
                }

                // Internal collections can't be overwritten, even by administrators. A non-empty id
                // that is not stored yet is a new collection.
                if (scriptCollection.Id != Guid.Empty && orgScriptCollection != null && orgScriptCollection.Internal) {
                    HttpContext.Response.StatusCode = 401;
                    return null;
                }

                // Whatever the body says, the saved collection is marked non-internal and
                // editable, and ChangedUtc is set to now before storing.
                scriptCollection.Internal = false;
                scriptCollection.ChangedUtc = DateTime.UtcNow;
                scriptCollection.Edit = true;
                var returnValue = await Repository.ScriptCollectionSetOrUpdateAsync(scriptCollection);
                // The Action is logged for both outcomes with ResourceType ScriptCollection. It
                // takes the collection's Id and Name as they stand after the scene adjustment
                // above.
                var action = new Action() { Type = ActionType.ScriptCollectionAddUpdate, TargetId = scriptCollection.Id, ResourceId = scriptCollection.Id.ToString(), ResourceName = scriptCollection.Name, ResourceType = ResourceType.ScriptCollection, CreatedFrom = (await WebAuthenticationHelper.GetCurrentUserAsync(_httpContext, _graphServiceClient)).Upn, Scene = Guid.Empty, FinishedUtc = DateTime.UtcNow };

                // A false return from the store logs a Failed action, then returns null with
                // status 400.
                if (returnValue == false) {
                    HttpContext.Response.StatusCode = 400;
                    action.State = ActionState.Failed;
                    action.Result = "Script collection couldn't be stored to the database";
                    await Repository.ActionSetOrUpdateAsync(action);

                    return null;
                }

                action.State = ActionState.Completed;
                action.Result = "Script collection added/updated to the database";
                await Repository.ActionSetOrUpdateAsync(action);

                return scriptCollection;
            }
        }

        /// <summary>
        /// Returns the full script list with an Edit flag on each item, behind the same two access
        /// gates as ScriptCollectionsGet.
        /// </summary>
        [HttpGet]
        [Route("scripts")]
        public async Task<IEnumerable<Script>> ScriptsGet() {
            var user = await WebAuthenticationHelper.GetCurrentUserAsync(_httpContext, _graphServiceClient);
            var userRole = await user.GetAccessRoleBySceneIdAsync(Guid.Empty);

            var configGlobal = await Repository.SystemStateGlobalConfigGetInterval();

            if (!configGlobal.ScriptCollectionAllowHostPoolAdmins && userRole < RoleBasedAccessRole.User) {
                HttpContext.Response.StatusCode = 401;
                return null;
            }

            var allowedScenes = await user.GetSceneIdsWithPermissionOrHigherAsync(RoleBasedAccessRole.HostPoolAdmin);

            if (allowedScenes.Count == 0 && userRole < RoleBasedAccessRole.User) {
                HttpContext.Response.StatusCode = 401;
                return null;
            }

            var scripts = await Repository.ScriptsGetAsync(false);
            var results = new List<Script>();

            foreach (var script in scripts) {
                // Shared scripts appear only when they are Internal, the user IsFullAdmin, or the
                // global flag ScriptCollectionAllowHostPoolAdminsSeeSharedScripts is on. They are
                // editable only by global Administrators and never when Internal. Scripts of the
                // user's HostPoolAdmin scenes are editable unless Internal.
                if (script.Scene == Guid.Empty && (script.Internal || user.IsFullAdmin || (await Repository.SystemStateGlobalConfigGetInterval()).ScriptCollectionAllowHostPoolAdminsSeeSharedScripts)) {
                    script.Edit = userRole == RoleBasedAccessRole.Administrator && !script.Internal;
                    results.Add(script);
                }

                if (allowedScenes.Any(n => n == script.Scene)) {
                    script.Edit = !script.Internal;
                    results.Add(script);
                }
            }

            return results;
        }

        /// <summary>
        /// Short script list behind the same gates as ScriptsGet, except that every shared script
        /// is included regardless of ScriptCollectionAllowHostPoolAdminsSeeSharedScripts.
        /// </summary>
        [HttpGet]
        [Route("scripts/short")]
        public async Task<IEnumerable<Script>> ScriptsShortGet() {
            var user = await WebAuthenticationHelper.GetCurrentUserAsync(_httpContext, _graphServiceClient);
            var userRole = await user.GetAccessRoleBySceneIdAsync(Guid.Empty);

            var configGlobal = await Repository.SystemStateGlobalConfigGetInterval();

            if (!configGlobal.ScriptCollectionAllowHostPoolAdmins && userRole < RoleBasedAccessRole.User) {
                HttpContext.Response.StatusCode = 401;
                return null;
            }

            user = await WebAuthenticationHelper.GetCurrentUserAsync(_httpContext, _graphServiceClient);
            var allowedScenes = await user.GetSceneIdsWithPermissionOrHigherAsync(RoleBasedAccessRole.HostPoolAdmin);

            if (allowedScenes.Count == 0 && userRole < RoleBasedAccessRole.User) {
                HttpContext.Response.StatusCode = 401;
                return null;
            }

            // The short query returns every stored script, and the shared or allowed-scene filter
            // below runs in memory.
            var scripts = await Repository.ScriptsGetShortAsync();
            var results = new List<Script>();

            foreach (var script in scripts) {
                if (script.Scene == Guid.Empty) {
                    script.Edit = userRole == RoleBasedAccessRole.Administrator && !script.Internal;
                    results.Add(script);
                }

                if (allowedScenes.Any(n => n == script.Scene)) {
                    script.Edit = !script.Internal;
                    results.Add(script);
                }
            }

            return results;
        }

        /// <summary>
        /// Script picker for one scene, with the same role checks and filter as
        /// ScriptCollectionsShortGet: the shared scripts plus those of the requested scene, or only
        /// the shared ones when scene is Guid.Empty.
        /// </summary>
        [HttpGet]
        [Route("scripts/shortselect/{scene}")]
        public async Task<IEnumerable<Script>> ScriptsShortSelectGet([FromRoute] Guid scene) {
            var user = await WebAuthenticationHelper.GetCurrentUserAsync(_httpContext, _graphServiceClient);
            var role = await user.GetAccessHighestRoleInAnyTenant();

            if (role < RoleBasedAccessRole.User) {
                HttpContext.Response.StatusCode = 401;
                return null;
            }

            if (scene != Guid.Empty && await user.GetAccessRoleBySceneIdAsync(scene) < RoleBasedAccessRole.User) {
                HttpContext.Response.StatusCode = 401;
                return null;
            }

            var scripts = await Repository.ScriptsGetShortAsync();

            return scripts.Where(n => n.Scene == Guid.Empty || n.Scene == scene);
        }
    }
}
