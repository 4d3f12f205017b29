/*
 * Sends authorized requests under /Pages to the app's catch-all action. The same access check that
 * AppController applies runs first, and users who fail it are redirected to Account/AccessDenied.
 * Deep links into /Pages therefore always end at the single-page app's entry point rather than at
 * a specific file.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Microsoft.Graph;
using Microsoft.Identity.Web;
using Portal.Models;

namespace Portal.Controllers
{
    [Authorize]
    [AuthorizeForScopes(ScopeKeySection = "DownstreamApi:Scopes")]
    [Route("[controller]")]
	public class PagesController : Controller
	{
        private ILogger<DataController> _logger;
        private IHttpContextAccessor _httpContext;
        private readonly GraphServiceClient _graphServiceClient;

        public PagesController(ILogger<DataController> logger, IHttpContextAccessor httpContextAccessor, GraphServiceClient graphServiceClient)
		{
			_logger = logger;
			_httpContext = httpContextAccessor;
			_graphServiceClient = graphServiceClient;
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
			// The captured url is dropped and no route values are passed, so App/CatchAll receives
			// an empty url and serves /app/index.html.
			return RedirectToAction("CatchAll", "App");
        }
        #endregion
    }
}
