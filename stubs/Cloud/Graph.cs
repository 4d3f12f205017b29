// Stands in for Microsoft Graph v1.0: /me, /me/memberOf, /organization and /applications, answered from cloud.json
// for the caller named by the bearer token's oid.
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

static partial class Cloud
{
    static void MapGraph(WebApplication app)
    {
        var graph = app.MapGroup("/v1.0").AddEndpointFilter(async (context, next) =>
            TryReadToken(context.HttpContext.Request, out _) ? await next(context) : GraphError(401, "InvalidAuthenticationToken", "Access token is missing or invalid."));

        // mail repeats the UPN here, while Graph answers the user's own mail attribute, which may
        // differ or be null.
        graph.MapGet("/me", (HttpRequest request) => Me(request) is { } user
            ? Json(new JsonObject
            {
                ["@odata.context"] = $"{Origin(request)}/v1.0/$metadata#users/$entity", ["id"] = (string)user["oid"], ["displayName"] = DisplayName(user),
                ["givenName"] = (string)user["givenName"], ["surname"] = (string)user["surname"], ["userPrincipalName"] = (string)user["upn"], ["mail"] = (string)user["upn"],
            })
            : GraphError(404, "Request_ResourceNotFound", "The token's oid is no user of the directory."));

        // Only the groups named on the user are listed, while Graph's memberOf also holds
        // directory roles and administrative units.
        graph.MapGet("/me/memberOf", (HttpRequest request) => Me(request) is { } user
            ? Collection(request, "directoryObjects", (user["groups"]?.AsArray() ?? []).Select(id => Find("groups", "id", (string)id)).Where(g => g != null)
                .Select(g => new JsonObject { ["@odata.type"] = "#microsoft.graph.group", ["id"] = (string)g["id"], ["displayName"] = (string)g["displayName"] }))
            : GraphError(404, "Request_ResourceNotFound", "The token's oid is no user of the directory."));

        graph.MapGet("/organization", (HttpRequest request) => Collection(request, "organization", [new JsonObject
        {
            ["id"] = TenantId, ["displayName"] = (string)Data["tenant"]["displayName"],
            ["verifiedDomains"] = new JsonArray(new JsonObject { ["name"] = (string)Data["tenant"]["domain"], ["isDefault"] = true, ["isInitial"] = true, ["type"] = "Managed" }),
        }]));

        // Supports the one filter the portal sends: $filter=appId eq '<client id>'. A client's secret ends at its "secretEndDateTime", else in a year.
        graph.MapGet("/applications", (HttpRequest request) =>
        {
            var appId = Regex.Match(request.Query["$filter"].ToString(), @"appId eq '([^']*)'", RegexOptions.IgnoreCase);
            // The application's id is its client id here, while Graph gives each application an
            // object id of its own, apart from appId.
            return Collection(request, "applications", Data["clients"].AsArray()
                .Where(c => !appId.Success || string.Equals((string)c["clientId"], appId.Groups[1].Value, StringComparison.OrdinalIgnoreCase))
                .Select(c => new JsonObject
                {
                    ["id"] = (string)c["clientId"], ["appId"] = (string)c["clientId"], ["displayName"] = (string)c["name"],
                    ["passwordCredentials"] = new JsonArray(new JsonObject { ["endDateTime"] = (string)c["secretEndDateTime"] ?? DateTimeOffset.UtcNow.AddYears(1).ToString("o") }),
                }));
        });
    }

    // The directory user named by the bearer token's oid, or null.
    static JsonObject Me(HttpRequest request) => TryReadToken(request, out var claims) ? Find("users", "oid", (string)claims["oid"]) : null;

    static IResult Collection(HttpRequest request, string entitySet, IEnumerable<JsonObject> items) =>
        Json(new JsonObject { ["@odata.context"] = $"{Origin(request)}/v1.0/$metadata#{entitySet}", ["value"] = new JsonArray([.. items]) });

    static IResult GraphError(int status, string code, string message) =>
        Json(new JsonObject { ["error"] = new JsonObject { ["code"] = code, ["message"] = message } }, status);
}
