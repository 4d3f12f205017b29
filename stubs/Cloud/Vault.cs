// Stands in for Azure Key Vault secrets: list, get and set, from the "secrets" object of cloud.json (changes stay in memory).
// Without a bearer token it answers 401 with the challenge that the Key Vault client libraries expect.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

static partial class Cloud
{
    static void MapVault(WebApplication app)
    {
        var vault = app.MapGroup("/secrets").AddEndpointFilter(async (context, next) =>
        {
            var request = context.HttpContext.Request;
            if (TryReadToken(request, out _)) return await next(context);
            // The client libraries accept only a resource whose host the vault host is a subdomain of (vault.localhost -> localhost,
            // 127.0.0.1 -> 0.0.1); the scheme "vault" keeps .NET from reading "0.0.1" as the IPv4 address 0.0.0.1.
            var host = request.Host.Host;
            context.HttpContext.Response.Headers.WWWAuthenticate = $"Bearer authorization=\"{Origin(request)}/{TenantId}\", resource=\"vault://{host[(host.IndexOf('.') + 1)..]}\"";
            return Json(new JsonObject { ["error"] = new JsonObject { ["code"] = "Unauthorized", ["message"] = "AKV10000: Request is missing a Bearer or PoP token." } }, 401);
        });

        vault.MapGet("", (HttpRequest request) =>
        {
            lock (Data)
                return Json(new JsonObject { ["value"] = new JsonArray([.. Data["secrets"].AsObject().Select(s => new JsonObject
                    { ["id"] = $"{Origin(request)}/secrets/{s.Key}", ["attributes"] = new JsonObject { ["enabled"] = true } })]), ["nextLink"] = null });
        });

        vault.MapGet("/{name}/{version?}", (HttpRequest request, string name, string version) =>
        {
            lock (Data)
                return Data["secrets"][name]?.ToString() is { } value && (version == null || version == Version(value))
                    ? Secret(request, name, value)
                    : Json(new JsonObject { ["error"] = new JsonObject { ["code"] = "SecretNotFound", ["message"] = $"A secret with (name/id) {name}/{version} was not found in this key vault." } }, 404);
        });

        vault.MapPut("/{name}", async (HttpRequest request, string name) =>
        {
            var value = (await JsonNode.ParseAsync(request.Body))?["value"]?.ToString();
            if (value == null) return Json(new JsonObject { ["error"] = new JsonObject { ["code"] = "BadParameter", ["message"] = "The body needs a value." } }, 400);
            lock (Data) Data["secrets"][name] = value;
            return Secret(request, name, value);
        });
    }

    // A secret's version: derived from its value, so it changes when the value does.
    static string Version(string value) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(value)))[..32];

    static IResult Secret(HttpRequest request, string name, string value) =>
        Json(new JsonObject { ["value"] = value, ["id"] = $"{Origin(request)}/secrets/{name}/{Version(value)}", ["attributes"] = new JsonObject { ["enabled"] = true } });
}
