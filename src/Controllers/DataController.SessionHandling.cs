/*
 * Exposes HTTP endpoints for user sessions, session hosts and role assignments, mostly by
 * recording an action in the repository and then either returning its id or polling it until it
 * leaves the Running and Waiting states. Process listing and process kill skip the queue and talk
 * to the host's agent directly through the websocket message handler. Every endpoint resolves the
 * caller first and compares the caller's access role for the affected host pool, session host or
 * scene against a minimum role before doing any work. The verb mapper turns a lowercased route
 * verb plus a role into an action type, using NoAccess and NotImplemented as sentinels that the
 * callers turn into 401 and 501 responses. The polling helper is shared by the synchronous
 * single-host, batch and user-session paths.
 */
using AutoMapper;
using HydraShared;
using HydraShared.Entities;
using HydraShared.V2;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Identity.Client;
using Microsoft.Identity.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Portal.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Mime;
using System.Net.NetworkInformation;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Security.Claims;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Websockets;

namespace Portal.Controllers
{
    public partial class DataController : ControllerBase
    {

        /// <summary>
        /// Returns the process list of one user session by asking the agent on the session's VM and
        /// relaying its answer. The chain is session entity, then the host pool role check, then
        /// the session host entity, then its VM resource id, which is the key the websocket handler
        /// uses to reach the agent.
        /// </summary>
        [HttpGet]
        [Route("usersessions/{id}/processes")]
        public async Task<ContentResult> UserSessionProcesses([FromRoute] Guid id)
        {
            // An unknown session id ends in the final else branch with a 404 and no role check,
            // because the host pool to check against comes from this entity.
            var session = await Repository.UserSessionEntityGetAsync(id);
            if (session != null)
            {


                // need access to parent hostpool to check permissions
                var hpRole = await (await WebAuthenticationHelper.GetCurrentUserAsync(_httpContext, _graphServiceClient)).GetAccessRoleByHostPoolIdAsync(session.HostPoolId);
                // Role comparisons rely on the ordering of the RoleBasedAccessRole values, so this
                // admits SessionHostHandler and every role ranked above it. A refusal uses the
                // NotFound status code, the same code as a missing session.
                if (hpRole < RoleBasedAccessRole.SessionHostHandler)
                {
                    return new ContentResult
                    {
                        Content = "Permission denied",
                        StatusCode = (int)System.Net.HttpStatusCode.NotFound
                    };
                }

                // get session host
                var sessionHost = await Repository.SessionHostEntityGetAsync(session.Scene, session.SessionHostResourceId);

                // The null-conditional covers a session whose host entity was not found, so a
                // missing host and a host without a VM id both produce the same 404 message.
                var vmResourceId = sessionHost?.VmResourceId;
                if (string.IsNullOrEmpty(vmResourceId))
                {
                    return new ContentResult
                    {
                        Content = "Host cannot be contacted. Check, if the Hydra Agent is installed on the session host.",
                        StatusCode = (int)System.Net.HttpStatusCode.NotFound
                    };
                }

                //check if remote host has the capability to communicate this way
                int hostVersion = _notificationsMessageHandler.GetVersionById(vmResourceId);
                //to be compatible with 3.0.0 devices
                Websockets.CommunicationType commType = CommunicationType.GetProcess;
                // The agent reports its version to the message handler, and hosts at or above this
                // threshold are sent the newer request type, while older or unknown hosts keep
                // GetProcess. Changing the threshold changes which message format each agent
                // receives.
                if (hostVersion >= 3000000)
                    commType = CommunicationType.GetProcessRequest_16;

                // send websocket message
                var request = new Websockets.Communication
                {
                    Type = commType,
                    Content = HydraShared.Tools.Az.GetPartOfId(session.ResourceId, 12).ToString()
                };
                // Unlike the kill endpoint, this waits for a reply that matches the request,
                // passing 10 as the limit the handler applies to that wait. The outcome is read
                // only through Success and Message.
                var result = await _notificationsMessageHandler.RequestAnswerAsync(vmResourceId, request, 10);

                if (result.Success)
                {
                    // The whole result object is serialized, not just a process list, so the
                    // client receives the handler's success flag and message together with the
                    // payload.
                    return new ContentResult
                    {
                        Content = JsonConvert.SerializeObject(result),
                        StatusCode = (int)System.Net.HttpStatusCode.OK
                    };
                }
                else
                {
                    // A failed or unanswered request is reported as 400 with the handler's message
                    // as the plain-text body.
                    return new ContentResult
                    {
                        Content = result.Message,
                        StatusCode = (int)System.Net.HttpStatusCode.BadRequest
                    };
                }
            }
            else
            {
                return new ContentResult
                {
                    Content = "Session not found.",
                    StatusCode = (int)System.Net.HttpStatusCode.NotFound
                };
            }
        }

        /// <summary>
        /// Sends a kill request for one process id to the agent that hosts the session. The lookups
        /// and the role check are the same as in the process listing, but nothing waits for a
        /// reply.
        /// </summary>
        [HttpPost]
        [Route("usersessions/{id}/processes/{pid}/kill")]
        public async Task<ContentResult> UserSessionProcessKill([FromRoute] Guid id, String pid)
        {
            var session = await Repository.UserSessionEntityGetAsync(id);
            if (session != null)
            {
                // need access to parent hostpool to check permissions
                var hpRole = await (await WebAuthenticationHelper.GetCurrentUserAsync(_httpContext, _graphServiceClient)).GetAccessRoleByHostPoolIdAsync(session.HostPoolId);
                if (hpRole < RoleBasedAccessRole.SessionHostHandler)
                {
                    return new ContentResult
                    {
                        Content = "Permission denied",
                        StatusCode = (int)System.Net.HttpStatusCode.NotFound
                    };
                }

                // get session host
                var sessionHost = await Repository.SessionHostEntityGetAsync(session.Scene, session.SessionHostResourceId);

                var vmResourceId = sessionHost?.VmResourceId;
                if (string.IsNullOrEmpty(vmResourceId))
                {
                    return new ContentResult
                    {
                        Content = "Host cannot be contacted. Check, if the Hydra Agent is installed on the session host.",
                        StatusCode = (int)System.Net.HttpStatusCode.NotFound
                    };
                }

                // The pid from the route is forwarded to the agent as given, as text, and this
                // method does not check that it belongs to the session named by id.
                var request = new Websockets.Communication
                {
                    Type = CommunicationType.SendProcessKill,
                    Content = pid
                };
                // This is a one-way send, so the 200 "Done" below only means the message was
                // handed to the handler, not that the process has ended.
                await _notificationsMessageHandler.SendMessage2HostAsync(vmResourceId, request);
                return new ContentResult
                {
                    Content = "Done",
                    StatusCode = (int)System.Net.HttpStatusCode.OK
                };
            }
            else
            {
                return new ContentResult
                {
                    Content = "Session not found.",
                    StatusCode = (int)System.Net.HttpStatusCode.NotFound
                };
            }
        }


        // This API is used to return the user sessions in a format that the frontend actually needs it
        [HttpGet]
        [Route("hostpools/{id}/usersessions")]
        public async Task<IEnumerable<UserSessionViewModel>> UserSessionsViewModel([FromRoute] string id)
        {
            // check if user is authenticated
            var authenticated = await WebAuthenticationHelper.IsUserAuthenticatedAsync(_httpContext, _graphServiceClient);
            // The caller only has to be authenticated here; visibility is decided per session in
            // the loop below.
            if (!authenticated)
            {
                HttpContext.Response.StatusCode = (int)System.Net.HttpStatusCode.Unauthorized;
                return null;
            }

            // Starts empty so that a null overview from the repository still yields an empty list
            // for a signed-in caller rather than null.
            List<UserSessionViewModel> userSessions = new List<UserSessionViewModel>();

            // A route value that is not a Guid leaves hostPoolId as Guid.Empty, which is passed to the
            // repository as is.
            Guid hostPoolId = Guid.Empty;
            Guid.TryParse(id, out hostPoolId);
            // The overview is fetched by host pool id, and each row is still filtered by the
            // caller's role for that row's own HostPoolId.
            var userSessionsEntity = await Repository.UserSessionsOverviewGetAsync(hostPoolId);

            // The user is fetched once and reused for every role lookup in the loop.
            var user = await WebAuthenticationHelper.GetCurrentUserAsync(_httpContext, _graphServiceClient);
            if (userSessionsEntity != null)
                foreach (var userSessionEntity in userSessionsEntity)
                {
                    // run through all and sort out who should see it
                    var hpRole = await user.GetAccessRoleByHostPoolIdAsync(userSessionEntity.HostPoolId);
                    // Rows from host pools where the caller is below HostPoolReader are skipped
                    // without any error, so a caller without read rights gets a shorter or empty
                    // list.
                    if (hpRole >= RoleBasedAccessRole.HostPoolReader)
                    {
                        // Resource holds the stored JSON of the session, and only its Properties
                        // fields are copied into the view.
                        var userSession = JsonConvert.DeserializeObject<HydraShared.V2.UserSession>(userSessionEntity.Resource);
                        // Splitting on "/" keeps an empty first element for a leading slash, so
                        // for an id shaped like
                        // /subscriptions/s/resourceGroups/g/providers/p/hostPools/hp1/sessionHosts/sh1/userSessions/5,
                        // index 8 is hp1, 10 is sh1 and 12 is "5", which int.Parse turns into
                        // SessionId 5.
                        var splittedResource = userSessionEntity.ResourceId.Split("/");

                        // SpecifyKind only relabels CreateTime as UTC without shifting the clock
                        // value, so serialized times carry a UTC marker instead of being read as
                        // local time.
                        var userSessionView = new UserSessionViewModel
                        {
                            Id = userSessionEntity.Id,
                            HpId = userSessionEntity.HostPoolId,
                            Upn = userSessionEntity.Upn,
                            HostPoolName = splittedResource[8],
                            SessionHostName = splittedResource[10],
                            SessionId = int.Parse(splittedResource[12]),
                            SessionState = userSession.Properties.SessionState,
                            ActiveDirectoryUserName = userSession.Properties.ActiveDirectoryUserName,
                            ApplicationType = userSession.Properties.ApplicationType,
                            CreateTime = DateTime.SpecifyKind(userSession.Properties.CreateTime, DateTimeKind.Utc),
                        };

                        // Advanced is optional extra JSON; when it is missing, the view's Advanced
                        // stays unset and the next check treats the VM id as empty.
                        if (!string.IsNullOrEmpty(userSessionEntity.Advanced))
                            userSessionView.Advanced = JsonConvert.DeserializeObject<UserSessionAdvanced>(userSessionEntity.Advanced);

                        // The live-connection flag is shown only to callers who could also use the
                        // process endpoints, which need SessionHostHandler, and only when a VM id
                        // is known to ask the handler about.
                        if (string.IsNullOrEmpty(userSessionView?.Advanced?.VmResourceId) || (hpRole < RoleBasedAccessRole.SessionHostHandler))
                        {
                            userSessionView.VmWinSockAvailable = false;
                        }
                        else
                        {
                            // HostExist is asked per row, so the flag reflects whether the handler
                            // knows that VM at the moment the list is built.
                            userSessionView.VmWinSockAvailable = _notificationsMessageHandler.HostExist(userSessionView.Advanced.VmResourceId);
                        }

                        userSessions.Add(userSessionView);
                    }
                }

            return userSessions;
        }


        /// <summary>
        /// Polls a stored action until it reaches a final state or the default timeout passes, and
        /// maps the outcome to an HTTP result. The caller must have stored the action already,
        /// because each poll reads it back by Id.
        /// </summary>
        private async Task<ContentResult> WaitForCompletion(HydraShared.Entities.Action action)
        {

            // check if user is authenticated
            var authenticated = await WebAuthenticationHelper.IsUserAuthenticatedAsync(_httpContext, _graphServiceClient);
            // The authentication check is repeated here because this helper can be reached from
            // any of the action endpoints.
            if (!authenticated)
            {
                return new ContentResult
                {
                    Content = "Access denied",
                    StatusCode = (int)System.Net.HttpStatusCode.Unauthorized
                };
            }

            // wait until action is completed
            var startTimeUtc = DateTime.UtcNow;
            // A do-while makes at least one poll even when the timeout is zero. For example, with
            // a 2-second interval and a 10-second timeout, an action that never finishes is read
            // about five times before the loop ends.
            do
            {
                var updatedAction = await Repository.ActionGetAsync(action.Id);

                // The original action's Result is appended because the fresh copy is missing, so
                // the 503 body still carries whatever result text the caller held.
                if (updatedAction == null)
                    return new ContentResult
                    {
                        Content = $"Got a null action back " + action.Result,
                        StatusCode = (int)System.Net.HttpStatusCode.ServiceUnavailable
                    };

                // Every state other than Running and Waiting counts as final here, so a new state
                // value added later would also end the wait.
                if ((updatedAction.State != ActionState.Running) && (updatedAction.State != ActionState.Waiting))
                {
                    action = updatedAction;
                    // Only Finished maps to 200; any other final state returns 500, with the
                    // action's Result text as the body in both cases.
                    return new ContentResult
                    {
                        Content = action.Result,
                        StatusCode = (action.State == ActionState.Finished) ? ((int)System.Net.HttpStatusCode.OK) : ((int)System.Net.HttpStatusCode.InternalServerError)
                    };
                }


                // The delay comes after the state check, so an action that is already finished
                // returns without waiting one interval.
                await Task.Delay(_checkForUpdateEachSeconds * 1000);

                // break the loop in case of timeout
            } while (startTimeUtc.AddSeconds(_timeOutSecondsDefault) > DateTime.UtcNow);

            // A timeout only ends the wait; the stored action is not changed, so it may still
            // finish later and can be looked up by its id.
            return new ContentResult
            {
                Content = "Timeout",
                StatusCode = (int)System.Net.HttpStatusCode.RequestTimeout
            };
        }

        /// <summary>
        /// Queues one action that applies a single verb to many session hosts, whose ids are read
        /// from the JSON body. The verb and role are resolved before anything is stored, so a
        /// refused request leaves no action behind.
        /// </summary>
        [HttpPost]
        [Route("batch/sessionhosts/{sessionhostAction}")]
        public async Task<ContentResult> SessionHostsHandlingBatch([FromRoute] string sessionhostAction)
        {


            var user = await WebAuthenticationHelper.GetCurrentUserAsync(_httpContext, _graphServiceClient);
            // The status is set on the response and also returned in the ContentResult, which
            // carries its own status code.
            if (!user.IsAuthenticated)
            {
                HttpContext.Response.StatusCode = (int)System.Net.HttpStatusCode.Unauthorized;
                return new ContentResult
                {
                    Content = "Access denied",
                    StatusCode = (int)System.Net.HttpStatusCode.Unauthorized
                };
            }

            

            // The body must deserialize as ActionsBody; malformed JSON throws from
            // DeserializeObject, as nothing in this method catches it.
            using (var reader = new StreamReader(Request.Body))
            {
                var body = await reader.ReadToEndAsync();
                var actionsBody = JsonConvert.DeserializeObject<ActionsBody>(body);

                // A null body, a missing Ids list and an empty list all return 202 "Nothing to do"
                // without queuing any action.
                if (actionsBody?.Ids == null || actionsBody.Ids.Count == 0)
                {
                    HttpContext.Response.StatusCode = (int)System.Net.HttpStatusCode.Accepted;
                    return new ContentResult
                    {
                        Content = "Nothing to do",
                        StatusCode = (int)System.Net.HttpStatusCode.Accepted
                    };
                }

                // Only a header named "mode" with the exact value "async" returns immediately; any
                // other value, or no header, waits for completion.
                bool asyncMode = false;
                if ((_httpContext.HttpContext.Request.Headers.ContainsKey("mode")) && (_httpContext.HttpContext.Request.Headers["mode"] == "async"))
                    asyncMode = true;

                // Using the lowest role across all ids means a single host where the caller has
                // little access decides the permission for the whole batch.
                var lowestRole = await user.GetLowestAccessRoleBySessionHostIdsAsync(actionsBody.Ids);
                var sessionHostActionType = GetSessionHostActionFromActionTypeWithRole(sessionhostAction, lowestRole);

                // The two sentinel checks must run before the action is built, because
                // NotImplemented and NoAccess are not real work for the queue.
                if (sessionHostActionType == ActionType.NotImplemented)
                    return new ContentResult
                    {
                        Content = "Not Implemented",
                        StatusCode = (int)System.Net.HttpStatusCode.NotImplemented
                    };

                if (sessionHostActionType == ActionType.NoAccess)
                    return new ContentResult
                    {
                        Content = "Access denied",
                        StatusCode = (int)System.Net.HttpStatusCode.Unauthorized
                    };

                // The resolved action type is written into the body, and the body is serialized as
                // the Configuration of a SessionHostMulti action with an empty TargetId, so the
                // per-host verb and the id list travel together in one queue entry.
                actionsBody.Action = sessionHostActionType;

                // Create new action
                var action = new HydraShared.Entities.Action()
                {
                    TargetId = Guid.Empty,
                    CreatedFrom = user.Upn,
                    Configuration = JsonConvert.SerializeObject(actionsBody),
                    ResourceType = ResourceType.Handler,
                    Type = ActionType.SessionHostMulti
                };

                // Add action to the queue
                await Repository.ActionSetOrUpdateAsync(action);


                // In async mode the response body is the stored action's Id, which the client can
                // use to follow the action later.
                if (asyncMode)
                {
                    return new ContentResult
                    {
                        Content = action.Id.ToString(),
                        StatusCode = (int)System.Net.HttpStatusCode.Accepted
                    };
                }
                else
                {
                    return await WaitForCompletion(action);
                }

            }


        }


        /// <summary>
        /// Queues one action against one session host and, unless the async header is set, waits
        /// for it. The body is stored raw as the action's Configuration, so its shape depends on
        /// the verb.
        /// </summary>
        [HttpPost]
        [Route("sessionhosts/{id}/{sessionhostAction}")]
        public async Task<ContentResult> SessionHostHandling([FromRoute] Guid id, [FromRoute] string sessionhostAction)
        {

            var user = await WebAuthenticationHelper.GetCurrentUserAsync(_httpContext, _graphServiceClient);
            var userRole = await user.GetAccessRoleBySessionHostIdAsync(id);

            // Only a caller with no role at all is stopped here; every finer per-verb rule is
            // applied by the mapper below using this same role.
            if (userRole == RoleBasedAccessRole.None)
            {
                HttpContext.Response.StatusCode = (int)System.Net.HttpStatusCode.Unauthorized;
                return new ContentResult
                {
                    Content = "Access denied",
                    StatusCode = (int)System.Net.HttpStatusCode.Unauthorized
                };
            }

            bool asyncMode = false;
            if ((_httpContext.HttpContext.Request.Headers.ContainsKey("mode")) && (_httpContext.HttpContext.Request.Headers["mode"] == "async"))
                asyncMode = true;

            // The current user is looked up a second time to fill CreatedFrom, even though it was
            // already resolved above.
            var action = new HydraShared.Entities.Action()
            {
                TargetId = id,
                CreatedFrom = (await WebAuthenticationHelper.GetCurrentUserAsync(_httpContext, _graphServiceClient)).Upn 
            };

            // The verb is checked after the action object exists but before it is stored, so the
            // sentinel types never reach the repository.
            action.Type = GetSessionHostActionFromActionTypeWithRole(sessionhostAction, userRole);

            if (action.Type == ActionType.NotImplemented)
                return new ContentResult
                {
                    Content = "Not Implemented",
                    StatusCode = (int)System.Net.HttpStatusCode.NotImplemented
                };

            if (action.Type == ActionType.NoAccess)
                return new ContentResult
                {
                    Content = "Access denied",
                    StatusCode = (int)System.Net.HttpStatusCode.Unauthorized
                };

            using (var reader = new StreamReader(Request.Body))
            {               
                // The raw body text becomes Configuration without parsing, so whatever processes
                // the action must interpret it for the chosen verb.
                action.Configuration = await reader.ReadToEndAsync();

                await Repository.ActionSetOrUpdateAsync(action);
                
                if (asyncMode)
                {
                    return new ContentResult
                    {
                        Content = action.Id.ToString(),
                        StatusCode = (int)System.Net.HttpStatusCode.Accepted
                    };
                }
                else
                {
                    return await WaitForCompletion(action);
                }
            }
        }


        /// <summary>
        /// Maps a route verb and a role to the action type to queue, or to NoAccess when the role
        /// is too low and NotImplemented when the verb is unknown. Callers must test both sentinels
        /// before storing the action.
        /// </summary>
        static private ActionType GetSessionHostActionFromActionTypeWithRole(string sessionhostAction, RoleBasedAccessRole userRole)
        {

            ActionType actionType = ActionType.NoAccess;

            // Lowercasing makes the verb case-insensitive, so "Start" and "START" both reach the
            // "start" case.
            switch (sessionhostAction.ToLower())
            {

                // enough permissions to toggle VMs (with or without drain mode)

                case "deallocate":
                    // Power, schedule and restart verbs accept SceneOwner and everything ranked
                    // above it, plus exactly HostPoolContributor or HostPoolOwner. The equality
                    // tests let those two host pool roles in whether or not they rank at or above
                    // SceneOwner.
                    switch (userRole >= RoleBasedAccessRole.SceneOwner || userRole == RoleBasedAccessRole.HostPoolContributor || userRole == RoleBasedAccessRole.HostPoolOwner)
                    {
                        case true:
                            {
                                actionType = ActionType.DeallocateSessionHost;
                                break;
                            }
                        default:
                            actionType = ActionType.NoAccess;
                            break;
                    }
                    break;

                case "hibernate":
                    switch (userRole >= RoleBasedAccessRole.SceneOwner || userRole == RoleBasedAccessRole.HostPoolContributor || userRole == RoleBasedAccessRole.HostPoolOwner)
                    {
                        case true:
                            {
                                actionType = ActionType.HibernateSessionHost;
                                break;
                            }
                        default:
                            actionType = ActionType.NoAccess;
                            break;
                    }
                    break;

                case "hibernateonly":
                    switch (userRole >= RoleBasedAccessRole.SceneOwner || userRole == RoleBasedAccessRole.HostPoolContributor || userRole == RoleBasedAccessRole.HostPoolOwner)
                    {
                        case true:
                            {
                                actionType = ActionType.HibernateOnlySessionHost;
                                break;
                            }
                        default:
                            actionType = ActionType.NoAccess;
                            break;
                    }
                    break;

                case "start":
                    switch (userRole >= RoleBasedAccessRole.SceneOwner || userRole == RoleBasedAccessRole.HostPoolContributor || userRole == RoleBasedAccessRole.HostPoolOwner)
                    {
                        case true:
                            {
                                actionType = ActionType.PowerOnSessionHost;
                                break;
                            }
                        default:
                            actionType = ActionType.NoAccess;
                            break;
                    }
                    break;

                case "setschedules":
                    switch (userRole >= RoleBasedAccessRole.SceneOwner || userRole == RoleBasedAccessRole.HostPoolContributor || userRole == RoleBasedAccessRole.HostPoolOwner)
                    {
                        case true:
                            {
                                actionType = ActionType.SetSchedulesSessionHost;
                                break;
                            }
                        default:
                            actionType = ActionType.NoAccess;
                            break;
                    }
                    break;

                case "restart":
                    switch (userRole >= RoleBasedAccessRole.SceneOwner || userRole == RoleBasedAccessRole.HostPoolContributor || userRole == RoleBasedAccessRole.HostPoolOwner)
                    {
                        case true:
                            {
                                actionType = ActionType.RestartSessionHost;
                                break;
                            }
                        default:
                            actionType = ActionType.NoAccess;
                            break;
                    }
                    break;

                case "enablelogon":
                    // Logon and drain toggles, user assignment and notes need SceneOwner or
                    // higher; host pool roles are not admitted here by equality, unlike the power
                    // verbs above.
                    switch (userRole >= RoleBasedAccessRole.SceneOwner)
                    {
                        case true:
                            {
                                actionType = ActionType.DrainModeOff;// enableLogin
                                break;
                            }
                        default:
                            actionType = ActionType.NoAccess;
                            break;
                    }
                    break;

                case "assignuser":

                    switch (userRole >= RoleBasedAccessRole.SceneOwner)
                    {
                        case true:
                            {
                                actionType = ActionType.AssignUserSessionHost;
                                break;
                            }
                        default:
                            actionType = ActionType.NoAccess;
                            break;
                    }
                    break;

                case "setnote":
                    switch (userRole >= RoleBasedAccessRole.SceneOwner)
                    {
                        case true:
                            {
                                actionType = ActionType.SetNote;
                                break;
                            }
                        default:
                            actionType = ActionType.NoAccess;
                            break;
                    }
                    break;



                case "disablelogon":
                    switch (userRole >= RoleBasedAccessRole.SceneOwner)
                    {
                        case true:
                            {
                                actionType = ActionType.DrainModeOn;
                                break;
                            }
                        default:
                            actionType = ActionType.NoAccess;
                            break;
                    }
                    break;

                // Allow users with least permissions to trigger some actions on sessionhosts

                case "logoff":
                    // Logoff and message have the lowest threshold in this method:
                    // UserSessionHandler or anything ranked above it.
                    switch (userRole >= RoleBasedAccessRole.UserSessionHandler)
                    {
                        case true:
                            {
                                actionType = ActionType.LogOffUsersSessionHost;
                                break;
                            }
                        default:
                            actionType = ActionType.NoAccess;
                            break;
                    }
                    break;

                case "message":
                    switch (userRole >= RoleBasedAccessRole.UserSessionHandler)
                    {
                        case true:
                            {
                                actionType = ActionType.MessageUserSessionHost;
                                break;
                            }
                        default:
                            actionType = ActionType.NoAccess;
                            break;
                    }
                    break;

                // Allow users with the most permissions to do destructive stuff                    

                case "delete":
                    // Both removal verbs need SceneContributor or higher.
                    switch (userRole >= RoleBasedAccessRole.SceneContributor)
                    {
                        case true:
                            {
                                actionType = ActionType.RemoveFromHostPool;
                                break;
                            }
                        default:
                            actionType = ActionType.NoAccess;
                            break;
                    }
                    break;

                case "deletewithoutvm":
                    switch (userRole >= RoleBasedAccessRole.SceneContributor)
                    {
                        case true:
                            {
                                actionType = ActionType.RemoveFromHostPoolWithoutVm;
                                break;
                            }
                        default:
                            actionType = ActionType.NoAccess;
                            break;
                    }
                    break;

                case "replacerecreate":
                    // Rebuilding, script runs and VM or disk size changes need SceneAdministrator
                    // or higher.
                    switch (userRole >= RoleBasedAccessRole.SceneAdministrator)
                    {
                        case true:
                            {
                                actionType = ActionType.ReplaceRecreateSessionHost;
                                break;
                            }
                        default:
                            actionType = ActionType.NoAccess;
                            break;
                    }
                    break;

                case "scriptorscriptcollection":
                    switch (userRole >= RoleBasedAccessRole.SceneAdministrator)
                    {
                        case true:
                            {
                                actionType = ActionType.RunScriptSessionHost;
                                break;
                            }
                        default:
                            actionType = ActionType.NoAccess;
                            break;
                    }
                    break;

                case "changevmsize":
                    switch (userRole >= RoleBasedAccessRole.SceneAdministrator)
                    {
                        case true:
                            {
                                actionType = ActionType.VmSizeAdjust;
                                break;
                            }
                        default:
                            actionType = ActionType.NoAccess;
                            break;
                    }
                    break;
                case "changeosdisksize":
                    switch (userRole >= RoleBasedAccessRole.SceneAdministrator)
                    {
                        case true:
                            {
                                actionType = ActionType.VmOsDiskSizeAdjust;
                                break;
                            }
                        default:
                            actionType = ActionType.NoAccess;
                            break;
                    }
                    break;
                // An unknown verb gives NotImplemented whatever the role, so callers answer 501
                // rather than 401 for it.
                default:
                    actionType = ActionType.NotImplemented;
                    break;

            }

            return actionType;
        }

        /// <summary>
        /// Queues an action for one user session and always waits for it to finish; this endpoint
        /// has no async mode. Profile deletion takes a list of targets in the body, while the other
        /// verbs act on the session named by id.
        /// </summary>
        [HttpPost]
        [Route("usersessions/{id}/{usersessionAction}")]
        public async Task<ContentResult> UserSessionHandling([FromRoute] string id, [FromRoute] string usersessionAction)
        {
            // Guid.Parse throws a FormatException for an id that is not a Guid, before any
            // response is built.
            Guid sessionId = Guid.Parse(id);
            var action = new HydraShared.Entities.Action()
            {
                TargetId = sessionId,
                CreatedFrom = (await WebAuthenticationHelper.GetCurrentUserAsync(_httpContext, _graphServiceClient)).Upn
            };

            // Unknown verbs return 501 before the body is read or any role is checked.
            switch (usersessionAction.ToLower())
            {
                case "disconnect":
                    action.Type = ActionType.DisconnectUserSession;
                    break;
                case "deletefslogixprofiles":
                    {
                        action.Type = ActionType.DeleteFSLogix;
                        break;
                    }
                case "logoff":
                    action.Type = ActionType.LogOffUserSession;
                    break;
                case "message":
                    action.Type = ActionType.MessageUserSession;
                    break;
                default:
                    return new ContentResult
                    {
                        Content = "Not Implemented",
                        StatusCode = (int)System.Net.HttpStatusCode.NotImplemented
                    };
            }

            using (var reader = new StreamReader(Request.Body))
            {
                action.Configuration = await reader.ReadToEndAsync();


                // Profile deletion reads its targets from the body, so permissions are checked per
                // listed entry instead of against the session in the route.
                if (action.Type == ActionType.DeleteFSLogix)
                {

                    try
                    {
                        // Any exception in this block, including malformed JSON or a null list, is
                        // turned into the 400 response below with the exception message appended.
                        var upnHostPools = JsonConvert.DeserializeObject<List<UpnHostPool>>(action.Configuration);

                        var user = await WebAuthenticationHelper.GetCurrentUserAsync(_httpContext, _graphServiceClient);
                        foreach (var hp in upnHostPools)
                        {
                            var userSessionByHostPoolId = new UserSessionEntity();

                            // Entries without a host pool id are completed from the stored session
                            // named by their SessionId, so the role check below sees that
                            // session's host pool and user.
                            if (hp.HostPoolId == Guid.Empty)
                                userSessionByHostPoolId = await Repository.UserSessionEntityGetAsync(hp.SessionId);


                            if (hp.HostPoolId == Guid.Empty)
                            {
                                hp.HostPoolId = userSessionByHostPoolId.HostPoolId;
                                hp.Upn = userSessionByHostPoolId.Upn;
                            }

                            // Check if user has required role
                            var hpRole = await user.GetAccessRoleByHostPoolIdAsync(hp.HostPoolId);
                            // Each entry needs HostPoolUser or higher, and below
                            // UserSessionHandler the entry's Upn must match the caller's Upn,
                            // compared case-insensitively. One failing entry refuses the whole
                            // request, and nothing is queued.
                            if (hpRole < RoleBasedAccessRole.HostPoolUser)
                                return new ContentResult
                                {
                                    Content = "Access denied",
                                    StatusCode = (int)System.Net.HttpStatusCode.Unauthorized
                                };

                            // users without session handling rights may only handle their own profiles
                            if ((hpRole < RoleBasedAccessRole.UserSessionHandler) && !String.Equals(hp.Upn, user.Upn, StringComparison.CurrentCultureIgnoreCase))
                                return new ContentResult
                                {
                                    Content = "Access denied",
                                    StatusCode = (int)System.Net.HttpStatusCode.Unauthorized
                                };

                        }

                        // Serializing the list again stores the filled-in host pool ids and Upns
                        // in the action, not the text the client sent.
                        action.Configuration = JsonConvert.SerializeObject(upnHostPools);
                    }
                    catch (Exception error)
                    {
                        // These returns are inside the try block, so access-denied results pass
                        // through unchanged and only thrown errors reach here.
                        return new ContentResult
                        {
                            Content = "No valid data: "+ error.Message,
                            StatusCode = (int)System.Net.HttpStatusCode.BadRequest
                        };
                    }
                }
                else
                {
                    // The other verbs act on the session named in the route, and a missing session
                    // returns 404 before any role check.
                    var userSessionEntity = await Repository.UserSessionEntityGetAsync(Guid.Parse(id));
                    if (userSessionEntity == null)
                        return new ContentResult
                        {
                            Content = "Session not found.",
                            StatusCode = (int)System.Net.HttpStatusCode.NotFound
                        };

                    var user = await WebAuthenticationHelper.GetCurrentUserAsync(_httpContext, _graphServiceClient);

                    // Check if user has required role
                    var hpRole = await user.GetAccessRoleByHostPoolIdAsync(userSessionEntity.HostPoolId);
                    // A HostPoolContributor or HostPoolOwner may act on a session whose Upn
                    // matches their own; otherwise the caller needs UserSessionHandler or higher
                    // to act on the session.
                    var sameUser = false;

                    if ((hpRole == RoleBasedAccessRole.HostPoolContributor) || (hpRole == RoleBasedAccessRole.HostPoolOwner))
                    {
                        //if requested user is the same as current user
                        if (String.Equals(userSessionEntity.Upn, user.Upn, StringComparison.CurrentCultureIgnoreCase))
                        {
                            sameUser = true;
                        }
                    }


                    // is current user valid?
                    if ((hpRole < RoleBasedAccessRole.UserSessionHandler) & !sameUser)
                        return new ContentResult
                        {
                            Content = "Access denied",
                            StatusCode = (int)System.Net.HttpStatusCode.Unauthorized
                        };
                }


                // The action is stored only after every check has passed, and the response is
                // whatever the polling helper returns for it.
                await Repository.ActionSetOrUpdateAsync(action);
                return await WaitForCompletion(action);
            }
        }

        /// <summary>
        /// Lists every role assignment as view rows for global administrators. Group assignments
        /// show the group id where a user assignment shows the UPN or group name.
        /// </summary>
        [HttpGet]
        [Route("rbacs")]
        public async Task<IEnumerable<RoleBasedAccessView>> Rbacs()
        {
            var user = await WebAuthenticationHelper.GetCurrentUserAsync(_httpContext, _graphServiceClient);
            // Check if user has required role
            var role = await user.GetAccessRoleBySceneIdAsync(System.Guid.Empty);
            // The role is read for the empty scene id, and only GlobalAdministrator or higher
            // passes; anyone else gets 401 with a null body.
            if (role < RoleBasedAccessRole.GlobalAdministrator)
            {
                HttpContext.Response.StatusCode = (int)System.Net.HttpStatusCode.Unauthorized;
                return null;
            }

            var rbacs = await Repository.RoleBasedAccessGetAsync();

            var rbacsView = new List<RoleBasedAccessView>();

            foreach (var rbac in rbacs)
            {
                // SceneHpIdf joins both ids in lowercase with a semicolon, so scene 1234… and host
                // pool abcd… give "1234…;abcd…", and an assignment without a host pool ends with
                // the all-zero Guid text.
                var rbacView = new RoleBasedAccessView
                {
                    Id = rbac.Id,
                    GroupId = rbac.GroupId,
                    Role = rbac.Role,
                    SceneId = rbac.SceneId,

                    UpnOrGroupName = rbac.UpnOrGroupName,

                    HostPoolId = rbac.HostPoolId,
                    Note = rbac.Note,

                    SceneHpIdf = rbac.SceneId.ToString().ToLower() + ";" + rbac.HostPoolId.ToString().ToLower()
                };

                // When a group id is set, the stored name is replaced by the group id string, so
                // group rows show the id rather than UpnOrGroupName.
                if (rbacView.GroupId != Guid.Empty)
                    rbacView.UpnOrGroupName = rbacView.GroupId.ToString();

                rbacsView.Add(rbacView);
            }

            return rbacsView;


        }


    }
}
