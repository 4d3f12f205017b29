/*
 * Handles portal endpoints that change a host pool's stored configuration and that read session
 * host, process and user session details. HostPoolSetSettings checks the caller's role, maps the
 * route action to an action type, reads the JSON body, replaces one section of the stored host
 * pool configuration, and saves both the configuration and an action record. It then either
 * returns the action id at once or hands the action to WaitForCompletion. The read endpoints load
 * an entity from the Repository, check the caller's role for its host pool or session host, and
 * return a view model or the agent's reply.
 */
using AutoMapper;
using HydraShared;
using HydraShared.Entities;
using static HydraShared.Tools;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.Logging;
using Microsoft.Graph;
using Microsoft.Identity.Web;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json;
using Portal.Models;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Websockets;
using Action = HydraShared.Entities.Action;

namespace Portal.Controllers
{
    public partial class DataController : ControllerBase
    {
        /// <summary>
        /// Route segment hostPoolAction picks which configuration section the request body
        /// replaces. The request body is the raw JSON of that section, not a wrapper object.
        /// </summary>
        [HttpPost]
        [Route("hostpools/{id}/{hostPoolAction}")]
        public async Task<ContentResult> HostPoolSetSettings([FromRoute] Guid id, [FromRoute] string hostPoolAction)
        {
            // Role comparisons below use the enum's ordering, so a higher role passes any lower
            // requirement.
            var userWeb = await WebAuthenticationHelper.GetCurrentUserAsync(_httpContext, _graphServiceClient);
            var userRole = await userWeb.GetAccessRoleByHostPoolIdAsync(id);

            // Baseline check for every action; most cases below then demand Administrator, and the
            // host add or replace cases demand Modifier.
            if (userRole < RoleBasedAccessRole.Viewer) return new ContentResult { Content = "Access denied", StatusCode = 401 };

            // Async mode is chosen only when a 'mode' header is present and its value equals
            // "async"; any other value falls through to the waiting path at the end.
            bool asyncMode = (_httpContext.HttpContext.Request.Headers.ContainsKey("mode") && _httpContext.HttpContext.Request.Headers["mode"] == "async");

            // get the host pool.
            var hostpool = await Repository.HostPoolEntityGetAsync(id);
            // The action record is built before the type is known so every branch shares target,
            // resource, creator and scene. Its Scene is later used to find the encryption scene
            // and to check script availability.
            var action = new Action { TargetId = id, ResourceId = hostpool.ResourceId, ResourceName = Az.GetPartOfId(hostpool.ResourceId, 8), ResourceType = ResourceType.HostPool, CreatedFrom = (await WebAuthenticationHelper.GetCurrentUserAsync(_httpContext, _graphServiceClient)).Upn, Scene = hostpool.Scene };
            // Lower-casing makes the route segment case-insensitive, for example "AddHosts" and
            // "addhosts" both reach the same case. An unknown segment returns 501 before the body
            // is read or anything is stored.
            switch (hostPoolAction.ToLower())
            {
                case "sharedautoscalesettings":
                    if (userRole < RoleBasedAccessRole.Administrator) return new ContentResult { Content = "Access denied", StatusCode = 401 };

                    action.Type = ActionType.HostPoolSetAutoScalePropertiesShared;
                    break;
                case "vdiautoscalesettings":
                    if (userRole < RoleBasedAccessRole.Administrator) return new ContentResult { Content = "Access denied", StatusCode = 401 };

                    action.Type = ActionType.HostPoolSetAutoScalePropertiesWvdType;
                    break;
                case "deploymenttagssettings":
                    if (userRole < RoleBasedAccessRole.Administrator) return new ContentResult { Content = "Access denied", StatusCode = 401 };

                    action.Type = ActionType.HostPoolSetDeploymentTags;
                    break;
                case "basesettings":
                    if (userRole < RoleBasedAccessRole.Administrator) return new ContentResult { Content = "Access denied", StatusCode = 401 };

                    action.Type = ActionType.HostPoolSetBasePropertiesWvdType;
                    break;
                case "autologoffsettings":
                    if (userRole < RoleBasedAccessRole.Administrator) return new ContentResult { Content = "Access denied", StatusCode = 401 };

                    action.Type = ActionType.HostPoolSetAutoLogoffSettings;
                    break;
                case "autohealthsettings":
                    if (userRole < RoleBasedAccessRole.Administrator) return new ContentResult { Content = "Access denied", StatusCode = 401 };

                    action.Type = ActionType.HostPoolSetAutoHealthSettings;
                    break;
                case "sessionhostossettings":
                    if (userRole < RoleBasedAccessRole.Administrator) return new ContentResult { Content = "Access denied", StatusCode = 401 };

                    action.Type = ActionType.HostPoolSetSessionHostOsConfigurationClass;
                    break;
                case "deploymentsettings":
                    if (userRole < RoleBasedAccessRole.Administrator) return new ContentResult { Content = "Access denied", StatusCode = 401 };

                    action.Type = ActionType.HostPoolSetDeploymentSettings;
                    break;
                case "addhosts":
                    if (userRole < RoleBasedAccessRole.Modifier) return new ContentResult { Content = "Access denied", StatusCode = 401 };

                    action.Type = ActionType.HostPoolAddHosts;
                    break;
                case "replacehosts":
                    if (userRole < RoleBasedAccessRole.Modifier) return new ContentResult { Content = "Access denied", StatusCode = 401 };

                    action.Type = ActionType.HostPoolSubstituteHosts;
                    break;
                case "scriptcollectionsettings":
                    if (userRole < RoleBasedAccessRole.Administrator) return new ContentResult { Content = "Access denied", StatusCode = 401 };

                    action.Type = ActionType.HostPoolSetScriptCollection;
                    break;
                default:
                    return new ContentResult { Content = "Not Implemented", StatusCode = 501 };
            }

            // The body is read only after authorization and action mapping succeed. The raw text
            // is kept as the action's Configuration, and some cases below overwrite it with a
            // re-serialized copy.
            using var reader = new StreamReader(Request.Body);
            action.Configuration = await reader.ReadToEndAsync();

            // load existing config
            var configObj = await Repository.HostPoolEntityConfigurationGetAsync(action.TargetId);

            // Each case follows the same pattern: deserialize the body, return 500 if no stored
            // configuration exists, replace one section, save, and set State from the save result.
            // Early returns leave the action record unsaved.
            switch (action.Type)
            {
                case ActionType.HostPoolSetDeploymentSettings:
                    // The rollout settings carry the local and domain-join passwords, which are
                    // encrypted below before anything is stored.
                    HydraShared.RolloutClass hostDeploymentSettings = JsonConvert.DeserializeObject<RolloutClass>(action.Configuration);
                    if (configObj is not null)
                    {
                        if (configObj.RolloutConfiguration is null) configObj.RolloutConfiguration = new RolloutClass();

                        // validate credentials by merely decoding.

                        if (action.Scene == Guid.Empty) return new ContentResult { Content = "Couldn't get scene id by hostpool id", StatusCode = 500 };
                        // Scenes are reloaded before lookup, so a scene added since the last load
                        // can still be found. Only an enabled scene whose Id matches the host
                        // pool's scene is used.
                        await AuthenticationEngine.SceneLoadAsync();
                        _logger.LogDebug($"Loading scenes. Current number of scenes: {AuthenticationEngine.AuthenticationScenes.Count}", null, nameof(HostPoolSetSettings));
                        var scene = AuthenticationEngine.AuthenticationScenes.FirstOrDefault(n => n.Enabled && n.Id == action.Scene);
                        if (scene is null) return new ContentResult { Content = "Scene not found", StatusCode = 404 };

                        // A password that decrypts to null or empty is treated as plain text and
                        // replaced by its encryption. A value that already decrypts is kept as
                        // sent, so resending stored settings does not encrypt twice.
                        if (string.IsNullOrEmpty(scene.DecryptString(hostDeploymentSettings.LocalPwEncrypted))) hostDeploymentSettings.LocalPwEncrypted = scene.EncryptString(hostDeploymentSettings.LocalPwEncrypted);
                        if (string.IsNullOrEmpty(scene.DecryptString(hostDeploymentSettings.JoinDomainPwEncrypted))) hostDeploymentSettings.JoinDomainPwEncrypted = scene.EncryptString(hostDeploymentSettings.JoinDomainPwEncrypted);

                        // Re-serializing means the stored action record holds the encrypted
                        // passwords rather than the plain text from the body.
                        action.Configuration = JsonConvert.SerializeObject(hostDeploymentSettings);

                        configObj.RolloutConfiguration = hostDeploymentSettings;

                        // The post-deployment script or collection must be available in this
                        // scene. A rejected id returns 500 before the configuration is saved, even
                        // though the in-memory object was already changed.
                        var allowed = await Repository.ScriptOrCollectionAllowedInScene(action.Scene, configObj.RolloutConfiguration.OptRunScriptCollectionAfterDeployment);
                        if (!allowed)
                        {
                            return new ContentResult { Content = "Script or Collection not available in tenant", StatusCode = 500 };

                        }

                        // State reflects only whether the configuration write succeeded.
                        if (await Repository.HostPoolEntityConfigurationSetAsync(action.TargetId, configObj)) action.State = ActionState.Successful; else action.State = ActionState.Failed;
                    }
                    else
                    {
                        return new ContentResult { Content = "Configuration was not found or is null", StatusCode = 500 };
                    }

                    break;
                case ActionType.HostPoolSetAutoScalePropertiesShared:
                    // Only the shared autoscale section is replaced. Other sections in configObj
                    // are written back as loaded.
                    var autoscaleSettings = JsonConvert.DeserializeObject<HostPoolConfiguration.SharedClass.AutoScaleClass>(action.Configuration);
                    if (configObj is not null)
                    {
                        if (configObj.Shared is null) configObj.Shared = new HostPoolConfiguration.SharedClass();
                        if (configObj.Shared.AutoScale is null) configObj.Shared.AutoScale = new HostPoolConfiguration.SharedClass.AutoScaleClass();
                        configObj.Shared.AutoScale = autoscaleSettings;


                        if (await Repository.HostPoolEntityConfigurationSetAsync(action.TargetId, configObj)) action.State = ActionState.Successful; else action.State = ActionState.Failed;
                    }
                    else
                    {
                        return new ContentResult { Content = "Configuration was not found or is null", StatusCode = 500 };
                    }

                    break;
                case ActionType.HostPoolSetAutoScalePropertiesWvdType:
                    // Same pattern as the shared case, but for the VDI autoscale section.
                    var vdiAutoScaleSettings = JsonConvert.DeserializeObject<HostPoolConfiguration.VdiClass.AutoScaleVdi>(action.Configuration);
                    if (configObj is not null)
                    {
                        if (configObj.Vdi is null) configObj.Vdi = new HostPoolConfiguration.VdiClass();
                        if (configObj.Vdi.AutoScale is null) configObj.Vdi.AutoScale = new HostPoolConfiguration.VdiClass.AutoScaleVdi();
                        configObj.Vdi.AutoScale = vdiAutoScaleSettings;

                        if (await Repository.HostPoolEntityConfigurationSetAsync(action.TargetId, configObj)) action.State = ActionState.Successful; else action.State = ActionState.Failed;
                    }
                    else
                    {
                        return new ContentResult { Content = "Configuration was not found or is null", StatusCode = 500 };
                    }

                    break;
                case ActionType.HostPoolSetBasePropertiesWvdType:
                    // The base section holds the service domain password, which gets the same
                    // encrypt-if-plain treatment as the rollout passwords.
                    HydraShared.HostPoolConfiguration.BaseClass baseSettings = JsonConvert.DeserializeObject<HydraShared.HostPoolConfiguration.BaseClass>(action.Configuration);
                    if (configObj is not null)
                    {
                        if (configObj.Base is null) configObj.Base = new HostPoolConfiguration.BaseClass();
                        configObj.Base = baseSettings;

                        // A host pool without a scene cannot have its password encrypted, so the
                        // request stops with 500 before saving.
                        if (action.Scene == Guid.Empty) return new ContentResult { Content = "Couldn't get scene id by hostpool id", StatusCode = 500 };
                        await AuthenticationEngine.SceneLoadAsync();
                        _logger.LogDebug($"Loading scenes. Current number of scenes: {AuthenticationEngine.AuthenticationScenes.Count}", null, nameof(HostPoolSetSettings));
                        var scene = AuthenticationEngine.AuthenticationScenes.FirstOrDefault(n => n.Enabled && n.Id == action.Scene);
                        if (scene is null) return new ContentResult { Content = "Scene not found", StatusCode = 404 };

                        // Example: a plain password that fails to decrypt becomes its encrypted
                        // form, while an already encrypted value is left untouched.
                        if (string.IsNullOrEmpty(scene.DecryptString(baseSettings.ServiceDomainPwEncrypted))) baseSettings.ServiceDomainPwEncrypted = scene.EncryptString(baseSettings.ServiceDomainPwEncrypted);

                        action.Configuration = JsonConvert.SerializeObject(baseSettings);

                        // The on-delete script or collection id is checked against the scene
                        // before the base settings are persisted.
                        var allowed = await Repository.ScriptOrCollectionAllowedInScene(action.Scene, configObj.Base.OnDeleteScriptOrScriptCollectionId);
                        if (!allowed)
                        {
                            return new ContentResult { Content = "Script or Collection not available in tenant", StatusCode = 500 };

                        }


                        if (await Repository.HostPoolEntityConfigurationSetAsync(action.TargetId, configObj)) action.State = ActionState.Successful; else action.State = ActionState.Failed;
                    }
                    else
                    {
                        return new ContentResult { Content = "Configuration was not found or is null", StatusCode = 500 };
                    }

                    break;
                case ActionType.HostPoolSetSessionHostOsConfigurationClass:
                    // The OS configuration section is stored as sent. A scene is looked up here,
                    // but no value in this section is encrypted.
                    HydraShared.HostPoolConfiguration.SessionHostOsConfigurationClass? sessionHostOsSettings = JsonConvert.DeserializeObject<HydraShared.HostPoolConfiguration.SessionHostOsConfigurationClass>(action.Configuration);
                    if (configObj is not null)
                    {
                        if (configObj.SessionHostOsConfiguration is null) configObj.SessionHostOsConfiguration = new HostPoolConfiguration.SessionHostOsConfigurationClass();
                        configObj.SessionHostOsConfiguration = sessionHostOsSettings;

                        if (action.Scene == Guid.Empty) return new ContentResult { Content = "Couldn't get scene id by hostpool id", StatusCode = 500 };
                        await AuthenticationEngine.SceneLoadAsync();
                        _logger.LogDebug($"Loading scenes. Current number of scenes: {AuthenticationEngine.AuthenticationScenes.Count}", null, nameof(HostPoolSetSettings));
                        var scene = AuthenticationEngine.AuthenticationScenes.FirstOrDefault(n => n.Enabled && n.Id == action.Scene);

                        action.Configuration = JsonConvert.SerializeObject(sessionHostOsSettings);


                        if (await Repository.HostPoolEntityConfigurationSetAsync(action.TargetId, configObj)) action.State = ActionState.Successful; else action.State = ActionState.Failed;
                    }
                    else
                    {
                        return new ContentResult { Content = "Configuration was not found or is null", StatusCode = 500 };
                    }

                    break;
                case ActionType.HostPoolSetDeploymentTags:
                    // Deployment tags are a flat string map that replaces the stored tags as a
                    // whole, so tags left out of the body are removed.
                    var tags = JsonConvert.DeserializeObject<Dictionary<string, string>>(action.Configuration);
                    if (configObj is not null)
                    {

                        configObj.DeploymentTags = tags;

                        if (await Repository.HostPoolEntityConfigurationSetAsync(action.TargetId, configObj)) action.State = ActionState.Successful; else action.State = ActionState.Failed;
                    }
                    else
                    {
                        return new ContentResult { Content = "Configuration was not found or is null", StatusCode = 500 };
                    }

                    break;
                case ActionType.HostPoolSetAutoLogoffSettings:
                    // The auto logoff section is replaced as a whole by the deserialized body.
                    var autologoff = JsonConvert.DeserializeObject<HostPoolConfiguration.AutoLogoffClass>(action.Configuration);
                    if (configObj is not null)
                    {
                        if (configObj.AutoLogoff is null) configObj.AutoLogoff = new HostPoolConfiguration.AutoLogoffClass();
                        configObj.AutoLogoff = autologoff;

                        if (await Repository.HostPoolEntityConfigurationSetAsync(action.TargetId, configObj)) action.State = ActionState.Successful; else action.State = ActionState.Failed;
                    }
                    else
                    {
                        return new ContentResult { Content = "Configuration was not found or is null", StatusCode = 500 };
                    }

                    break;
                case ActionType.HostPoolSetScriptCollection:
                    // Every schedule in the new script collection must reference a script or
                    // collection allowed in the scene, or nothing is saved.
                    var scriptCollection = JsonConvert.DeserializeObject<HostPoolConfiguration.ScriptCollectionClass>(action.Configuration);
                    if (configObj is not null)
                    {
                        if (configObj.ScriptCollection is null) configObj.ScriptCollection = new HostPoolConfiguration.ScriptCollectionClass();
                        configObj.ScriptCollection = scriptCollection;

                        // A null collection or null schedule list becomes an empty list, so
                        // nothing is checked and the save proceeds. The first disallowed entry
                        // ends the request with 500.
                        foreach(var script in configObj.ScriptCollection?.Schedules ?? new List<HostPoolConfiguration.ScriptCollectionClass.ScriptCollectionScheduleClass>())
                        {
                            var allowed = await Repository.ScriptOrCollectionAllowedInScene(action.Scene, script.ScriptOrScriptCollectionId);
                            if (!allowed)
                            {
                                return new ContentResult { Content = "Script or Collection not available in tenant", StatusCode = 500 };
                            }
                        }
                        

                        if (await Repository.HostPoolEntityConfigurationSetAsync(action.TargetId, configObj)) action.State = ActionState.Successful; else action.State = ActionState.Failed;
                    }
                    else
                    {
                        return new ContentResult { Content = "Configuration was not found or is null", StatusCode = 500 };
                    }

                    break;
                case ActionType.HostPoolSetAutoHealthSettings:
                    // The auto health section is replaced as a whole by the deserialized body.
                    var autohealth = JsonConvert.DeserializeObject<HostPoolConfiguration.AutoHealthClass>(action.Configuration);
                    if (configObj is not null)
                    {
                        if (configObj.AutoHealth is null) configObj.AutoHealth = new HostPoolConfiguration.AutoHealthClass();
                        configObj.AutoHealth = autohealth;

                        if (await Repository.HostPoolEntityConfigurationSetAsync(action.TargetId, configObj)) action.State = ActionState.Successful; else action.State = ActionState.Failed;
                    }
                    else
                    {
                        return new ContentResult { Content = "Configuration was not found or is null", StatusCode = 500 };
                    }

                    break;
            }

            // When a state was set above, the action is stamped finished and given a result text
            // built from the enum name, for example "HostPoolSetAutoHealthSettings: Done" or
            // "HostPoolSetAutoHealthSettings: Failed".
            if (action.State != ActionState.Unknown)
            {
                action.FinishedUtc = DateTime.UtcNow;
                action.Result = action.State == ActionState.Successful ? action.Type.ToString("G") + ": Done" : action.Type.ToString("G") + ": Failed";
            }

            // The action is stored whether the save succeeded or failed, so a failed write still
            // leaves a record.
            await Repository.ActionSetOrUpdateAsync(action);

            // In async mode the caller gets 202 with the action id and can follow the action
            // itself. Otherwise the response is whatever WaitForCompletion returns for this
            // action.
            if (asyncMode) return new ContentResult { Content = action.Id.ToString(), StatusCode = 202 };
            else return await WaitForCompletion(action);
        }

        /// <summary>
        /// Returns one session host as a view model after checking the caller's role for that host.
        /// </summary>
        [HttpGet]
        [Route("sessionhosts/{id}")]
        public async Task<IActionResult> SessionHost([FromRoute] string id)
        {
            var userWeb = await WebAuthenticationHelper.GetCurrentUserAsync(_httpContext, _graphServiceClient);
            // Guid.Parse throws on an id that is not a GUID, so a malformed route value fails here
            // before any role check.
            var userRole = await userWeb.GetAccessRoleBySessionHostIdAsync(Guid.Parse(id));

            if (userRole < RoleBasedAccessRole.Viewer)
            {
                // The 401 is set on the response and also carried by the returned result.
                HttpContext.Response.StatusCode = 401;
                // The response is a 401 status with no body.
                return new ContentResult { StatusCode = 401 };
            }

            // The role check runs before the lookup, so an unauthorized caller gets 401 even for a
            // host that does not exist.
            var item = await Repository.SessionHostEntityGetAsync(Guid.Parse(id));
            if (item is not null)
            {
                // Plain columns are copied directly. The Advanced and Resource columns hold JSON
                // and are deserialized only when non-empty, so empty columns leave those view
                // model properties unset.
                var sessionHost = new SessionHostViewModel { Id = item.Id, ResourceId = item.ResourceId, Scene = item.Scene, ChangedUtc = item.ChangedUtc, DeploymentState = item.DeploymentState, DeploymentType = item.DeploymentType, HostPoolId = item.HostPoolId };
                if (!string.IsNullOrEmpty(item.Advanced)) sessionHost.Advanced = JsonConvert.DeserializeObject<SessionHostAdvanced>(item.Advanced);
                if (!string.IsNullOrEmpty(item.Resource)) sessionHost.Resource = JsonConvert.DeserializeObject<HydraShared.V2.SessionHost>(item.Resource);
                return Ok(sessionHost);
            }

            return NotFound();
        }

        /// <summary>
        /// Asks the session host's agent for its process list over the notification channel and
        /// returns the agent's answer.
        /// </summary>
        [HttpGet("sessionhosts/{id}/processes")]
        public async Task<ContentResult> SessionhostSessionProcesses([FromRoute] Guid id)
        {
            // The host is loaded first because its host pool id is needed for the role check. A
            // missing host gets 404 "Session not found." before any authorization.
            var sessionHostEntity = await Repository.SessionHostEntityGetAsync(id);
            if (sessionHostEntity is not null)
            {
                var userWeb = await WebAuthenticationHelper.GetCurrentUserAsync(_httpContext, _graphServiceClient);
                var userRole = await userWeb.GetAccessRoleByHostPoolIdAsync(sessionHostEntity.HostPoolId);
                // Reading processes requires at least the Validator role on the host's pool.
                if (userRole < RoleBasedAccessRole.Validator)
                {
                    return new ContentResult { Content = "Permission denied", StatusCode = 404 }; //Would return a 401 but the javascript then displays the auth window. Ugly hack!
                }

                // The agent is addressed by the VM resource id. A host without one cannot be
                // reached and gets 404.
                var targetId = sessionHostEntity?.VmResourceId;

                if (string.IsNullOrEmpty(targetId)) return new ContentResult { Content = "Host cannot be contacted. Check, if the Hydra Agent is installed on the session host.", StatusCode = 404 };
                // The version reported for this agent decides which command type the request uses.
                var version = _notificationsMessageHandler.GetVersionById(targetId);

                CommunicationType type = CommunicationType.Command;
                // Agents at version 3000000 or above get the dedicated process command. Older
                // agents get the generic Command type with the same content.
                if (version >= 3000000) type = CommunicationType.AgentCommandGetProcesses;
                var msg = new Communication { Type = type, Content = "-1" };
                // The request waits for an answer, passing 10 as the last argument.
                var result = await _notificationsMessageHandler.RequestAnswerAsync(targetId, msg, 10);

                // On success the whole result object is serialized to JSON for the client. On
                // failure only its message is returned, with 400.
                if (result.Success) return new ContentResult { Content = JsonConvert.SerializeObject(result), StatusCode = 200 };
                else return new ContentResult { Content = result.Message, StatusCode = 400 };
            }

            return new ContentResult { Content = "Session not found.", StatusCode = 404 };
        }

        /// <summary>
        /// Accepts GET and POST alike and returns one user session built from the stored entity and
        /// its resource JSON.
        /// </summary>
        [HttpGet]
        [HttpPost]
        [Route("usersessions/{id}")]
        public async Task<IActionResult> UserSession([FromRoute] string id)
        {
            // Guid.Parse throws on a non-GUID id. The session is loaded before authorization
            // because the role is checked against its host pool.
            var item = await Repository.UserSessionEntityGetAsync(Guid.Parse(id));
            if (item is not null)
            {
                var userWeb = await WebAuthenticationHelper.GetCurrentUserAsync(_httpContext, _graphServiceClient);
                var userRole = await userWeb.GetAccessRoleByHostPoolIdAsync(item.HostPoolId);
                if (userRole < RoleBasedAccessRole.Viewer)
                {
                    HttpContext.Response.StatusCode = 401;
                    return new ContentResult { StatusCode = 401 };
                }

                // Resource must hold user session JSON, since its Properties are read below
                // without a null check.
                var session = JsonConvert.DeserializeObject<HydraShared.V2.UserSession>(item.Resource);
                // Names are taken from fixed positions in the split resource id. For an id shaped
                // like
                // /subscriptions/s/resourceGroups/rg/providers/p/hostPools/hp/sessionHosts/sh/userSessions/5,
                // the leading slash puts an empty string at index 0, so index 8 is "hp", 10 is
                // "sh" and 12 is "5". An id with fewer parts, or a non-numeric last part, throws.
                var ids = item.ResourceId.Split("/");

                var userSession = new UserSessionViewModel
                {
                    Id = item.Id,
                    Upn = item.Upn,
                    HostPoolName = ids[8],
                    SessionHostName = ids[10],
                    SessionId = int.Parse(ids[12]),
                    SessionState = session.Properties.SessionState,
                    ActiveDirectoryUserName = session.Properties.ActiveDirectoryUserName,
                    ApplicationType = session.Properties.ApplicationType,
                    CreateTime = session.Properties.CreateTime
                };


                // Advanced is optional JSON and is deserialized only when present.
                if (!string.IsNullOrEmpty(item.Advanced)) userSession.Advanced = JsonConvert.DeserializeObject<UserSessionAdvanced>(item.Advanced);

                return Ok(userSession);
            }

            return NotFound();
        }
    }
}
