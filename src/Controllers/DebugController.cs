/*
 * Provides two diagnostic GET endpoints under the controller's route. The auth endpoint gathers
 * the caller's group claims, Graph profile, organization and memberships, and renders them as one
 * plain-text report together with the helper's user object and the configured endpoints. The ws
 * endpoint lists the host and connection pairs held by the injected NotificationsMessageHandler,
 * but returns them only to a caller the helper marks as full admin. Both endpoints rely on the
 * constructor-injected HTTP context accessor and Graph client.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Portal.Models;
using Microsoft.Graph;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Identity.Client;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.AspNetCore.Authentication.OpenIdConnect;
using Microsoft.IdentityModel.Protocols.OpenIdConnect;
using Microsoft.IdentityModel.Protocols;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.Identity.Web;
using Microsoft.Identity.Abstractions;
using Azure.Identity;
using Azure.ResourceManager;
using Microsoft.Graph.Applications.Item.SetVerifiedPublisher;
using System.Net.WebSockets;
using System.Net.Http.Headers;
using System.Collections.Immutable;
using static Portal.Models.WebAuthenticationHelper;
using System.Collections.Concurrent;
using static System.Net.WebRequestMethods;
using Newtonsoft.Json;
using Microsoft.Graph.Models;
using Microsoft.IdentityModel.Abstractions;

namespace Portal.Controllers
{
    /// <summary>
    /// Scopes for the consent challenge come from the DownstreamApi:Scopes setting, which the auth
    /// report also prints at its end.
    /// </summary>
    [AuthorizeForScopes(ScopeKeySection = "DownstreamApi:Scopes")]
    [Authorize]
    [Route("[controller]")]
    [ApiController]
    public class DebugController : ControllerBase
    {
        /// <summary>
        /// The type argument makes log entries from this controller carry the DataController
        /// category.
        /// </summary>
        private ILogger<DataController> _logger;
        private readonly IConfiguration _configuration;
        /// <summary>
        /// Assigned in the constructor; null! only satisfies nullable analysis until then.
        /// </summary>
        IHttpContextAccessor _httpContext = null!;
        private readonly NotificationsMessageHandler _notificationsMessageHandler;
        private readonly Microsoft.AspNetCore.Hosting.IWebHostEnvironment _env;
        private readonly GraphServiceClient _graphServiceClient;

        /// <summary>
        /// Every dependency arrives through dependency injection, and none is checked for null
        /// here.
        /// </summary>
        public DebugController(ILogger<DataController> logger, IConfiguration configuration, IHttpContextAccessor httpContextAccessor, Microsoft.AspNetCore.Hosting.IWebHostEnvironment hostingEnvironment, GraphServiceClient graphServiceClient, NotificationsMessageHandler notificationsMessageHandler)
        {
            _logger = logger;
            _configuration = configuration;
            _httpContext = httpContextAccessor;
            _env = hostingEnvironment;
            _graphServiceClient = graphServiceClient;
            _notificationsMessageHandler = notificationsMessageHandler;
        }

        [HttpGet("auth")]
        public async Task<string> GetAuthTask()
        {
            var groupsUserIsMemberOf = new List<string>();
            string groupsString = "";
            // Each "groups" claim on the signed-in principal is collected; with no such claims the
            // loop body never runs.
            foreach (var group in _httpContext.HttpContext.User.FindAll("groups") ?? new List<System.Security.Claims.Claim>())
            {
                groupsUserIsMemberOf.Add(group.Value);
                groupsString += group.Value + " ";
            }

            // These Graph requests run one after another, and an exception from any of them ends
            // the request before the report is built.
            var currentUser = await _graphServiceClient.Me.GetAsync();
            var currentOrganization = await _graphServiceClient.Organization.GetAsync();
            var memberOf = await _graphServiceClient.Me.MemberOf.GetAsync();
            var organization = "";
            // The callback appends each organization serialized as JSON, and returning true tells
            // the iterator to keep going.
            var iterator = PageIterator<Microsoft.Graph.Models.Organization,Microsoft.Graph.Models.OrganizationCollectionResponse>.CreatePageIterator(_graphServiceClient, currentOrganization,
                        (organizationItem) =>
                        {
                            organization += Newtonsoft.Json.JsonConvert.SerializeObject(organizationItem);
                            return true;
                        }
                        );
            // Iteration follows next-page links until the pages run out, since the callback never
            // returns false.
            await iterator.IterateAsync();

            var user = await WebAuthenticationHelper.GetCurrentUserAsync(_httpContext, _graphServiceClient);
            // Each object is serialized as indented JSON between dashed separators. A
            // configuration key that is absent yields null, which interpolates as an empty value
            // in the last three lines.
            var debugStringWebHelper = $"Showing user details for debugging:\n" +
                $"-------------------------------------------------------------------------------------\n" +
                $"WebAuthenticationHelper User object:\n" +
                $"{Newtonsoft.Json.JsonConvert.SerializeObject(user, Formatting.Indented)}\n" +
                $"-------------------------------------------------------------------------------------\n" +
                $"Graph user ME object:\n" +
                $"{Newtonsoft.Json.JsonConvert.SerializeObject(currentUser, Formatting.Indented)}\n" +
                $"-------------------------------------------------------------------------------------\n" +
                $"Graph organization object:\n" +
                $"{Newtonsoft.Json.JsonConvert.SerializeObject(currentOrganization, Formatting.Indented)}\n" +
                $"-------------------------------------------------------------------------------------\n" +
                $"Graph organization object (un-paged):\n" +
                $"{Newtonsoft.Json.JsonConvert.SerializeObject(memberOf, Formatting.Indented)}\n" +
                $"-------------------------------------------------------------------------------------\n" +
                $"Endpoint AAD instance: {_configuration["AzureAd:Instance"]}:\n" +
                $"Endpoint Graph instance: {_configuration["DownstreamApi:BaseUrl"]}:\n" +
                $"Endpoint Graph scope: {_configuration["DownstreamApi:Scopes"]}:\n";
            return debugStringWebHelper;
        }

        [HttpGet("ws")]
        public async Task<string> GetWebSocketConnectionsTask()
        {
            // The snapshot is taken before the admin check, so it is built even for callers who
            // then receive 401.
            var hostsAndConnections = _notificationsMessageHandler.GetHostsAndConnections();
            string socketsString = "";
            foreach (var host in hostsAndConnections)
            {
                // Each pair becomes its own line; a host "A" with connection "B" adds "\nA  --->
                // B".
                socketsString += $"\n{host.Item1}  ---> {host.Item2}";
            }

            var user = await WebAuthenticationHelper.GetCurrentUserAsync(_httpContext, _graphServiceClient);
            // Being authenticated is not enough here: any caller the helper does not flag as full
            // admin gets 401 and a null body.
            if (!user.IsFullAdmin)
            {
                HttpContext.Response.StatusCode = 401;
                return null;
            }
            // The header and separator precede the accumulated lines, and an empty handler list
            // leaves just those two lines.
            var debugString = $"Showing session hosts and sockets:\n" +
                $"-------------------------------------------------------------------------------------\n" +
                $"{socketsString}";
            return debugString;
        }
    }
}
