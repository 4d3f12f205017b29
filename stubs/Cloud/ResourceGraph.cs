// Stands in for Azure Resource Graph (POST /providers/Microsoft.ResourceGraph/resources). It can't run KQL: it answers
// the subscriptions, resource groups and resources of cloud.json in the queried subscriptions as rows with the common
// columns (id, name, type in lower case, location, resourceGroup, subscriptionId, subscriptionName, tenantId, tags,
// properties, ...), ordered by id. Outside `join (...)` parts, the types compared in `type =~ "..."` / `type == "..."`
// select the rows when there are any, and simple projections such as `Alias=properties.x.y` or `Alias=tostring(name)`
// add their columns. Location filters, mv-expand, strcat/iff names, union branches and the query's ordering are not
// evaluated, so a query for a network's subnets answers the virtual networks.
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

static partial class Cloud
{
    static void MapResourceGraph(WebApplication app)
    {
        app.MapPost("/providers/Microsoft.ResourceGraph/resources", async (HttpRequest request) =>
        {
            if (ArmDenied(request) is { } denied) return denied;
            var body = await JsonNode.ParseAsync(request.Body);
            var subscriptions = body["subscriptions"]?.AsArray().Select(s => (string)s).ToList();
            var query = Regex.Replace((string)body["query"] ?? "", @"\bjoin\b[^(]*\((?>[^()]+|(?<o>\()|(?<-o>\)))*\)", "");
            var types = Regex.Matches(query, @"\btype\s*(?:=~|==)\s*[""']([^""']+)[""']").Select(m => m.Groups[1].Value).ToList();
            var projections = Regex.Matches(query, @"\b(\w+)\s*=\s*(?:to\w+\()?([A-Za-z_][\w.]*)").Where(m => m.Groups[1].Value != m.Groups[2].Value).ToList();
            JsonArray rows;
            lock (Data)
                rows = new JsonArray([.. GraphRows()
                    .Where(r => subscriptions == null || subscriptions.Contains((string)r["subscriptionId"], StringComparer.OrdinalIgnoreCase))
                    .Where(r => types.Count == 0 || types.Contains((string)r["type"], StringComparer.OrdinalIgnoreCase))
                    .OrderBy(r => (string)r["id"], StringComparer.OrdinalIgnoreCase)
                    .Select(r =>
                    {
                        foreach (var p in projections)
                            if (Column(r, p.Groups[2].Value) is { } value) r[p.Groups[1].Value] = value.DeepClone();
                        return r;
                    })]);
            return Json(new JsonObject { ["totalRecords"] = rows.Count, ["count"] = rows.Count, ["resultTruncated"] = "false", ["data"] = rows });
        });
    }

    static IEnumerable<JsonObject> GraphRows()
    {
        foreach (var subscription in Data["subscriptions"].AsArray())
            yield return new JsonObject
            {
                ["id"] = $"/subscriptions/{subscription["subscriptionId"]}", ["name"] = (string)subscription["displayName"], ["type"] = "microsoft.resources/subscriptions",
                ["subscriptionId"] = (string)subscription["subscriptionId"], ["subscriptionName"] = (string)subscription["displayName"], ["tenantId"] = TenantId,
                ["properties"] = new JsonObject { ["state"] = (string)subscription["state"] },
            };
        foreach (var resource in Data["resources"].AsArray())
        {
            var row = resource.DeepClone().AsObject();
            var id = ((string)resource["id"]).Split('/');
            var type = ((string)resource["type"]).ToLowerInvariant();
            row["type"] = type == "microsoft.resources/resourcegroups" ? "microsoft.resources/subscriptions/resourcegroups" : type;
            row["subscriptionId"] = id[2];
            row["subscriptionName"] = (string)Find("subscriptions", "subscriptionId", id[2])?["displayName"];
            row["resourceGroup"] = id[4].ToLowerInvariant();
            row["tenantId"] = TenantId;
            yield return row;
        }
    }

    // The value at a dotted path of a row ("properties.hardwareProfile.vmSize"), or null.
    static JsonNode Column(JsonObject row, string path)
    {
        JsonNode node = row;
        foreach (var key in path.Split('.'))
            node = node is JsonObject o ? o[key] : null;
        return node;
    }
}
