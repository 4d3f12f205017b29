using System.Diagnostics;
using System.Net;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Xunit;

// Tests of both collections set AuthenticationEngine's crypto key, which is static: one collection at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Portal.Tests;

/// <summary>
/// Starts the portal with its stand-ins the README's way (stubs/start.sh) on ports of its own and
/// a fresh exchange folder, and signs users in through the sign-in stand-in as a browser would.
/// </summary>
public sealed class Stack : IAsyncLifetime
{
    // TEST_PORT_BASE moves both ports (default 6000: portal 6001, Cloud stand-in 6443).
    static readonly int PortBase = int.Parse(Environment.GetEnvironmentVariable("TEST_PORT_BASE") ?? "6000");
    public static readonly string Portal = $"https://localhost:{PortBase + 1}";
    public static readonly string Cloud = $"https://localhost:{PortBase + 443}";
    public static readonly string Repo = FindRepo();
    public readonly string RunDir = Path.Combine(Path.GetTempPath(), "portal-tests-" + Guid.NewGuid().ToString("N"));
    Process process;

    public async Task InitializeAsync()
    {
        var start = new ProcessStartInfo("bash", $"\"{Repo}/stubs/start.sh\"") { RedirectStandardOutput = true, RedirectStandardError = true };
        start.Environment["PORTAL_PORT"] = (PortBase + 1).ToString();
        start.Environment["CLOUD_PORT"] = (PortBase + 443).ToString();
        start.Environment["RUN_DIR"] = RunDir;
        start.Environment["NO_BUILD"] = "1";
        process = Process.Start(start);
        var up = new TaskCompletionSource();
        var errors = new System.Collections.Concurrent.ConcurrentQueue<string>();
        process.OutputDataReceived += (_, e) => { if (e.Data?.StartsWith("Portal is up") == true) up.TrySetResult(); };
        process.ErrorDataReceived += (_, e) => { if (e.Data != null) errors.Enqueue(e.Data); };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        if (await Task.WhenAny(up.Task, process.WaitForExitAsync(), Task.Delay(TimeSpan.FromMinutes(4))) != up.Task)
        {
            throw new InvalidOperationException("stubs/start.sh did not bring the portal up:\n" + string.Join("\n", errors.TakeLast(30)));
        }
    }

    public Task DisposeAsync()
    {
        if (!process.HasExited)
        {
            Process.Start("kill", "-TERM " + process.Id).WaitForExit();
            process.WaitForExit(20000);
        }
        return Task.CompletedTask;
    }

    /// <summary>A browser-like client (cookies, no automatic redirects) that is not signed in.</summary>
    public static HttpClient Anonymous()
    {
        return new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer(), AllowAutoRedirect = false }) { BaseAddress = new Uri(Portal) };
    }

    /// <summary>Signs the user in and returns the browser-like client with its cookies.</summary>
    public static async Task<HttpClient> SignInAsync(string upn)
    {
        var client = Anonymous();
        var (response, _) = await SignInResponseAsync(client, upn);
        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        return client;
    }

    /// <summary>Runs the sign-in and returns the portal's answer to the posted code, and its target.</summary>
    public static async Task<(HttpResponseMessage, string)> SignInResponseAsync(HttpClient client, string upn)
    {
        var challenge = await client.GetAsync("/Account/SignIn");
        var authorize = challenge.Headers.Location.ToString() + "&user=" + OidOf(upn);
        var page = await (await client.GetAsync(authorize)).Content.ReadAsStringAsync();
        var action = WebUtility.HtmlDecode(Regex.Match(page, "<form[^>]*action=\"([^\"]*)\"").Groups[1].Value);
        var fields = Regex.Matches(page, "<input type=\"hidden\" name=\"([^\"]*)\" value=\"([^\"]*)\"")
            .ToDictionary(m => m.Groups[1].Value, m => WebUtility.HtmlDecode(m.Groups[2].Value));
        var response = await client.PostAsync(action, new FormUrlEncodedContent(fields));
        return (response, response.Headers.Location?.ToString());
    }

    static string OidOf(string upn)
    {
        var data = JsonNode.Parse(File.ReadAllText(Path.Combine(Repo, "stubs/Cloud/cloud.json")));
        return (string)data["users"].AsArray().First(u => (string)u["upn"] == upn)["oid"];
    }

    static string FindRepo()
    {
        var dir = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "Portal.sln"))) dir = Path.GetDirectoryName(dir);
        return dir;
    }
}

[CollectionDefinition("Stack")]
public class StackCollection : ICollectionFixture<Stack>
{
}
