// Stands in for the cloud services the portal calls: Entra ID sign-in, Microsoft Graph, Resource Manager, Key Vault,
// managed identity, storage, the update feed. One minimal-API program on https://localhost:5443 (or --urls).
// Each file adds its endpoints as a method `static void MapXxx(WebApplication app)` of the partial class Cloud;
// Main calls every such method. All answers are computed from Data (cloud.json).
using System.Reflection;
using System.Text.Json.Nodes;

static partial class Cloud
{
    // The stand-in's data, kept in memory and shared by all endpoints; lock it while changing it.
    public static JsonObject Data;

    static void Main(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.WebHost.UseUrls(builder.Configuration["urls"] ?? "https://localhost:5443");
        var app = builder.Build();
        Data = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "cloud.json"))).AsObject();
        foreach (var map in typeof(Cloud).GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
            if (map.Name.StartsWith("Map") && map.GetParameters() is [{ ParameterType: var type }] && type == typeof(WebApplication))
                map.Invoke(null, [app]);
        app.Run();
    }

    // The scheme, host and port this request was sent to, e.g. https://localhost:5443.
    public static string Origin(HttpRequest request) => $"{request.Scheme}://{request.Host}";

    public static string TenantId => (string)Data["tenant"]["id"];

    // The first element of the array Data[list] whose property key equals value (ignoring case), or null.
    public static JsonObject Find(string list, string key, string value) =>
        Data[list].AsArray().FirstOrDefault(n => value != null && string.Equals((string)n[key], value, StringComparison.OrdinalIgnoreCase))?.AsObject();

    public static IResult Json(JsonObject body, int status = 200) => Results.Json(body, statusCode: status);
}
