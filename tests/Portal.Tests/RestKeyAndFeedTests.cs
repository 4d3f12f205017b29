/*
 * Checks the /Rest routes gated by an ApiKey header, the two package-list routes and the update
 * check, all against the shared running stack.
 */
using System.Net;
using System.Text.Json.Nodes;
using Xunit;

namespace Portal.Tests;

[Collection("Stack")]
public class RestKeyAndFeedTests
{
    [Fact]
    public async Task RestNeedsTheRightApiKey()
    {
        var client = Stack.Anonymous();
        // With no ApiKey header the answer is 401, and a wrong key on another route gets the same
        // answer.
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("/Rest/scripts")).StatusCode);

        client.DefaultRequestHeaders.Add("ApiKey", "wrong");
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("/Rest/scriptcollections")).StatusCode);

        // Add appends a value, so the wrong key is removed first; otherwise two ApiKey values
        // would be sent.
        client.DefaultRequestHeaders.Remove("ApiKey");
        client.DefaultRequestHeaders.Add("ApiKey", "rest-key-standin");
        var scripts = JsonNode.Parse(await client.GetStringAsync("/Rest/scripts")).AsArray();
        Assert.NotEmpty(scripts);

        // An id that is not a GUID names no action.
        var missing = await client.GetAsync("/Rest/actions/not-a-guid");
        // A malformed id is answered as a missing action, with 404 and a plain-text body, not with
        // 400.
        Assert.Equal(HttpStatusCode.NotFound, missing.StatusCode);
        Assert.Equal("Action not found", await missing.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task BothPackageRoutesListTheSourcePackages()
    {
        var client = await Stack.SignInAsync("admin@contoso.example");
        // Both spellings of the route must return the same list: three packages, one of them
        // checked field by field.
        foreach (var route in new[] { "/Data/wingetpackages", "/Data/winget_packages" })
        {
            var packages = JsonNode.Parse(await client.GetStringAsync(route)).AsArray();
            var notepad = packages.First(p => (string)p["Id"] == "Contoso.Notepad");
            Assert.Equal("2.1.0", (string)notepad["Version"]);
            Assert.Equal("Contoso", (string)notepad["Publisher"]);
            Assert.Equal(3, packages.Count);
        }
    }

    [Fact]
    public async Task UpdateCheckReportsTheNewerVersionWithItsMessage()
    {
        var client = await Stack.SignInAsync("admin@contoso.example");
        // The answer reports the running and newest versions, with an update message that names
        // the newer one.
        var update = JsonNode.Parse(await client.GetStringAsync("/Data/engine/updateCheck"));
        Assert.Equal("1.0.0.0", (string)update["RunningVersion"]);
        Assert.Equal("1.1.0.0", (string)update["CurrentVersion"]);
        Assert.StartsWith("Version 1.1", (string)update["UpdateMessage"]);
    }
}
