/*
 * Serves the portal's authenticated data API: per-user session and session host lists, engine
 * maintenance actions, update and security checks, system notifications and system states, and
 * file downloads for the shadowing browser helper. Most actions first resolve the caller through
 * WebAuthenticationHelper.GetCurrentUserAsync and then either require a full admin or filter
 * repository rows by the caller's role entries. Rows come from Repository as entities whose JSON
 * columns (Resource, Advanced) are deserialized into view models. The shared
 * NotificationsMessageHandler links the controller to agents on session hosts over websockets,
 * keyed by VM resource id, to query live device information or send commands.
 */
using HydraShared;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using AutoMapper.Configuration.Conventions;
using HydraShared.Entities;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Microsoft.Identity.Web;
using Microsoft.Graph;
using Microsoft.Extensions.Options;
using Portal.Models;
using Newtonsoft.Json;
using Azure.Identity;
using Azure.Security.KeyVault.Secrets;
using HydraShared.V2;
using Azure.ResourceManager;
using Azure.ResourceManager.AppService;
using Microsoft.AspNetCore.Hosting.Server;
using Websockets;
using Microsoft.AspNetCore.Authentication;

namespace Portal.Controllers
{
    [Authorize]
    [AuthorizeForScopes(ScopeKeySection = "DownstreamApi:Scopes")]
    [Route("[controller]")]
    [ApiController]
    public partial class DataController : ControllerBase
    {
        private readonly ILogger<DataController> _logger;
        private readonly IHttpContextAccessor _httpContext;
        private readonly GraphServiceClient _graphServiceClient;
        /// <summary>
        /// Websocket hub shared with the rest of the app; lookups and messages to a host are
        /// addressed by that host's VM resource id.
        /// </summary>
        private readonly NotificationsMessageHandler _notificationsMessageHandler;
        public DataController(ILogger<DataController> logger, IHttpContextAccessor httpContextAccessor, GraphServiceClient graphServiceClient, NotificationsMessageHandler notificationsMessageHandler)
        {
            _logger = logger;
            _httpContext = httpContextAccessor;
            _graphServiceClient = graphServiceClient;
            _notificationsMessageHandler = notificationsMessageHandler;
        }

        [HttpGet]
        [Route("my/usersessions")]
        public async Task<IEnumerable<UserSessionViewModel>> MyUserSessionsViewModel()
        {
            // Resolved on every request from the HTTP context and Graph, so role changes take
            // effect on the next call.
            var user = await WebAuthenticationHelper.GetCurrentUserAsync(_httpContext, _graphServiceClient);
            if (!user.IsAuthenticated)
            {
                // Unauthenticated callers get a 401 status with a null body instead of an empty
                // list.
                HttpContext.Response.StatusCode = 401;
                return null;
            }
            string upn = user.Upn;
            List<UserSessionViewModel> userSessions = new List<UserSessionViewModel>();
            // Returns the session overview rows for this UPN; a null result leaves the response as
            // an empty list.
            List<UserSessionEntity> userSessionEntities = await Repository.UserSessionsOverviewByUserGetAsync(upn);
            if (userSessionEntities != null)
            {
                foreach (UserSessionEntity userSessionEntity in userSessionEntities)
                {
                    // A full admin sees every row. Otherwise one role entry must match with a role
                    // above None: either scene-wide (empty host pool id, same scene), global
                    // (empty host pool and scene ids), or exactly this host pool in this scene. A
                    // role naming another host pool in the same scene does not match.
                    if (user.IsFullAdmin ||
                        user.Roles.FirstOrDefault(n => ((n.HostPoolId == Guid.Empty && n.SceneId == userSessionEntity.Scene) || (n.HostPoolId == Guid.Empty && n.SceneId == Guid.Empty) || (n.HostPoolId == userSessionEntity.HostPoolId && n.SceneId == userSessionEntity.Scene)) && n.Role > RoleBasedAccessRole.None) != null)
                    {
                        // The Resource column holds the serialized session; its Properties supply
                        // state, AD user name, application type and creation time.
                        UserSession session = JsonConvert.DeserializeObject<UserSession>(userSessionEntity.Resource);

                        // Resource ids start with a slash, so index 0 is empty. For
                        // /subscriptions/s/resourceGroups/g/providers/p/hostPools/hp/sessionHosts/sh/userSessions/3
                        // the split gives index 8 = hp, 10 = sh and 12 = "3", which int.Parse
                        // turns into the session id.
                        string[] ids = userSessionEntity.ResourceId.Split("/");
                        // CreateTime is relabelled as UTC without converting its value, so the
                        // client treats the stored time as UTC.
                        UserSessionViewModel userSession = new UserSessionViewModel()
                        {
                            Id = userSessionEntity.Id,
                            HpId = userSessionEntity.HostPoolId,
                            Upn = userSessionEntity.Upn,
                            HostPoolName = ids[8],
                            SessionHostName = ids[10],
                            SessionId = int.Parse(ids[12]),
                            SessionState = session.Properties.SessionState,
                            ActiveDirectoryUserName = session.Properties.ActiveDirectoryUserName,
                            ApplicationType = session.Properties.ApplicationType,
                            CreateTime = DateTime.SpecifyKind(session.Properties.CreateTime, DateTimeKind.Utc)
                        };
                        // Advanced is optional; when it is empty the view model's Advanced stays
                        // null.
                        if (!string.IsNullOrEmpty(userSessionEntity.Advanced))
                        {
                            userSession.Advanced = JsonConvert.DeserializeObject<UserSessionAdvanced>(userSessionEntity.Advanced);
                        }
                        // The null-conditional chain covers a missing Advanced block as well as a
                        // blank VmResourceId; either case marks the websocket as unavailable
                        // without querying the hub.
                        if (string.IsNullOrEmpty(userSession?.Advanced?.VmResourceId))
                        {
                            userSession.VmWinSockAvailable = false;
                        }
                        else
                        {
                            // True only when the hub currently holds a connection for this VM,
                            // which tells the UI whether live actions on the session are possible.
                            userSession.VmWinSockAvailable = _notificationsMessageHandler.HostExist(userSession.Advanced.VmResourceId);
                        }
                        userSessions.Add(userSession);
                    }
                }
            }
            return userSessions;
        }

        [HttpGet]
        [Route("wingetpackages")]
        public async Task<IEnumerable<Winget.WinGetAppType.App>> WinGetPackages()
        {
            // Passes the WinGet package list through unchanged; this action does no role check
            // beyond the controller-level authorization.
            return await Winget.GetWinGetPackages();
        }

        [HttpGet]
        [Route("my/sessionhosts")]
        public async Task<IEnumerable<SessionHostViewModel>> MySessionHosts()
        {
            var user = await WebAuthenticationHelper.GetCurrentUserAsync(_httpContext, _graphServiceClient);
            if (!user.IsAuthenticated)
            {
                HttpContext.Response.StatusCode = 401;
                return null;
            }
            string upn = user.Upn;
            List<SessionHostViewModel> sessionHosts = new List<SessionHostViewModel>();
            // Unlike the session list, hosts are selected by their assigned user, so this covers
            // personal hosts assigned to the caller.
            List<SessionHostEntity> sessionHostEntities = await Repository.SessionHostEntitiesGetByAssignedUserAsync(upn);
            if (sessionHostEntities != null)
            {
                foreach (SessionHostEntity sessionHostEntity in sessionHostEntities)
                {
                    // Uses the same three-way scene and host pool role match as the session list.
                    if (user.IsFullAdmin ||
                        user.Roles.FirstOrDefault(n => ((n.HostPoolId == Guid.Empty && n.SceneId == sessionHostEntity.Scene) || (n.HostPoolId == Guid.Empty && n.SceneId == Guid.Empty) || (n.HostPoolId == sessionHostEntity.HostPoolId && n.SceneId == sessionHostEntity.Scene)) && n.Role > RoleBasedAccessRole.None) != null)
                    {
                        SessionHostViewModel sessionHost = new SessionHostViewModel()
                        {
                            Id = sessionHostEntity.Id,
                            ResourceId = sessionHostEntity.ResourceId,
                            Scene = sessionHostEntity.Scene,
                            ChangedUtc = sessionHostEntity.ChangedUtc,
                            DeploymentState = sessionHostEntity.DeploymentState,
                            DeploymentType = sessionHostEntity.DeploymentType,
                            HostPoolId = sessionHostEntity.HostPoolId,
                            VmResourceId = sessionHostEntity.VmResourceId,
                            AssignedUser = sessionHostEntity.AssignedUser
                        };
                        if (!string.IsNullOrEmpty(sessionHostEntity.Advanced))
                        {
                            sessionHost.Advanced = JsonConvert.DeserializeObject<SessionHostAdvanced>(sessionHostEntity.Advanced);
                        }
                        // Resource holds the serialized session host; an empty value leaves
                        // Resource null on the view model.
                        if (!string.IsNullOrEmpty(sessionHostEntity.Resource))
                        {
                            sessionHost.Resource = JsonConvert.DeserializeObject<HydraShared.V2.SessionHost>(sessionHostEntity.Resource);
                        }
                        sessionHosts.Add(sessionHost);
                    }
                }
            }

            // Live enrichment runs only while at least one agent is connected; otherwise hosts are
            // returned with whatever Advanced data was stored.
            if (_notificationsMessageHandler.HostsConnected())
            {
                // A single request object is sent to every host, asking for infrastructure
                // information.
                var data = new Websockets.Communication() { Type = Websockets.CommunicationType.InfrastructureInformation };
                List<Task<Websockets.Result>> tasks = new List<Task<Websockets.Result>>();

                foreach (var hp in sessionHosts)
                {
                    // Tasks are added in the same order as sessionHosts, so tasks[i] belongs to
                    // sessionHosts[i] in the loop below.
                    tasks.Add(_notificationsMessageHandler.RequestAnswerAsync(hp.VmResourceId, data));
                }
                // Waits for every host's answer before any results are read, so the response time
                // follows the slowest host.
                Task.WaitAll(tasks.ToArray());
                for (int i = 0; i < tasks.Count; i++)
                {
                    // Only a completed, successful answer is parsed. For example, with three hosts
                    // where the second fails, hosts one and three get fresh Info and host two has
                    // its stored Info cleared.
                    if (tasks[i].IsCompleted && tasks[i].Result.Success)
                    {
                        try
                        {
                            // Creates Advanced on demand so the live info can be attached to hosts
                            // that had no stored Advanced data; if parsing then throws, Info keeps
                            // its earlier value.
                            sessionHosts[i].Advanced ??= new SessionHostAdvanced();
                            sessionHosts[i].Advanced.Info = JsonConvert.DeserializeObject<Websockets.DeviceInformation>(tasks[i].Result.ResultString);
                        }
                        catch { }
                    }
                    else if (sessionHosts[i].Advanced != null)
                    {
                        // Clears stale device info so the UI does not show data from an earlier
                        // answer for a host that did not answer now.
                        sessionHosts[i].Advanced.Info = null;
                    }
                }
            }
            return sessionHosts;
        }

        [HttpGet("checkPrincipals")]
        public async Task<string> CheckPrincipals()
        {
            List<string> output;
            // The current culture supplies the language code and list separator that AzureOps uses
            // when building its messages.
            var ci = System.Globalization.CultureInfo.CurrentCulture;
            var user = await WebAuthenticationHelper.GetCurrentUserAsync(_httpContext, _graphServiceClient);
            // Non-admins get a null string with the default status instead of a 401.
            if (!user.IsFullAdmin)
            {
                return null;
            }
            try
            {

                // The result is a list of message lines from the permission check, which is
                // serialized as JSON below.
                output = await new AzureOps(ci.TwoLetterISOLanguageName, ci.TextInfo.ListSeparator, Request.Host.Host).CheckAzurePermissionsAreCompleteAndAssigned();
            }
            catch (Exception e)
            {
                // On failure the client gets two lines: the error text and the marker
                // InvalidPrincipals as the second element.
                output = new List<string> { "Error: While verifying the principals an error occurred: " + e.Message + "", "InvalidPrincipals" };
            }
            return JsonConvert.SerializeObject(output);
        }

        [HttpGet("checkSecurity")]
        public async Task<bool> CheckSecurity()
        {
            var user = await WebAuthenticationHelper.GetCurrentUserAsync(_httpContext, _graphServiceClient);
            if (!user.IsFullAdmin)
            {
                return false;
            }
            // The semaphore serializes callers, so two simultaneous requests cannot both see the
            // flag file as stale and both return true.
            await _semaphoreCheckSecurity.WaitAsync();
            try
            {
                // A missing or non-numeric index parses to 0, so that instance counts as the first
                // and runs the check.
                int.TryParse(HydraShared.Config.HydraIndex, out int index);
                if (index > 0) // Only the 1st has to manage this job
                {
                    return false;
                }
                // The flag file's last write time records when the security check was last
                // triggered.
                string filePath = Path.Combine(Config.LocalExchangePath, "CheckSecurity.flag");
                if (System.IO.File.Exists(filePath))
                {
                    var cTime = System.IO.File.GetLastWriteTimeUtc(filePath);
                    var timeDiff = DateTime.UtcNow - cTime;
                    // Example: a flag written 47 hours ago passes, the append refreshes its write
                    // time and the call returns true; a call one hour later sees a 1-hour gap and
                    // returns false.
                    if (timeDiff.TotalHours > 46)
                    {
                        // refresh file triggers more than one with time synchonizing
                        await System.IO.File.AppendAllLinesAsync(filePath, new[] { "" });
                        return true;
                    }
                }
                else
                {
                    // When no flag exists yet, it is created and the first caller is told to run
                    // the check.
                    await System.IO.File.AppendAllLinesAsync(filePath, new[] { "" });
                    return true;
                }
                return false;
            }
            catch (Exception)
            {
                // Exceptions still reach the caller; the finally block releases the semaphore
                // first.
                throw;
            }
            finally
            {
                _semaphoreCheckSecurity.Release();
            }

        }

        [HttpGet("shadow/sessionhosts/{sessionHost}/userSessions/{sessionId}")]
        public async Task<IActionResult> DownloadShadowFile([FromRoute] string sessionHost, [FromRoute] int sessionId)
        {
            // Custom content type paired with the .hydra-browserhelper file name so the download
            // is handed to the browser helper and not shown as text.
            const string contentType = "application/hydra-browserhelper";

            // no-store keeps each generated shadow file out of browser and proxy caches, since its
            // content depends on the route values.
            Response.Headers.Add("Cache-Control", "no-store");
            Response.Headers.Add(
            "Content-Disposition", "attachment; filename=mirror-user-session.hydra-browserhelper");
            // The body is JSON built by interpolation, e.g. host sh01 and session 3 give
            // {"SessionHost":"sh01","SessionId":3}; doubled braces emit literal braces.
            return Content($"{{\"SessionHost\":\"{sessionHost}\",\"SessionId\":{sessionId}}}", contentType);
        }

        [HttpGet("shadow")]
        public async Task<IActionResult> DownloadBrowserHelper()
        {
            // this is a workaround because the helper is not properly registred as file extension. The download will trigger the content of the file downloaded. Somehow it breaks the mimetype deduction.
            string filePath = "/Helpers/BrowserHelper.zip";
            // The provider looks up the content type from the .zip extension; an unknown extension
            // falls back to application/octet-stream.
            var provider = new Microsoft.AspNetCore.StaticFiles.FileExtensionContentTypeProvider();
            if (!provider.TryGetContentType(filePath, out string contentType))
            {
                contentType = "application/octet-stream";
            }

            // Unlike the per-session file, the helper package is the same for everyone and may be
            // cached for 60 seconds.
            Response.Headers.Add("Cache-Control", "public, max-age=60");
            return File(filePath, contentType, "BrowserHelper.zip");
        }

        [HttpPost]
        [Route("sessionhosts/{id}/processes/{pid}/kill")]
        public async Task<ContentResult> SessionHostSessionProcessKill([FromRoute] Guid id, string pid)
        {
            // The entity is loaded before the user so the access check can use its host pool id.
            var sessionHostEntityUI = await Repository.SessionHostEntityGetAsync(id);
            var user = await WebAuthenticationHelper.GetCurrentUserAsync(_httpContext, _graphServiceClient);

            if (sessionHostEntityUI != null)
            {
                // The role is resolved for this host's pool; anything below SessionHostHandler is
                // refused.
                RoleBasedAccessRole userAccessRole = await user.GetAccessRoleByHostPoolIdAsync(sessionHostEntityUI.HostPoolId);
                if (userAccessRole < RoleBasedAccessRole.SessionHostHandler)
                {
                    // A denial uses status 404 with the text Permission denied.
                    return new ContentResult() { Content = "Permission denied", StatusCode = 404 };
                }
                // Reloaded by scene and resource id to get the record that carries the VM resource
                // id used to address the agent.
                var sessionHostEntity = await Repository.SessionHostEntityGetAsync(sessionHostEntityUI.Scene, sessionHostEntityUI.ResourceId);
                string vmResourceId = sessionHostEntity?.VmResourceId;

                // Without a VM resource id the agent cannot be addressed over the websocket, so
                // the call stops here.
                if (string.IsNullOrEmpty(vmResourceId))
                    return new ContentResult() { Content = "Host cannot be contacted. Check, if the Hydra Agent is installed on the session host.", StatusCode = 404 };

                var communication = new Websockets.Communication()
                {
                    Type = Websockets.CommunicationType.ProcessKill,
                    Content = pid
                };
                // Sent without waiting for an answer, so Done means the message was handed to the
                // hub, not that the process ended.
                await _notificationsMessageHandler.SendMessage2HostAsync(vmResourceId, communication);

                return new ContentResult() { Content = "Done", StatusCode = 200 };
            }
            // Reached only when no session host exists for the given id.
            return new ContentResult() { Content = "Session not found.", StatusCode = 404 };
        }

        [HttpGet("engine/us")]
        public async Task<bool> UsCheck()
        {
            // Tells the client whether the engine runs the US variant.
            return await Hydra.IsUsVersion();
        }

        [HttpGet("engine/NdTCheck")]
        public async Task<bool> NoDiskTypeSwitchingCheck()
        {
            var installationDate = await Hydra.InstallationDate();
            var isUs = await Hydra.IsUsVersion();
            // True only for US installations installed after the configured cut-off date; either
            // condition alone gives false.
            return isUs && installationDate > Config.NoDiskTypeSwitchingDate;
        }

        [HttpGet("engine/restart")]
        public async Task<bool> Restart()
        {
            var user = await WebAuthenticationHelper.GetCurrentUserAsync(_httpContext, _graphServiceClient);
            if (!user.IsFullAdmin)
            {
                HttpContext.Response.StatusCode = 401;
                return default;
            }
            // Restart and Update both write this fixed record: empty Id, static partition key and
            // the requesting user's UPN.
            var workerEngine = new HydraShared.Entities.WorkerEngineEntity()
            {
                Id = Guid.Empty,
                AssignedUser = user.Upn,
                PartitionKey = HydraShared.Entities.WorkerEngineEntity.StaticPartitionKey
            };
            // The repository result is not checked here, so the call reports true even if the
            // write did not succeed.
            await HydraShared.Entities.Repository.WorkerEngineSetOrUpdateAsync(workerEngine);
            return true;
        }

        [HttpGet("engine/update")]
        public async Task<bool> Update()
        {
            var user = await WebAuthenticationHelper.GetCurrentUserAsync(_httpContext, _graphServiceClient);
            if (!user.IsFullAdmin)
            {
                HttpContext.Response.StatusCode = 401;
                return default;
            }
            var workerEngine = new HydraShared.Entities.WorkerEngineEntity()
            {
                Id = Guid.Empty,
                AssignedUser = user.Upn,
                PartitionKey = HydraShared.Entities.WorkerEngineEntity.StaticPartitionKey
            };
            // A failed write gives 424; success gives 202, since the update is only queued and
            // runs later.
            if (!await HydraShared.Entities.Repository.WorkerEngineSetOrUpdateAsync(workerEngine))
            {
                HttpContext.Response.StatusCode = 424;
                return default;
            }
            HttpContext.Response.StatusCode = 202;
            return true;
        }

        [HttpGet("engine/downloadlogfile")]
        public async Task<IActionResult> DownloadLog()
        {
            var user = await WebAuthenticationHelper.GetCurrentUserAsync(_httpContext, _graphServiceClient);
            if (!user.IsFullAdmin)
            {
                HttpContext.Response.StatusCode = 401;
                return new ContentResult { StatusCode = 401 };
            }

            // Asks the engine to provide logs first, so the file read below is the one written for
            // this request.
            await SceneAction(Guid.Empty, "providelogs");
            string filePath = Path.Combine(Config.LocalExchangePath, "WorkerEngine.log");
            Response.Headers.Add("Cache-Control", "no-store");
            Response.Headers.Add(
            "Content-Disposition", "attachment; filename=WorkerEngine.log");
            // The whole log is read into memory and sent as an attachment; a missing file throws
            // instead of returning 404.
            var logFile = await System.IO.File.ReadAllBytesAsync(filePath);
            return File(logFile, "application/octet-stream");
        }

        [HttpPost("engine/securityupdate")]
        public async Task<IActionResult> SecurityUpdate()
        {
            var user = await WebAuthenticationHelper.GetCurrentUserAsync(_httpContext, _graphServiceClient);
            if (!user.IsFullAdmin)
            {
                HttpContext.Response.StatusCode = 401;
                return new ContentResult { StatusCode = 401 };
            }

            // The scene action result is what gets returned; the Hydra-Index reload below only
            // changes local state.
            var retVal = await SceneAction(Guid.Empty, "securityupdate");
            try
            {
                // Key Vault access uses DefaultAzureCredential with exponential retries from a
                // 1-second delay up to 10 seconds, five retries at most.
                var client = new SecretClient(new Uri(Environment.GetEnvironmentVariable("config:KeyVaultUri")), new DefaultAzureCredential(),
                    new SecretClientOptions()
                    {
                        Retry =
                         {
                             Delay= TimeSpan.FromSeconds(1),
                             MaxDelay = TimeSpan.FromSeconds(10),
                             MaxRetries = 5,
                             Mode = Azure.Core.RetryMode.Exponential
                         }
                    });
                // Refreshes the in-memory instance index that CheckSecurity reads to decide which
                // instance handles the flag file.
                HydraShared.Config.HydraIndex = client.GetSecretAsync("Hydra-Index").Result.Value.Value;
                _logger.LogInformation("Setting Hydra-Index to: " + HydraShared.Config.HydraIndex);
            }
            catch (Exception ex)
            {
                // A failed reload is logged as a warning and the old index stays in effect.
                _logger.LogWarning(ex, "Reload Hydra-Index failed: " + ex.Message);
            }
            return retVal;
        }

        [HttpGet("engine/updateCheck")]
        public async Task<EngineUpdate> EngineUpdateCheck()
        {
            var user = await WebAuthenticationHelper.GetCurrentUserAsync(_httpContext, _graphServiceClient);
            if (!user.IsFullAdmin)
            {
                // Non-admins need at least ReadAllSessions in some tenant to see update
                // information.
                var role = await user.GetAccessHighestRoleInAnyTenant();
                if (role < RoleBasedAccessRole.ReadAllSessions)
                {
                    HttpContext.Response.StatusCode = 401;
                    return null;
                }
            }

            // The running assembly version is what gets compared with the feed's CurrentVersion.
            Version currentVersion = this.GetType().Assembly.GetName().Version;
            try
            {

                using (WebClient client = new WebClient())
                {
                    // The feed address comes from the config:UpdateFeedUri environment variable,
                    // with a built-in default when it is not set.
                    var source = client.DownloadString(Environment.GetEnvironmentVariable("config:UpdateFeedUri") ?? "https://updates.example/deployment/version.json");
                    EngineUpdate engineUpdate = JsonConvert.DeserializeObject<EngineUpdate>(source);
                    engineUpdate.RunningVersion = currentVersion?.ToString();
                    // CurrentVersion must have at least four dot-separated parts; with fewer, the
                    // method falls through and returns null.
                    string[] currentVersions = engineUpdate.CurrentVersion.Split(".");
                    if (currentVersions.Length > 3)
                    {
                        int maj = int.Parse(currentVersions[0]);
                        int min = int.Parse(currentVersions[1]);
                        int build = int.Parse(currentVersions[2]);
                        int revision = int.Parse(currentVersions[3]);
                        if (maj > currentVersion.Major ||
                             (maj == currentVersion.Major && min > currentVersion.Minor) ||
                             (maj == currentVersion.Major && min == currentVersion.Minor && build > currentVersion.Build) ||
                             (maj == currentVersion.Major && min == currentVersion.Minor && build == currentVersion.Build && revision > currentVersion.Revision))
                        {
                            return engineUpdate;
                        }
                        else
                        {
                            // For an equal or older feed version the object is still returned, but
                            // with an empty message, so no update is announced.
                            engineUpdate.UpdateMessage = "";
                            return engineUpdate;
                        }

                    }
                }
            }
            catch (Exception ex)
            { }
            // Reached for short version strings and for any download or parse failure, which the
            // catch above swallows.
            return null;
        }

        [HttpGet("user")]
        public async Task<WebAuthenticationHelper.UserWeb> GetCurrentUser()
        {
            // Returns the resolved user as is, including roles and admin flag, for the client to
            // shape its UI.
            return await WebAuthenticationHelper.GetCurrentUserAsync(_httpContext, _graphServiceClient);
        }

        [HttpGet("systemnotifications/00000000-0000-0000-0000-000000000000/active")]
        public async Task<List<SystemNotification>> SystemNotificationsActiveGet()
        {
            // Checked separately before loading the user; unauthenticated callers get a 401.
            if (!await WebAuthenticationHelper.IsUserAuthenticatedAsync(_httpContext, _graphServiceClient))
            {
                HttpContext.Response.StatusCode = 401;
                return null;
            }
            var user = await WebAuthenticationHelper.GetCurrentUserAsync(_httpContext, _graphServiceClient);
            var notifications = await Repository.SystemNotificationsActiveGetAsync();
            List<SystemNotification> notificationsToSend = new List<SystemNotification>();
            // A null repository result is treated as an empty list.
            foreach (SystemNotification notification in notifications ?? new List<SystemNotification>())
            {
                // Full admins get all notifications; others need a ReadAllSessions or higher role
                // in the notification's scene or in the global (empty) scene.
                if (user.IsFullAdmin ||
                     user.Roles.FirstOrDefault(n => ((n.Role >= RoleBasedAccessRole.ReadAllSessions && (n.SceneId == notification.Scene || n.SceneId == Guid.Empty)))) != null)
                {
                    notificationsToSend.Add(notification);
                }
            }
            return notificationsToSend;
        }

        [HttpGet("systemstates/{id}")]
        public async Task<SystemState> SystemStateGet([FromRoute] SystemStateType id)
        {
            // The user is loaded before the authentication check, and only the check decides the
            // 401.
            var user = await WebAuthenticationHelper.GetCurrentUserAsync(_httpContext, _graphServiceClient);
            if (!await WebAuthenticationHelper.IsUserAuthenticatedAsync(_httpContext, _graphServiceClient))
            {
                HttpContext.Response.StatusCode = 401;
                return null;
            }
            // The websocket key is returned only to full admins; for other users this id fails the
            // allow-list below and gets 400.
            if (user.IsFullAdmin && id == SystemStateType.NotifcationsKey)
            {
                return new SystemState()
                {
                    Id = SystemStateType.NotifcationsKey,
                    Store = await AuthenticationEngine.GetWebSocketKeyAsync()
                };
            }
            // Only these state types may be read through this action; every other id returns 400.
            if (id != SystemStateType.Notifcation && id != SystemStateType.GlobalConfig && id != SystemStateType.EmailConfig && id != SystemStateType.Maintenance && id != SystemStateType.ChatGBT)
            {
                HttpContext.Response.StatusCode = 400;
                return null;
            }
            var systemState = await Repository.SystemStateGetAsync(id);
            if (id == SystemStateType.GlobalConfig)
            {

                // With no stored global config, a default SystemStateGlobalConfig is serialized so
                // the client always gets a full object.
                if (systemState == null)
                {
                    systemState = new SystemState()
                    {
                        Id = id,
                        Store = JsonConvert.SerializeObject(new SystemStateGlobalConfig())
                    };
                }
                string store = systemState.Store;
                try
                {
                    // Round-tripping through the typed class fills defaults for missing settings;
                    // if the stored JSON cannot be parsed, the raw store is returned.
                    store = JsonConvert.SerializeObject(JsonConvert.DeserializeObject<SystemStateGlobalConfig>(store));
                }
                catch (Exception ex)
                {
                }
                systemState.Store = store;
            }
            return systemState;
        }

        [HttpPost("systemstates/{id}")]
        public async Task<SystemState> SystemStatePost([FromRoute] SystemStateType id)
        {
            var user = await WebAuthenticationHelper.GetCurrentUserAsync(_httpContext, _graphServiceClient);
            if (!user.IsAuthenticated)
            {
                HttpContext.Response.StatusCode = 401;
                return null;
            }
            // The body is read by hand and deserialized with Newtonsoft; the branch is chosen by
            // the Id inside the body.
            using (var reader = new StreamReader(Request.Body))
            {
                var systemState = JsonConvert.DeserializeObject<SystemState>(await reader.ReadToEndAsync());
                // Notification updates need a full admin and are stamped with the editor's UPN and
                // the UTC time before saving.
                if (systemState.Id == SystemStateType.Notifcation)
                {
                    if (!user.IsFullAdmin)
                    {
                        HttpContext.Response.StatusCode = 401;
                        return null;
                    }
                    var usr = await WebAuthenticationHelper.GetCurrentUserAsync(_httpContext, _graphServiceClient);
                    systemState.Message = string.Format("Updated by: {0}, {1}", usr.Upn, DateTime.UtcNow);
                    // The outcome goes only in the status code, 202 when saved and 400 otherwise;
                    // the body is always null.
                    HttpContext.Response.StatusCode = (await Repository.SystemStateSetOrUpdateAsync(systemState))
                         ? 202
                         : 400;
                    return null;
                }
                // Global config is stored as sent once the caller is confirmed as a full admin.
                if (systemState.Id == SystemStateType.GlobalConfig)
                {
                    if (!user.IsFullAdmin)
                    {
                        HttpContext.Response.StatusCode = 401;
                        return null;
                    }
                    HttpContext.Response.StatusCode = (await Repository.SystemStateSetOrUpdateAsync(systemState))
                         ? 202
                         : 400;
                    return null;
                }
                // Any other state type in the body is rejected with 400.
                HttpContext.Response.StatusCode = 400;
                return null;
            }
        }
    }
}
