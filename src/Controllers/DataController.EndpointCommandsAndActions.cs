/*
 * Exposes HTTP endpoints that send commands to a connected endpoint host and wait for its reply,
 * and that let users read, cancel and list stored actions. EndpointHandling admits only full
 * admins. It looks up the host by "/endpoints/" plus the id, wraps the raw request body in a
 * Communication, and picks the message type from the action name. It then awaits
 * RequestAnswerAsync and turns the Result into a status code and body. The runscript path first
 * builds a PowerShell script from a starter file on disk. The action endpoints read through
 * Repository and compare the stored creator with the current user's Upn, with an admin role on the
 * Guid.Empty scene widening what CancelAction and GetActionsForView allow.
 */
using AutoMapper;
using HydraShared;
using HydraShared.Entities;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Graph;
using Microsoft.Identity.Web;
using Newtonsoft.Json;
using Portal.Models;
using Websockets;

namespace Portal.Controllers;

public partial class DataController : Microsoft.AspNetCore.Mvc.ControllerBase
{
    /// <summary>
    /// The endpointAction segment is lower-cased before the switch, so "Restart" and "restart" pick
    /// the same case, and an unknown name returns 501. A host that is not registered under the
    /// identifier returns 404 before the body is read.
    /// </summary>
    [HttpPost("endpoints/{id}/{endpointAction}")]
    public async Task<ContentResult?> EndpointHandling([FromRoute] string id,[FromRoute] string endpointAction)
    {
        var user = await WebAuthenticationHelper.GetCurrentUserAsync(_httpContext, _graphServiceClient);
        //Check if user is admin
        if (!user.IsFullAdmin)
        {
            // The 401 is set on the response and the action returns an empty result, so the client
            // receives an empty body with that status.
            HttpContext.Response.StatusCode = 401;
            return new ContentResult { StatusCode = 401 };
        }
        var identifier = "/endpoints/" +id;
        if (_notificationsMessageHandler.HostExist(identifier))
        {
            using (StreamReader reader = new StreamReader(Request.Body))
            {

                // The whole body is read as text and becomes the message Content for every command
                // except runscript, where it must be a script GUID and Content is later replaced
                // by the assembled script.
                string body = await reader.ReadToEndAsync();
                var message = new Communication
                {
                    Type = CommunicationType.RequestReply,
                    Content = body
                };

                // This placeholder is overwritten in every case that sends a message and is never
                // returned as it stands.
                var data = new Result(false,"",null);
                switch (endpointAction.ToLower())
                {
                    case "restart":
                        message.Type = CommunicationType.Restart;
                        // Every command case has the same shape: set Type, await
                        // RequestAnswerAsync with a timeout argument, then return 200 with
                        // ResultString (null becomes empty) on Success, or 500 with "Failed "
                        // prefixed to ResultString otherwise. The timeout argument is 10 here and
                        // for most commands, 600 for the agent update and 3600 for runscript.
                        data = await _notificationsMessageHandler.RequestAnswerAsync(identifier, message, 10);
                        if (data.Success)
                            return new ContentResult() { Content = data.ResultString??"", StatusCode = 200 };
                        else
                            return new ContentResult() { Content = "Failed "+data.ResultString, StatusCode = 500 };
                    case "shutdown":
                        message.Type = CommunicationType.Shutdown;
                        data = await _notificationsMessageHandler.RequestAnswerAsync(identifier, message, 10);
                        if (data.Success)
                            return new ContentResult() { Content = data.ResultString??"", StatusCode = 200 };
                        else
                            return new ContentResult() { Content = "Failed "+data.ResultString, StatusCode = 500 };
                    case "removeappregistration":
                        message.Type = CommunicationType.RemoveAppRegistration;
                        data = await _notificationsMessageHandler.RequestAnswerAsync(identifier, message, 10);
                        if (data.Success)
                            return new ContentResult() { Content = data.ResultString??"", StatusCode = 200 };
                        else
                            return new ContentResult() { Content = "Failed "+data.ResultString, StatusCode = 500 };
                    // The script is built line by line from the starter file, in file order, with
                    // two exact marker lines replaced and every other line copied as it is.
                    case "runscript":
                        List<string> globalScriptVariables = new List<string>();
                        // Ten global variable lines are prepared; only the host pool name and the
                        // script name carry values, and the other eight are set to empty strings.
                        globalScriptVariables.Add("$global:Hydra_HostPool_Name=\"Hydra~Endpoints\"");
                        globalScriptVariables.Add("$global:Hydra_HostPool_ResourceGroup=\"\"");
                        globalScriptVariables.Add("$global:Hydra_HostPool_ResourceId=\"\"");
                        globalScriptVariables.Add("$global:Hydra_SessionHost_Name=\"\"");
                        globalScriptVariables.Add("$global:Hydra_SessionHost_ResourceId=\"\"");
                        globalScriptVariables.Add("$global:Hydra_SessionHost_AssignedUser=\"\"");
                        globalScriptVariables.Add("$global:Hydra_VM_Name=\"\"");
                        globalScriptVariables.Add("$global:Hydra_VM_ResourceGroup=\"\"");
                        globalScriptVariables.Add("$global:Hydra_VM_ResourceId=\"\"");
                        globalScriptVariables.Add("$global:Hydra_Script_Name=\"MasterScript\"");
                        List<string> scriptToRun = new List<string>();
                        // The marker lines below are matched by exact, whole-line equality, so
                        // leading or trailing whitespace in the starter script stops the
                        // substitution and the marker is copied through unchanged.
                        var starterScriptFromFile = await System.IO.File.ReadAllLinesAsync(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Scripts", "SYDELIX-ScriptEngineStarter.ps1"));
                        foreach (var scriptPart in starterScriptFromFile)
                        {
                            // The initialisation marker is swapped for the ten variable lines in
                            // list order, and the continue keeps the marker line itself out of the
                            // output.
                            if (string.Equals(scriptPart, "#HYDRA:::INITIALIZEMASTERSCRIPT#"))
                            {
                                foreach (var variable in globalScriptVariables)
                                {
                                    scriptToRun.Add(variable);
                                }

                                continue;
                            }
                            if (string.Equals(scriptPart, "#HYDRA:::SCRIPTS#"))
                            {
                                // The body is parsed with Guid.Parse, so it must be GUID text. If
                                // the scripts marker appears more than once, the script is fetched
                                // and emitted once per occurrence.
                                var script = await Repository.ScriptGetAsync(Guid.Parse(body));
                                var ignoreErrors = "$false";
                                // Parameters, code and name go through Tools.EncodeTo64 into the
                                // -Parameters64, -Script64 and -Name64 arguments, with null
                                // Parameters turned into an empty string first. The Id is inserted
                                // as it is, and IgnoreErrors is always $false.
                                scriptToRun.Add($"RunScript -Id \"{script.Id}\" -Parameters64 \"{Tools.EncodeTo64(script.Parameters ?? "")}\" -IgnoreErrors {ignoreErrors} -Script64 \"{Tools.EncodeTo64(script.Code)}\" -Name64 \"{Tools.EncodeTo64(script.Name)}\"");
                                continue;
                            }
                            
                            scriptToRun.Add(scriptPart);
                        }
                        
                        // Each line gets a trailing "\n", so lines "a", "b" and "c" become
                        // "a\nb\nc\n", ending with a newline.
                        var assembledScript = "";
                        foreach (var scriptLine in scriptToRun)
                        {
                            assembledScript += scriptLine + "\n";
                        }
                        // The assembled text passes through ScriptSockets.SetScript before
                        // sending, and the type changes from RequestReply to UpdateScript.
                        message.Content = ScriptSockets.SetScript(assembledScript);
                        message.Type = CommunicationType.UpdateScript;

                        // This command gets the largest timeout argument in the method, 3600.
                        data = await _notificationsMessageHandler.RequestAnswerAsync(identifier, message, 3600);
                        if (data.Success)
                            return new ContentResult() { Content = data.ResultString??"", StatusCode = 200 };
                        else
                            return new ContentResult() { Content = "Failed "+data.ResultString, StatusCode = 500 };
                    case "restartintuneservice":
                        message.Type = CommunicationType.RestartServiceIntuneManagementExtension;
                        data = await _notificationsMessageHandler.RequestAnswerAsync(identifier, message, 10);
                        if (data.Success)
                            return new ContentResult() { Content = data.ResultString??"", StatusCode = 200 };
                        else
                            return new ContentResult() { Content = "Failed "+data.ResultString, StatusCode = 500 };
                    case "syncwithintune":
                        message.Type = CommunicationType.SyncWithIntune;
                        data = await _notificationsMessageHandler.RequestAnswerAsync(identifier, message, 10);
                        if (data.Success)
                            return new ContentResult() { Content = data.ResultString??"", StatusCode = 200 };
                        else
                            return new ContentResult() { Content = "Failed "+data.ResultString, StatusCode = 500 };
                    case "getinternetip":
                        message.Type = CommunicationType.GetLocalataandExternalIp;
                        data = await _notificationsMessageHandler.RequestAnswerAsync(identifier, message, 10);
                        if (data.Success)
                            return new ContentResult() { Content = data.ResultString??"", StatusCode = 200 };
                        else
                            return new ContentResult() { Content = "Failed "+data.ResultString, StatusCode = 500 };
                    case "updatehydraagent":
                        message.Type = CommunicationType.UpdateHydraAgent;
                        data = await _notificationsMessageHandler.RequestAnswerAsync(identifier, message, 600);
                        if (data.Success)
                            return new ContentResult() { Content = data.ResultString??"", StatusCode = 200 };
                        else
                            return new ContentResult() { Content = "Failed "+data.ResultString, StatusCode = 500 };
                    case "updatesecret" :
                        message.Type = CommunicationType.UpdateSecret;
                        data = await _notificationsMessageHandler.RequestAnswerAsync(identifier, message, 10);
                        if (data.Success)
                            return new ContentResult() { Content = data.ResultString??"", StatusCode = 200 };
                        else
                            return new ContentResult() { Content = "Failed "+data.ResultString, StatusCode = 500 };
                    // Unknown action names reach here after the body has already been read, but
                    // nothing is sent to the host.
                    default:
                        return new ContentResult() { Content = "Not Implemented", StatusCode = 501 };
                }
            }
        }
        else
        {
            return new ContentResult() { Content = "Endpoint not found.", StatusCode = 404 };
        }
    }
    
    /// <summary>
    /// Any authenticated user may call this, but only the action's creator may read it, with Upn
    /// compared ignoring case. Unlike CancelAction, an admin role gives no access to other users'
    /// actions here.
    /// </summary>
    [HttpGet("actions/{id}")]
    public async Task<ContentResult> GetActionState([FromRoute] string id)
    {
        var isAuthenticated = await WebAuthenticationHelper.IsUserAuthenticatedAsync(_httpContext, _graphServiceClient);
        if (!isAuthenticated)
        {
            return new ContentResult() { Content = "Access denied", StatusCode = 401 };
        }
        
        // An id that is not a GUID finds no action and leads to the 404 below.
        var action = Guid.TryParse(id, out Guid actionId) ? await Repository.ActionGetAsync(actionId) : null;
        
        if (action != null)
        {
            var actionOwner = action.CreatedFrom;
            var user = await WebAuthenticationHelper.GetCurrentUserAsync(_httpContext, _graphServiceClient);
            if (!string.Equals(actionOwner, user.Upn, StringComparison.CurrentCultureIgnoreCase))
            {
                return new ContentResult() { Content = "Access not allow. You cannot access actions from other users", StatusCode = 403 };
            }
            
            // Status mapping: Finished gives 200, and Stalled or New give 202. Any other state,
            // such as Failed or CancellationRequested, gives 409. The body is action.Result in all
            // three branches.
            if (action.State == ActionState.Finished)
                return new ContentResult() { Content = action.Result, StatusCode = 200 };
            else if (action.State == ActionState.Stalled || action.State == ActionState.New)
                return new ContentResult() { Content = action.Result, StatusCode = 202 };
            else
                return new ContentResult() { Content = action.Result, StatusCode = 409 };
        }
        else
        {
            return new ContentResult() { Content = "Action not found", StatusCode = 404 };
        }
    }
    
    /// <summary>
    /// Ownership is checked as in GetActionState, except that an Admin-or-higher role on the
    /// Guid.Empty scene lets the caller cancel actions created by others.
    /// </summary>
    [HttpGet("actions/{id}/cancel")]
    public async Task<ContentResult> CancelAction([FromRoute] string id)
    {
        var isAuthenticated = await WebAuthenticationHelper.IsUserAuthenticatedAsync(_httpContext, _graphServiceClient);
        if (!isAuthenticated)
        {
            return new ContentResult() { Content = "Access denied", StatusCode = 401 };
        }
        
        var userA = await WebAuthenticationHelper.GetCurrentUserAsync(_httpContext, _graphServiceClient);
        var accessLevel = await userA.GetAccessRoleBySceneIdAsync(Guid.Empty);
        var showAll = accessLevel >= RoleBasedAccessRole.Admin;
          
        // The id is parsed with Guid.Parse, so it must be GUID text.
        var action = await Repository.ActionGetAsync(Guid.Parse(id));
        
        if (action != null)
        {
            var actionOwner = action.CreatedFrom;
            var user = await WebAuthenticationHelper.GetCurrentUserAsync(_httpContext, _graphServiceClient);
            if (!string.Equals(actionOwner, user.Upn, StringComparison.CurrentCultureIgnoreCase) && !showAll)
            {
                return new ContentResult() { Content = "Access not allow. You cannot access actions from other users", StatusCode = 403 };
            }

            // This only records the request in the repository. Nothing here stops work already
            // running, and a finished or failed action keeps its state.
            if (action.State == ActionState.Finished || action.State == ActionState.Failed)
            {
                return new ContentResult() { Content = "Action already finished", StatusCode = 409 };
            }

            // Only the stored state changes; the action object from the repository is updated and
            // written back whole.
            action.State = ActionState.CancellationRequested;
            await Repository.ActionSetOrUpdateAsync(action);

            return new ContentResult() { Content = "Cancellation requested", StatusCode = 200 };
        }
        else
        {
            return new ContentResult() { Content = "Action not found", StatusCode = 404 };
        }
    }
    
    
    /// <summary>
    /// An unauthenticated caller gets status 401 with a null body instead of a list.
    /// </summary>
    [HttpGet("actions")]
    public async Task<List<ActionViewModel>?> GetActionsForView([FromRoute] string id)
    {
        var isAuthenticated = await WebAuthenticationHelper.IsUserAuthenticatedAsync(_httpContext, _graphServiceClient);
        if (!isAuthenticated)
        {
            HttpContext.Response.StatusCode = 401;
            return null;
        }

        var user = await WebAuthenticationHelper.GetCurrentUserAsync(_httpContext, _graphServiceClient);
        var accessLevel = await user.GetAccessRoleBySceneIdAsync(Guid.Empty);

        var showAll = false;

        // Admins pass an empty creator filter to ActionsGetAsync, while everyone else passes their
        // own Upn. FullAdminTenants is passed in both cases.
        if (accessLevel >= RoleBasedAccessRole.Admin)
        {
            showAll = true;
        }
        
        
        // Only the first value of each query key is used. filterActions must be an ActionType
        // member name, because Enum.Parse is case-sensitive here, and a missing or empty value
        // becomes ActionType.UNKNOWN. filterLastDays and top must be integer text, and each
        // defaults to int.MaxValue when absent.
        var filterActions = Request.Query["filterActions"].Any() ? Request.Query["filterActions"][0] : "";
        var filterLastDays = Request.Query["filterLastDays"].Any() ? int.Parse(Request.Query["filterLastDays"][0]) : int.MaxValue;
        var top = Request.Query["top"].Any() ? int.Parse(Request.Query["top"][0]) : int.MaxValue;

        var actionsType = ActionType.UNKNOWN;
        if (!string.IsNullOrEmpty(filterActions))
        {
            actionsType = (ActionType)Enum.Parse(typeof(ActionType), filterActions);
        }
        
        var actions = await Repository.ActionsGetAsync(showAll? "": user.Upn, actionsType, filterLastDays, top, user.FullAdminTenants);
        
        
        // Scenes are loaded once and searched per action, rather than queried per row.
        var scenes = await Repository.ScenesGetAsync(true);

        var dataResult = new List<ActionViewModel>();
        
        
        for (int i = 0; i < actions.Count; i++)
        {
            // The two timestamps are relabelled as UTC kind without shifting their values. Result
            // has "\n" replaced by "<br/>", and a null Result becomes an empty string. The scene
            // id is resolved to its DisplayName, or "" when no scene matches. Type is formatted
            // with "G", which gives the enum member name.
            dataResult.Add(new ActionViewModel()
            {
                Id = actions[i].Id,
                Exception = actions[i]?.Exception,
                CreatedFrom = actions[i]?.CreatedFrom,
                ResourceName = actions[i]?.ResourceName,
                CreatedUtc = DateTime.SpecifyKind(actions[i].CreatedUtc, DateTimeKind.Utc),
                FinishedUtc = DateTime.SpecifyKind(actions[i].FinishedUtc,DateTimeKind.Utc),
                Result = (actions[i]?.Result??"").Replace("\n", "<br/>"),
                State = actions[i].State,
                ResourceType = actions[i].ResourceType,
                Scene = scenes.FirstOrDefault(n => n.Id == actions[i].Scene)?.DisplayName??"",
                Type = actions[i].Type.ToString("G")
            });
        }

        // Rows keep the order returned by ActionsGetAsync, one view model per action.
        return dataResult;
    }
}
