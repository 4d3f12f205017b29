/*
 * Handles sign-in and sign-out against OpenID Connect with cookie authentication, and serves
 * static HTML pages for the signed-out, access-denied and error states. SignIn issues a challenge
 * that returns the user to the app's catch-all action once authenticated. SignOut ends both the
 * local cookie and the identity-provider session, and the identity service then sends the browser
 * back to SignedOut. Most actions clear the server-side session first, so session data does not
 * carry across a change of identity.
 */
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authentication.OpenIdConnect;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Microsoft.Graph;

namespace Portal.Controllers
{
	
	[Route("[controller]/[action]")]
	public class AccountController : Controller
	{
        private readonly ILogger<DataController> _logger;
        private readonly IHttpContextAccessor _httpContext;
        private readonly GraphServiceClient _graphServiceClient;

        public AccountController(ILogger<DataController> logger, IHttpContextAccessor httpContextAccessor, GraphServiceClient graphServiceClient)
        {
            _logger = logger;
            _httpContext = httpContextAccessor;
            _graphServiceClient = graphServiceClient;
        }

        [HttpGet()]
        public IActionResult SignIn()
        {
            // This is a relative path to App/CatchAll. The challenge below stores it as the place
            // to land after a successful sign-in.
            string callBackUrl = Url.Action("CatchAll", "App");
            _httpContext.HttpContext.Session.Clear();

            return Challenge(new AuthenticationProperties { RedirectUri = callBackUrl }, OpenIdConnectDefaults.AuthenticationScheme);
        }

        [HttpGet()]
        public IActionResult SignOut()
        {
            _httpContext.HttpContext.Session.Clear();
            string callbackUrl;

            // Passing the scheme makes Url.Action return an absolute URL, which the identity
            // service can redirect back to from its own host.
            callbackUrl = Url.Action(nameof(SignedOut), "Account", values: null, protocol: Request.Scheme);

            // Signing out of both schemes removes the local auth cookie and also ends the session
            // at the identity provider. Without the second scheme, the next challenge could sign
            // the user straight back in.
            return
                SignOut(
                    new AuthenticationProperties { RedirectUri = callbackUrl },
                    CookieAuthenticationDefaults.AuthenticationScheme,
                    OpenIdConnectDefaults.AuthenticationScheme);
        }
        
        [HttpGet()]
        public IActionResult SignedOut()
        {
            // A still-authenticated user goes back to the app; otherwise the signed-out page ends
            // the sign-out here, as the identity service redirects back to this action.
            if (User.Identity.IsAuthenticated)
            {
                return RedirectToAction("CatchAll", "App");
            }

            // A path starting with "/" is resolved against the web root, so these pages are plain
            // static files served without a view.
            return File("/ErrorPages/SignedOut.html", "text/html");
        }
        
        [HttpGet()]
        public IActionResult AccessDenied()
        {
            _httpContext.HttpContext.Session.Clear();
            return File("/ErrorPages/AccessDenied.html", "text/html");
        }
        
        [HttpGet()]
        public IActionResult Error()
        {
            _httpContext.HttpContext.Session.Clear();
            return File("/ErrorPages/Error.html", "text/html");
        }
    }
}
