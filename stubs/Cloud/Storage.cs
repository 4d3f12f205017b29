// Stands in for the Azure Files service of the storage accounts in cloud.json's "resources": listing and force-closing
// the open handles of a share ("fileHandles"; closed handles are removed from memory). URLs are path style, as for a
// host given by IP address: https://127.0.0.1:<port>/<account>/<share>/<path>?comp=listhandles|forceclosehandles.
// Requests need a bearer token of this stand-in and, as with OAuth on Azure Files, x-ms-file-request-intent: backup.
using System.Text.Json.Nodes;
using System.Xml.Linq;

static partial class Cloud
{
    static void MapStorage(WebApplication app)
    {
        app.MapMethods("/{account}/{share}/{**path}", ["GET", "PUT"], (HttpRequest request, HttpResponse response, string account, string share, string path) =>
        {
            path = (path ?? "").Trim('/');
            lock (Data)
            {
                if (!Data["resources"].AsArray().Any(r => (string)r["type"] == "Microsoft.Storage/storageAccounts" && (string)r["name"] == account))
                    return StorageError(404, "ResourceNotFound", "The specified resource does not exist.");
                if (!TryReadToken(request, out _))
                    return StorageError(401, "InvalidAuthenticationInfo", "Authentication information is not given in the correct format.");
                if (request.Headers["x-ms-file-request-intent"] != "backup")
                    return StorageError(400, "MissingRequiredHeader", "An HTTP header that's mandatory for this request is not specified: x-ms-file-request-intent.");

                var recursive = request.Headers["x-ms-recursive"] == "true";
                // An unknown share gives an empty result here, not the ShareNotFound error that
                // Azure Files returns.
                var handles = Data["fileHandles"].AsArray().Where(h => (string)h["account"] == account && (string)h["share"] == share
                    && (path == "" && recursive || (string)h["path"] == path || recursive && ((string)h["path"]).StartsWith(path + "/"))).ToList();
                response.Headers["x-ms-request-id"] = Guid.NewGuid().ToString();
                switch ((string)request.Query["comp"], request.Method)
                {
                    case ("listhandles", "GET"):
                        // All matching handles come in one page with an empty NextMarker, and
                        // marker and maxresults are ignored.
                        return Results.Content(new XDocument(new XElement("EnumerationResults", new XElement("Entries", handles.Select(h => new XElement("Handle",
                            new XElement("HandleId", (string)h["handleId"]), new XElement("Path", (string)h["path"]), new XElement("FileId", (string)h["fileId"]),
                            new XElement("ParentId", (string)h["parentId"]), new XElement("SessionId", (string)h["sessionId"]), new XElement("ClientIp", (string)h["clientIp"]),
                            new XElement("ClientName", (string)h["clientName"]), new XElement("OpenTime", DateTimeOffset.Parse((string)h["openTime"]).ToString("R"))))),
                            new XElement("NextMarker"))).ToString(), "application/xml");
                    case ("forceclosehandles", "PUT"):
                        string id = request.Headers["x-ms-handle-id"];
                        var closed = handles.Where(h => id == "*" || (string)h["handleId"] == id).ToList();
                        closed.ForEach(h => Data["fileHandles"].AsArray().Remove(h));
                        response.Headers["x-ms-number-of-handles-closed"] = closed.Count.ToString();
                        response.Headers["x-ms-number-of-handles-failed"] = "0";
                        return Results.Ok();
                    default:
                        return StorageError(400, "UnsupportedQueryParameter", "This stand-in only lists and force-closes handles.");
                }
            }
        });
    }

    static IResult StorageError(int status, string code, string message) =>
        Results.Content(new XDocument(new XElement("Error", new XElement("Code", code), new XElement("Message", message))).ToString(), "application/xml", statusCode: status);
}
