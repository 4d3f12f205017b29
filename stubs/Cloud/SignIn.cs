// Stands in for Entra ID sign-in (OpenID Connect v2: discovery, keys, authorize with the directory's users as
// one-click choices, token for authorization_code / refresh_token / client_credentials, logout) and for the
// App Service managed identity endpoint (/msi/token). Users and clients come from cloud.json. A browser that signs in
// gets a session cookie; logout returns to the application only when it ended such a session.
using System.Buffers.Text;
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.WebUtilities;

static partial class Cloud
{
    // What an authorization code or a refresh token stands for.
    record Grant(string Oid, string ClientId, string Nonce, string Scope);

    static readonly ConcurrentDictionary<string, Grant> Codes = new(), RefreshTokens = new();
    // The browsers' sign-in sessions: the value of their session cookie, and the user's oid.
    static readonly ConcurrentDictionary<string, string> Sessions = new();
    const string SessionCookie = "standin-session";
    static readonly string[] OidcScopes = ["openid", "profile", "offline_access", "email"];

    static void MapSignIn(WebApplication app)
    {
        var oidc = app.MapGroup("/{tenant}").AddEndpointFilter(async (context, next) =>
            (string)context.HttpContext.GetRouteValue("tenant") is var t && (t is "common" or "organizations" || t == TenantId || t == (string)Data["tenant"]["domain"])
                ? await next(context) : Results.NotFound());

        oidc.MapGet("/v2.0/.well-known/openid-configuration", (HttpRequest request, string tenant) =>
        {
            string root = $"{Origin(request)}/{tenant}";
            return Json(new JsonObject
            {
                ["issuer"] = Issuer(request), ["authorization_endpoint"] = $"{root}/oauth2/v2.0/authorize", ["token_endpoint"] = $"{root}/oauth2/v2.0/token",
                ["end_session_endpoint"] = $"{root}/oauth2/v2.0/logout", ["jwks_uri"] = $"{root}/discovery/v2.0/keys",
                ["response_types_supported"] = new JsonArray("code", "id_token", "code id_token"), ["response_modes_supported"] = new JsonArray("form_post"),
                ["grant_types_supported"] = new JsonArray("authorization_code", "refresh_token", "client_credentials"),
                ["subject_types_supported"] = new JsonArray("public"), ["id_token_signing_alg_values_supported"] = new JsonArray("RS256"),
                ["scopes_supported"] = new JsonArray("openid", "profile", "email", "offline_access"),
                ["token_endpoint_auth_methods_supported"] = new JsonArray("client_secret_post"), ["code_challenge_methods_supported"] = new JsonArray("plain", "S256"),
                ["claims_supported"] = new JsonArray("sub", "iss", "aud", "exp", "iat", "nbf", "nonce", "name", "preferred_username", "oid", "tid"),
            });
        });

        oidc.MapGet("/discovery/v2.0/keys", () => Json(Jwks()));

        // Any redirect_uri is accepted for a known client, unlike Entra ID, which rejects one not
        // registered for the app. response_type, response_mode and any code_challenge are ignored,
        // so the reply is always a form post of a code.
        oidc.MapGet("/oauth2/v2.0/authorize", (HttpRequest request) =>
        {
            var query = request.Query;
            var client = Find("clients", "clientId", query["client_id"]);
            if (client == null || string.IsNullOrEmpty(query["redirect_uri"])) return Results.BadRequest("Unknown client_id or no redirect_uri.");
            var user = Find("users", "oid", query["user"]);
            if (user == null)
            {
                var choices = string.Concat(Data["users"].AsArray().Select(u =>
                    $"<li><a href=\"{H(request.Path + request.QueryString.Add("user", (string)u["oid"]))}\">{H(DisplayName(u))} ({H((string)u["upn"])})</a></li>"));
                return Results.Content($"<!DOCTYPE html><html><head><title>Sign in</title></head><body><h1>{H((string)Data["tenant"]["displayName"])}</h1>" +
                    $"<p>Sign in to {H((string)client["name"])} as:</p><ul>{choices}</ul></body></html>", "text/html");
            }
            var code = NewSecret();
            // Codes here never expire and keep no PKCE challenge or redirect_uri, so the token
            // request checks neither. Entra ID codes are short-lived and bound to both.
            Codes[code] = new Grant((string)user["oid"], (string)client["clientId"], query["nonce"], query["scope"]);
            var session = NewSecret();
            Sessions[session] = (string)user["oid"];
            request.HttpContext.Response.Cookies.Append(SessionCookie, session, new CookieOptions { HttpOnly = true, Secure = true });
            return Results.Content($"<!DOCTYPE html><html><body onload=\"document.forms[0].submit()\"><form method=\"post\" action=\"{H(query["redirect_uri"])}\">" +
                $"<input type=\"hidden\" name=\"code\" value=\"{code}\"><input type=\"hidden\" name=\"state\" value=\"{H(query["state"])}\">" +
                "<noscript><button>Continue</button></noscript></form></body></html>", "text/html");
        });

        oidc.MapPost("/oauth2/v2.0/token", async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            string grantType = form["grant_type"], secret = form["client_secret"], scope = form["scope"];
            var client = Find("clients", "clientId", form["client_id"]);
            if (client == null || (secret != null || grantType == "client_credentials") && secret != (string)client["secret"])
                return Json(new JsonObject { ["error"] = "invalid_client", ["error_description"] = "Unknown client or wrong client secret." }, 401);
            var clientId = (string)client["clientId"];
            if (grantType == "client_credentials")
                return Json(new JsonObject { ["token_type"] = "Bearer", ["expires_in"] = 3600, ["ext_expires_in"] = 3600,
                    ["access_token"] = AppToken(request, Resource(request, scope), client) });

            string refreshToken = form["refresh_token"];
            Grant grant = null;
            // The refresh token issued with a code comes back unchanged on every refresh and never
            // expires, whereas Entra ID returns a new refresh token each time one is redeemed.
            if (grantType == "authorization_code" && Codes.TryRemove((string)form["code"] ?? "", out grant)) RefreshTokens[refreshToken = NewSecret()] = grant with { Nonce = null };
            else if (grantType != "refresh_token" || !RefreshTokens.TryGetValue(refreshToken ?? "", out grant)) grant = null;
            var user = grant?.ClientId == clientId ? Find("users", "oid", grant.Oid) : null;
            if (user == null) return Json(new JsonObject { ["error"] = "invalid_grant", ["error_description"] = "Unknown or used code or refresh token." }, 400);

            scope = string.IsNullOrEmpty(scope) ? grant.Scope ?? "" : scope;
            var idClaims = UserClaims(user);
            if (grant.Nonce != null) idClaims["nonce"] = grant.Nonce;
            var accessClaims = UserClaims(user);
            accessClaims["scp"] = string.Join(' ', ApiScopes(scope).Select(s => s[(s.LastIndexOf('/') + 1)..]));
            accessClaims["appid"] = clientId; accessClaims["azp"] = clientId;
            return Json(new JsonObject
            {
                ["token_type"] = "Bearer", ["scope"] = scope, ["expires_in"] = 3600, ["ext_expires_in"] = 3600,
                ["access_token"] = Token(request, Resource(request, scope), accessClaims), ["refresh_token"] = refreshToken,
                ["id_token"] = Token(request, clientId, idClaims),
                ["client_info"] = Base64Url.EncodeToString(Encoding.UTF8.GetBytes(new JsonObject { ["uid"] = grant.Oid, ["utid"] = TenantId }.ToJsonString())),
            });
        });

        oidc.MapGet("/oauth2/v2.0/logout", (HttpRequest request) =>
        {
            string to = request.Query["post_logout_redirect_uri"], state = request.Query["state"];
            var ended = request.Cookies.TryGetValue(SessionCookie, out var session) && Sessions.TryRemove(session, out _);
            request.HttpContext.Response.Cookies.Delete(SessionCookie);
            if (!ended || string.IsNullOrEmpty(to))
                return Results.Content("<!DOCTYPE html><html><head><title>Signed out</title></head><body><p>Signed out.</p></body></html>", "text/html");
            // Any post_logout_redirect_uri is followed, unlike Entra ID, which requires it to be
            // registered for the app.
            return Results.Redirect(state == null ? to : QueryHelpers.AddQueryString(to, "state", state));
        });

        // App Service style managed identity: the identity is the client named by client_id, else the first client (the portal's).
        app.MapGet("/msi/token", (HttpRequest request) =>
        {
            string resource = request.Query["resource"];
            var client = Find("clients", "clientId", (string)request.Query["client_id"] ?? (string)Data["clients"][0]["clientId"]);
            // Any non-empty X-IDENTITY-HEADER passes and no api-version is asked for, whereas App
            // Service requires the header to equal its IDENTITY_HEADER secret and requires an
            // api-version parameter.
            if (string.IsNullOrEmpty(request.Headers["X-IDENTITY-HEADER"]) || string.IsNullOrEmpty(resource) || client == null)
                return Json(new JsonObject { ["error"] = "invalid_request", ["error_description"] = "Needs header X-IDENTITY-HEADER, resource and a known client_id." }, 400);
            return Json(new JsonObject
            {
                ["access_token"] = AppToken(request, resource, client), ["expires_on"] = (DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 3600).ToString(),
                ["resource"] = resource, ["token_type"] = "Bearer", ["client_id"] = (string)client["clientId"],
            });
        });
    }

    static string Issuer(HttpRequest request) => $"{Origin(request)}/{TenantId}/v2.0";

    static string NewSecret() => Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(32));

    static string H(string text) => WebUtility.HtmlEncode(text);

    static string DisplayName(JsonNode user) => $"{user["givenName"]} {user["surname"]}";

    // The requested scopes that name an API, not OpenID Connect.
    static IEnumerable<string> ApiScopes(string scope) => (scope ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries).Where(s => !OidcScopes.Contains(s));

    // The API a scope list is for: the app ID URI of its first API scope ("https://host/User.Read" -> "https://host");
    // a bare scope such as "User.Read" is for Graph, which this stand-in serves.
    static string Resource(HttpRequest request, string scope)
    {
        var first = ApiScopes(scope).FirstOrDefault() ?? "";
        int slash = first.LastIndexOf('/');
        return first.Contains("://") && slash > first.IndexOf("://") + 2 ? first[..slash] : Origin(request);
    }

    static JsonObject UserClaims(JsonObject user) => new()
    {
        ["oid"] = (string)user["oid"], ["sub"] = (string)user["oid"], ["name"] = DisplayName(user),
        ["preferred_username"] = (string)user["upn"], ["upn"] = (string)user["upn"],
    };

    // An access token for a client acting as itself (client credentials, managed identity).
    static string AppToken(HttpRequest request, string audience, JsonObject client)
    {
        var id = (string)client["clientId"];
        return Token(request, audience, new JsonObject { ["oid"] = id, ["sub"] = id, ["appid"] = id, ["azp"] = id, ["idtyp"] = "app" });
    }

    // A signed JWT for audience with the standard claims, valid for an hour, plus the given claims.
    static string Token(HttpRequest request, string audience, JsonObject claims)
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        claims["aud"] = audience; claims["iss"] = Issuer(request); claims["tid"] = TenantId; claims["ver"] = "2.0";
        claims["iat"] = now; claims["nbf"] = now; claims["exp"] = now + 3600;
        return Sign(claims);
    }
}
