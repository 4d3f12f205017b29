/*
 * Posts a request for all manifests to the manifestSearch endpoint of a WinGet REST source and
 * maps each package in the reply's Data array to an App with its identifier, name, publisher and
 * first listed version. One static HttpClient serves every call.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Portal.Models
{
    /// <summary>
    /// Reads the packages of a WinGet REST source. The source's address is the environment
    /// variable config:WinGetSourceUri.
    /// </summary>
    public static class Winget
    {
        static readonly HttpClient client = new HttpClient();

        public static async Task<IEnumerable<WinGetAppType.App>> GetWinGetPackages()
        {
            // When the variable is unset, source is null and the TrimEnd call below throws
            // NullReferenceException.
            var source = System.Environment.GetEnvironmentVariable("config:WinGetSourceUri");
            var body = new StringContent("{\"FetchAllManifests\":true}", Encoding.UTF8, "application/json");
            // TrimEnd keeps one slash before the path, so a source written with or without a
            // trailing slash gives the same address.
            var response = await client.PostAsync(source.TrimEnd('/') + "/manifestSearch", body);
            // A non-success status throws HttpRequestException rather than returning an empty
            // list.
            response.EnsureSuccessStatusCode();
            // A missing or non-array Data gives an empty list below, and a package without
            // Versions gets a null Version.
            var result = JObject.Parse(await response.Content.ReadAsStringAsync());

            // Each package lists its versions; the first one is the newest.
            return (result["Data"] as JArray ?? new JArray()).Select(p => new WinGetAppType.App
            {
                Id = (string)p["PackageIdentifier"],
                Name = (string)p["PackageName"],
                Publisher = (string)p["Publisher"],
                Version = (string)p["Versions"]?.FirstOrDefault()?["PackageVersion"]
            }).ToList();
        }

        public class WinGetAppType
        {
            public class App
            {
                public string Id { get; set; }
                public string Name { get; set; }
                public string Version { get; set; }
                public string Publisher { get; set; }
            }
        }
    }
}
