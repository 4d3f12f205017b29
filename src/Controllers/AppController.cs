/*
 * Serves the single-page app's static files to authorized users who hold the scopes configured
 * under DownstreamApi:Scopes. CatchAll matches the root and every other path. It first asks
 * WebAuthenticationHelper, using the Graph client, whether the user has access, and sends users
 * who fail to Account/AccessDenied. It then maps the request to a file under the web root's /app
 * folder, falling back to index.html for empty or unknown page routes. Finally it picks a content
 * type from the file extension and returns the file with a cache header.
 */
using System;
using System.Security.Principal;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Primitives;
using Microsoft.Graph;
using Microsoft.Identity.Web;
using Newtonsoft.Json.Linq;
using Portal.Models;

namespace Portal.Controllers
{
    [Authorize]
    [AuthorizeForScopes(ScopeKeySection = "DownstreamApi:Scopes")]
    [Route("")]
    [Route("[controller]")]
	public class AppController : Controller
	{
        private ILogger<DataController> _logger;
        private IHttpContextAccessor _httpContext;
        private readonly GraphServiceClient _graphServiceClient;
        private readonly IWebHostEnvironment _environment;

        public AppController(ILogger<DataController> logger, IHttpContextAccessor httpContextAccessor, GraphServiceClient graphServiceClient, IWebHostEnvironment environment)
		{
			_logger = logger;
			_httpContext = httpContextAccessor;
			_graphServiceClient = graphServiceClient;
			_environment = environment;
		}

        #region Angular Routing 
        [HttpGet("{*url}")]
        [Route("")]
        public async Task<IActionResult> CatchAll([FromRoute]string url)
        {
            bool hasAccess = await WebAuthenticationHelper.IsUserAuthenticatedAsync(_httpContext, _graphServiceClient);
            if (!hasAccess)
            {
                return RedirectToAction("AccessDenied", "Account");
            }

			if (string.IsNullOrEmpty(url))
			{
				url = "/app/index.html";
			}
			else
			{
				// The route value is only used to tell the root from other paths; the file path
				// comes from the full request path. The case-sensitive replace maps
				// /App/pages/home to /app/pages/home.
				url = Request.Path.ToString().Replace(@"/App/", "/app/");
			}
            
            // Unknown client-side page routes fall back to index.html so the single-page app can
            // route them itself. The path is looked up in the web root, where File serves it from.
            if (url.StartsWith("/app/pages/") && !_environment.WebRootFileProvider.GetFileInfo(url).Exists)
            {
                url = "/app/index.html";
            }

            var provider = new FileExtensionContentTypeProvider();

            // Unknown or missing extensions make the lookup fail, so such files are sent as
            // generic binary.
            if (!provider.TryGetContentType(url, out string contentType))
            {
                contentType = "application/octet-stream";
            }
            
            // max-age is in seconds, so 1440 lets browsers and shared caches reuse the response
            // for 24 minutes.
            Response.Headers.Add("Cache-Control", "public, max-age=1440");
            return File(url, contentType);
        }
        #endregion
    }
}
