// Stands in for the portal's update feed (version.json) and for a WinGet REST package source,
// both answered from the "update" and "packages" sections of the data file.
using System.Text.Json.Nodes;

static partial class Cloud
{
    static void MapFeeds(WebApplication app)
    {
        app.MapGet("/deployment/version.json", () => Json(Data["update"].AsObject()));

        // WinGet REST source search: an optional Query.KeyWord matches package id or name.
        app.MapPost("/winget/manifestSearch", async (HttpRequest request) =>
        {
            var search = await JsonNode.ParseAsync(request.Body);
            var keyword = (string)search?["Query"]?["KeyWord"] ?? "";
            var data = new JsonArray(Data["packages"].AsArray()
                .Where(p => ((string)p["id"]).Contains(keyword, StringComparison.OrdinalIgnoreCase) || ((string)p["name"]).Contains(keyword, StringComparison.OrdinalIgnoreCase))
                .OrderBy(p => (string)p["id"])
                .Select(p => (JsonNode)new JsonObject
                {
                    ["PackageIdentifier"] = (string)p["id"],
                    ["PackageName"] = (string)p["name"],
                    ["Publisher"] = (string)p["publisher"],
                    ["Versions"] = new JsonArray(p["versions"].AsArray().Select(v => (JsonNode)new JsonObject { ["PackageVersion"] = (string)v }).ToArray())
                }).ToArray());
            return Json(new JsonObject { ["Data"] = data });
        });
    }
}
