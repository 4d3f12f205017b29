/*
 * Serves WinGet package data through the data controller, but only to an authenticated caller. It
 * resolves the current user through WebAuthenticationHelper using the HTTP context accessor and
 * Graph client. When that user is not authenticated it answers 401 with a null body; otherwise it
 * returns whatever Winget.GetWinGetPackages produces.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IdentityModel.Tokens.Jwt;
using System.Net.Http.Headers;
using System.Net.WebSockets;
using System.Threading.Tasks;
using Azure;
using Azure.Identity;
using Azure.ResourceManager;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Identity.Abstractions;
using Microsoft.Identity.Client;
using Microsoft.Identity.Web;
using Portal.Models;
using static Portal.Models.WebAuthenticationHelper;

namespace Portal.Controllers
{
    public partial class DataController : ControllerBase
    {
        [HttpGet("winget_packages")]
        public async Task<IEnumerable<Winget.WinGetAppType.App>> GetWinGetListTask()
        {
            var user = await WebAuthenticationHelper.GetCurrentUserAsync(_httpContext, _graphServiceClient);
            if (!user.IsAuthenticated)
            {
                // The status is set on the response before returning, so the null result goes out
                // with 401 instead of a success code.
                HttpContext.Response.StatusCode = 401;
                return null;
            }

            return await Winget.GetWinGetPackages();
        }
    }
}
