/*
 * Covers what a browser meets at the portal: sign-in and the app shell, access denied for a user
 * with no role, the /Data/user view, and sign-out through the identity service. It also covers
 * downloads open to all and the shadow files. Clients come from Stack and never follow redirects
 * themselves, so each test reads the redirect status and Location and follows only what it needs.
 * StartupTests runs outside the Stack collection and starts the built portal alone, to see how its
 * start handles a database that cannot be opened.
 */
using System.Diagnostics;
using System.Net;
using System.Text.Json.Nodes;
using Xunit;

namespace Portal.Tests;

[Collection("Stack")]
public class SignInTests
{
    [Fact]
    public async Task AdminSignsInAndLandsOnTheAppShell()
    {
        var client = Stack.Anonymous();
        // The sign-in ends with a redirect, and target is its Location, the shell page to land on.
        var (response, target) = await Stack.SignInResponseAsync(client, "admin@contoso.example");
        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        // The client does not follow redirects, so the target is fetched by hand.
        var shell = await client.GetAsync(target);
        Assert.Equal(HttpStatusCode.OK, shell.StatusCode);
        Assert.Contains("<title>Portal</title>", await shell.Content.ReadAsStringAsync());

        // The shell under the controller's own path; an unknown client-side page falls back to it; Pages hands on to the app.
        Assert.Contains("<title>Portal</title>", await client.GetStringAsync("/App/index.html"));
        // An unknown client-side page under /App/pages still gets the shell back.
        Assert.Contains("<title>Portal</title>", await client.GetStringAsync("/App/pages/hostpools"));
        // A page file that exists under app/pages is served itself.
        var page = Path.Combine(Stack.Repo, "src/wwwroot/app/pages", Guid.NewGuid().ToString("N") + ".html");
        Directory.CreateDirectory(Path.GetDirectoryName(page));
        File.WriteAllText(page, "<p>A page of the app</p>");
        // The finally removes the file even when the assert fails, so no stray page stays in the
        // source tree.
        try
        {
            Assert.Equal("<p>A page of the app</p>", await client.GetStringAsync("/App/pages/" + Path.GetFileName(page)));
        }
        finally
        {
            File.Delete(page);
        }
        // Any path under /Pages redirects to /App, whatever follows it.
        Assert.Equal("/App", (await client.GetAsync("/Pages/anything")).Headers.Location.ToString());
    }

    [Fact]
    public async Task UserWithoutRoleIsSentToAccessDenied()
    {
        var client = await Stack.SignInAsync("guest@contoso.example");
        var response = await client.GetAsync("/");
        // A signed-in user with no role is redirected from the root to the access-denied page,
        // which itself loads without a role.
        Assert.Equal("/Account/AccessDenied", response.Headers.Location.ToString());
        Assert.Contains("Access denied", await client.GetStringAsync("/Account/AccessDenied"));
    }

    [Fact]
    public async Task DataUserShowsAdminFlagGroupsAndRoles()
    {
        var admin = JsonNode.Parse(await (await Stack.SignInAsync("admin@contoso.example")).GetStringAsync("/Data/user"));
        Assert.True((bool)admin["IsFullAdmin"]);
        // Group ids are looked for in the JSON text of Groups, so the check does not depend on its
        // shape.
        Assert.Contains("99999999-0000-0000-0000-000000000001", admin["Groups"].ToJsonString());

        var helpdesk = JsonNode.Parse(await (await Stack.SignInAsync("helpdesk@contoso.example")).GetStringAsync("/Data/user"));
        Assert.False((bool)helpdesk["IsFullAdmin"]);
        Assert.True((bool)helpdesk["IsAuthenticated"]);
        Assert.NotEmpty(helpdesk["Roles"].AsArray());
    }

    [Fact]
    public async Task DebugAuthPrintsTheGraphUserAndOrganization()
    {
        // The page shows the name of the signed-in user and the organisation read through Graph.
        var text = await (await Stack.SignInAsync("admin@contoso.example")).GetStringAsync("/Debug/auth");
        Assert.Contains("Ada", text);
        Assert.Contains("Contoso Stand-in", text);
    }

    [Fact]
    public async Task SignOutEndsSignedOut()
    {
        var client = await Stack.SignInAsync("admin@contoso.example");
        var response = await client.GetAsync("/Account/SignOut");
        // Follow every redirect, as a browser does, through the identity service and back to the portal.
        for (var hops = 0; response.StatusCode == HttpStatusCode.Redirect; hops++)
        {
            // Ten hops bound the loop, so a redirect cycle fails the test instead of hanging it.
            Assert.True(hops < 10, "The sign-out redirects without end");
            // Location may be relative, so it is resolved against the URI of the request that
            // received it.
            response = await client.GetAsync(new Uri(response.RequestMessage.RequestUri, response.Headers.Location));
        }
        // The identity service sends the browser back to the portal, whose signed-out page ends the sign-out.
        Assert.Equal(Stack.Portal + "/Account/SignedOut", response.RequestMessage.RequestUri.ToString());
        Assert.Contains("<title>Signed out</title>", await response.Content.ReadAsStringAsync());
        // Once signed out, a data request no longer gets data; it redirects to the identity
        // service at Cloud to sign in again.
        var after = await client.GetAsync("/Data/user");
        Assert.Equal(HttpStatusCode.Redirect, after.StatusCode);
        Assert.StartsWith(Stack.Cloud, after.Headers.Location.ToString());
    }

    [Fact]
    public async Task DownloadsNeedNoSignIn()
    {
        var client = Stack.Anonymous();
        // An anonymous client gets each file, and the files are checked by their content types.
        Assert.Equal("application/zip", (await client.GetAsync("/Download/HydraAgent")).Content.Headers.ContentType.MediaType);
        Assert.Contains("Third party notices", await client.GetStringAsync("/Download/ThirdPartyNotice"));
        Assert.Equal("image/png", (await client.GetAsync("/Download/HydraMessageLogo.png")).Content.Headers.ContentType.MediaType);
    }

    [Fact]
    public async Task ShadowServesTheBrowserHelperAndTheSessionFile()
    {
        var client = await Stack.SignInAsync("admin@contoso.example");
        Assert.Equal("application/x-zip-compressed", (await client.GetAsync("/Data/shadow")).Content.Headers.ContentType.MediaType);
        // The session file is JSON built from the host name and session id in the path.
        Assert.Equal("{\"SessionHost\":\"vm-avd-0\",\"SessionId\":2}", await client.GetStringAsync("/Data/shadow/sessionhosts/vm-avd-0/userSessions/2"));
    }
}

/// <summary>The portal's own start, without the stand-ins.</summary>
public class StartupTests
{
    [Fact]
    public async Task ADatabaseThatCannotBeOpenedIsRetriedByTheStart()
    {
        // A folder in place of the database file: opening the database fails.
        var folder = Directory.CreateTempSubdirectory().FullName;
        // Runs the built Debug output directly, so the project must be built first. Port 0 lets
        // the system pick a free port, and the relative dll path needs src as the working
        // directory.
        var start = new ProcessStartInfo("dotnet", "bin/Debug/net10.0/Portal.dll --urls http://127.0.0.1:0")
        {
            WorkingDirectory = Path.Combine(Stack.Repo, "src"), RedirectStandardOutput = true, RedirectStandardError = true
        };
        // The environment variable overrides the config key, pointing the database path at the
        // folder.
        start.Environment["config:DatabasePath"] = folder;
        using var process = Process.Start(start);
        var retried = new TaskCompletionSource();
        // The output is watched for the retry message; TrySetResult tolerates the message
        // appearing more than once.
        process.OutputDataReceived += (_, e) => { if (e.Data?.Contains("will wait and retry") == true) retried.TrySetResult(); };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        try
        {
            // Passes only if the retry message arrives before the process exits or a minute
            // passes; an exit means the start gave up instead of retrying.
            Assert.Same(retried.Task, await Task.WhenAny(retried.Task, process.WaitForExitAsync(), Task.Delay(TimeSpan.FromMinutes(1))));
        }
        finally
        {
            // Kill(true) ends the whole process tree, and the folder is removed afterwards
            // whatever the outcome.
            process.Kill(true);
            Directory.Delete(folder);
        }
    }
}
