// Stands in for Azure Resource Manager: tenants, subscriptions, locations, VM sizes, resources (resource groups
// included) read by id or listed by type or as children of a resource, role assignments (list, create, delete) and
// the web site actions restart and sync (recorded on the site as properties.lastRestartUtc / lastSyncUtc). Answers
// come from "subscriptions", "locations", "vmSizes", "resources" and "roleAssignments" of cloud.json (changes stay in
// memory). Every request needs a bearer token of this stand-in and an api-version.
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

static partial class Cloud
{
    const RegexOptions IgnoreCase = RegexOptions.IgnoreCase;
    const string RoleAssignments = "/providers/Microsoft.Authorization/roleAssignments";

    static void MapArm(WebApplication app)
    {
        var arm = app.MapGroup("").AddEndpointFilter(async (context, next) => ArmDenied(context.HttpContext.Request) ?? await next(context));

        arm.MapGet("/tenants", () => Json(List([new JsonObject
        {
            ["id"] = $"/tenants/{TenantId}", ["tenantId"] = TenantId, ["tenantCategory"] = "Home", ["displayName"] = (string)Data["tenant"]["displayName"],
            ["defaultDomain"] = (string)Data["tenant"]["domain"], ["domains"] = new JsonArray((string)Data["tenant"]["domain"]),
        }])));

        arm.MapGet("/subscriptions/{**path}", (HttpRequest request) =>
        {
            lock (Data) return ArmGet(request, request.Path.Value.TrimEnd('/'));
        });

        arm.MapPost("/subscriptions/{**path}", (HttpRequest request) =>
        {
            var action = Regex.Match(request.Path.Value, "^(.*/providers/Microsoft.Web/sites/[^/]+)/(restart|sync)$", IgnoreCase);
            lock (Data)
            {
                if (!action.Success || FindResource(action.Groups[1].Value) is not { } site) return ArmError(404, "ResourceNotFound", $"No action at '{request.Path}'.");
                site["properties"][action.Groups[2].Value.ToLowerInvariant() == "restart" ? "lastRestartUtc" : "lastSyncUtc"] = DateTime.UtcNow.ToString("o");
                return Results.Ok();
            }
        });

        arm.MapPut("/subscriptions/{**path}", async (HttpRequest request) =>
        {
            var body = await JsonNode.ParseAsync(request.Body);
            var target = Regex.Match(request.Path.Value, $"^(.*){RoleAssignments}/([^/]+)$", IgnoreCase);
            // Only role assignments can be created here, and a PUT of any other resource gets 400,
            // while Resource Manager would create or update it.
            if (!target.Success || body?["properties"]?["principalId"] == null) return ArmError(400, "InvalidRequest", "Only role assignments with properties.roleDefinitionId and principalId can be created.");
            var assignment = new JsonObject
            {
                ["name"] = target.Groups[2].Value, ["scope"] = target.Groups[1].Value, ["principalId"] = (string)body["properties"]["principalId"],
                ["principalType"] = (string)body["properties"]["principalType"] ?? "ServicePrincipal",
                ["roleDefinitionId"] = ((string)body["properties"]["roleDefinitionId"]).Split('/').Last(),
            };
            lock (Data)
            {
                Data["roleAssignments"].AsArray().Remove(Find("roleAssignments", "name", target.Groups[2].Value));
                Data["roleAssignments"].AsArray().Add(assignment);
                return Json(RoleAssignment(assignment), 201);
            }
        });

        arm.MapDelete("/subscriptions/{**path}", (HttpRequest request) =>
        {
            var name = Regex.Match(request.Path.Value, $"{RoleAssignments}/([^/]+)$", IgnoreCase).Groups[1].Value;
            lock (Data)
            {
                if (Find("roleAssignments", "name", name) is not { } assignment) return Results.NoContent();
                Data["roleAssignments"].AsArray().Remove(assignment);
                return Json(RoleAssignment(assignment));
            }
        });
    }

    // The 401 or 400 answer for a request without a valid bearer token or without api-version, else null.
    static IResult ArmDenied(HttpRequest request) =>
        !TryReadToken(request, out _) ? ArmError(401, "AuthenticationFailed", "Authentication failed. The 'Authorization' header is missing or invalid.")
        : string.IsNullOrEmpty(request.Query["api-version"]) ? ArmError(400, "MissingApiVersionParameter", "The api-version query parameter (?api-version=) is required for all requests.")
        : null;

    static IResult ArmGet(HttpRequest request, string path)
    {
        // Every subscription in cloud.json is listed, whoever the token names, while Resource
        // Manager lists only the subscriptions the caller has access to.
        if (path.Equals("/subscriptions", StringComparison.OrdinalIgnoreCase)) return Json(List(Data["subscriptions"].AsArray().Select(Subscription)));
        var subscriptionId = path.Split('/')[2];
        if (Find("subscriptions", "subscriptionId", subscriptionId) is not { } subscription)
            return ArmError(404, "SubscriptionNotFound", $"The subscription '{subscriptionId}' could not be found.");
        if (path.Count(c => c == '/') == 2) return Json(Subscription(subscription));
        if (Regex.IsMatch(path, "^/subscriptions/[^/]+/locations$", IgnoreCase))
            return Json(List(Data["locations"].AsArray().Select(l => new JsonObject
            {
                ["id"] = $"{path}/{l["name"]}", ["name"] = (string)l["name"], ["type"] = "Region", ["displayName"] = (string)l["displayName"],
                ["regionalDisplayName"] = (string)l["regionalDisplayName"], ["metadata"] = new JsonObject { ["regionType"] = "Physical", ["geographyGroup"] = (string)l["geographyGroup"] },
            })));
        var vmSizes = Regex.Match(path, "^/subscriptions/[^/]+/providers/Microsoft.Compute/locations/([^/]+)/vmSizes$", IgnoreCase);
        if (vmSizes.Success)
            return Json(List(Data["vmSizes"].AsArray()
                .Where(s => s["locations"]?.AsArray().Any(l => string.Equals((string)l, vmSizes.Groups[1].Value, StringComparison.OrdinalIgnoreCase)) ?? true)
                .Select(s => { var size = s.DeepClone().AsObject(); size.Remove("locations"); return size; })));
        var assignments = Regex.Match(path, $"^(.*){RoleAssignments}$", IgnoreCase);
        if (assignments.Success)
        {
            // Assignments at, above and below the scope; $filter=assignedTo('{id}') keeps those of that principal.
            var scope = assignments.Groups[1].Value;
            // Only assignedTo(...) is read from $filter, so atScope() or principalId eq '...',
            // which Resource Manager applies, are ignored and such a query gets every assignment
            // at, above and below the scope.
            var principal = Regex.Match(request.Query["$filter"].ToString(), @"assignedTo\('([^']*)'\)").Groups[1].Value;
            return Json(List(Data["roleAssignments"].AsArray()
                .Where(a => scope.StartsWith((string)a["scope"], StringComparison.OrdinalIgnoreCase) || ((string)a["scope"]).StartsWith(scope, StringComparison.OrdinalIgnoreCase))
                .Where(a => principal == "" || string.Equals((string)a["principalId"], principal, StringComparison.OrdinalIgnoreCase))
                .Select(RoleAssignment)));
        }
        if (FindResource(path) is { } resource) return Json(Present(request, resource));
        // An odd number of segments names a collection: the resources listed directly under it, or of that type in the subscription.
        if (path.Split('/', StringSplitOptions.RemoveEmptyEntries).Length % 2 == 1)
            return Json(List(Data["resources"].AsArray().Where(r => InCollection((string)r["id"], path)).Select(r => Present(request, r.AsObject()))));
        return ArmError(404, "ResourceNotFound", $"The Resource '{path}' was not found.");
    }

    static bool InCollection(string id, string path)
    {
        var collection = id[..id.LastIndexOf('/')];
        return string.Equals(collection, path, StringComparison.OrdinalIgnoreCase)
            || string.Equals(Regex.Replace(collection, "/resourceGroups/[^/]+", "", IgnoreCase), path, StringComparison.OrdinalIgnoreCase);
    }

    static JsonObject FindResource(string id) => Find("resources", "id", id);

    // A resource as Resource Manager answers it: a storage account gets its file endpoint on this stand-in (path style,
    // as for an IP address host), and a share its usage only when asked with $expand=stats.
    static JsonObject Present(HttpRequest request, JsonObject resource)
    {
        var answer = resource.DeepClone().AsObject();
        var type = (string)resource["type"];
        if (string.Equals(type, "Microsoft.Storage/storageAccounts", StringComparison.OrdinalIgnoreCase))
            answer["properties"]["primaryEndpoints"] = new JsonObject { ["file"] = $"{request.Scheme}://127.0.0.1:{request.Host.Port}/{resource["name"]}/" };
        if (type.EndsWith("/fileServices/shares", StringComparison.OrdinalIgnoreCase) && request.Query["$expand"] != "stats")
            answer["properties"].AsObject().Remove("shareUsageBytes");
        return answer;
    }

    static JsonObject Subscription(JsonNode subscription) => new()
    {
        ["id"] = $"/subscriptions/{subscription["subscriptionId"]}", ["subscriptionId"] = (string)subscription["subscriptionId"], ["tenantId"] = TenantId,
        ["displayName"] = (string)subscription["displayName"], ["state"] = (string)subscription["state"], ["authorizationSource"] = "RoleBased",
        ["subscriptionPolicies"] = new JsonObject { ["locationPlacementId"] = "Public_2014-09-01", ["quotaId"] = "PayAsYouGo_2014-09-01", ["spendingLimit"] = "Off" },
    };

    static JsonObject RoleAssignment(JsonNode assignment) => new()
    {
        ["id"] = $"{assignment["scope"]}{RoleAssignments}/{assignment["name"]}", ["name"] = (string)assignment["name"], ["type"] = "Microsoft.Authorization/roleAssignments",
        ["properties"] = new JsonObject
        {
            ["roleDefinitionId"] = $"/subscriptions/{((string)assignment["scope"]).Split('/')[2]}/providers/Microsoft.Authorization/roleDefinitions/{assignment["roleDefinitionId"]}",
            ["principalId"] = (string)assignment["principalId"], ["principalType"] = (string)assignment["principalType"], ["scope"] = (string)assignment["scope"],
        },
    };

    /// <summary>
    /// Each list comes back whole in value with no nextLink, while Resource Manager may split a
    /// long list into pages.
    /// </summary>
    static JsonObject List(IEnumerable<JsonNode> items) => new() { ["value"] = new JsonArray([.. items]) };

    static IResult ArmError(int status, string code, string message) =>
        Json(new JsonObject { ["error"] = new JsonObject { ["code"] = code, ["message"] = message } }, status);
}
