/*
 * Serves fixed files from the web root's Helpers folder: an agent zip, a third-party notice and a
 * logo. Each action clears the session before returning its file with a hard-coded content type.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;

namespace Portal.Controllers
{
    [Route("[controller]/[action]")]
    public class DownloadController : Controller
    {
        private IHttpContextAccessor _httpContext;

        public DownloadController( IHttpContextAccessor httpContextAccessor)
        {
            _httpContext = httpContextAccessor;
        }

        [HttpGet()]
        public IActionResult HydraAgent()
        {
            _httpContext.HttpContext.Session.Clear();
            return File("/Helpers/HydraAgent.zip", "application/zip");
        }

        [HttpGet()]
        public IActionResult ThirdPartyNotice()
        {
            _httpContext.HttpContext.Session.Clear();
            return File("/Helpers/Third Party Notices.txt", "text/plain");
        }

        [HttpGet]
        [ActionName("HydraMessageLogo.png")]
        public IActionResult HydraMessageLogo()
        {
            _httpContext.HttpContext.Session.Clear();
            return File("/Helpers/HydraMessageLogo.png", "image/png");
        }
    }
}
