/*
 * Checks portal routes under /Data against the seeded data of the shared test stack. List routes
 * must return the seeded host pools, hosts, sessions, role scopes and notifications, and writes
 * made through the portal must show up in later reads. Every test signs in through Stack, so each
 * request carries the cookies of a real sign-in. All tests run in the Stack collection and share
 * one running portal. Reads as a user without full admin rights show the filtering by assignment
 * and role.
 */
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using Xunit;

namespace Portal.Tests;

/// <summary>
/// Jobs that answer from the database (seeded by the engine stand-in) or write to it directly.
/// </summary>
[Collection("Stack")]
public class RepositoryJobTests
{
    /// <summary>
    /// Fixed ids that the routes below put in their paths; they must match rows present in the
    /// seeded data, or the lists come back empty.
    /// </summary>
    const string Scene = "44444444-4444-4444-4444-444444444444";
    const string Pooled = "66666666-6666-6666-6666-666666666601";

    /// <summary>
    /// Wraps a JSON text as a UTF-8 body with the application/json type, which the POST routes
    /// below rely on to read it as JSON.
    /// </summary>
    static StringContent Json(string body) => new StringContent(body, Encoding.UTF8, "application/json");

    [Fact]
    public async Task ListsAnswerFromTheDatabase()
    {
        var admin = await Stack.SignInAsync("admin@contoso.example");
        // Only counts are checked for host pools and hosts, so adding seed rows breaks these two
        // asserts even if the new rows are correct.
        Assert.Equal(2, JsonNode.Parse(await admin.GetStringAsync("/Data/hostpools")).AsArray().Count);
        Assert.Equal(2, JsonNode.Parse(await admin.GetStringAsync($"/Data/hostpools/{Pooled}/sessionhosts")).AsArray().Count);
        Assert.Contains("\"SessionHosts\"", await admin.GetStringAsync($"/Data/hostpools/{Pooled}/statistics"));
        Assert.Contains("helpdesk@contoso.example", await admin.GetStringAsync($"/Data/hostpools/{Pooled}/usersessions"));
        Assert.Contains("Contoso - hp-pooled", await admin.GetStringAsync("/Data/rbacs/scopes"));
        Assert.Contains("99999999-0000-0000-0000-000000000002", await admin.GetStringAsync("/Data/rbacs"));
        Assert.NotEmpty(JsonNode.Parse(await admin.GetStringAsync("/Data/systemnotifications/00000000-0000-0000-0000-000000000000/active")).AsArray());

        // A user sees only the hosts assigned to it, and only scenes it holds a role in.
        var helpdesk = await Stack.SignInAsync("helpdesk@contoso.example");
        var mine = JsonNode.Parse(await helpdesk.GetStringAsync("/Data/my/sessionhosts")).AsArray();
        // Assert.Single fails unless exactly one host is assigned to this user; only then is its
        // Id compared.
        Assert.Equal("77777777-7777-7777-7777-777777777703", (string)Assert.Single(mine)["Id"]);
        // Without full admin rights the role list is refused with 401 rather than filtered down.
        Assert.Equal(HttpStatusCode.Unauthorized, (await helpdesk.GetAsync("/Data/rbacs")).StatusCode);
    }

    [Fact]
    public async Task ScriptAndCollectionWrittenThroughThePortalAreListed()
    {
        var admin = await Stack.SignInAsync("admin@contoso.example");
        // The answer to the POST is the stored script, and its Id is read back from that answer.
        var script = JsonNode.Parse(await (await admin.PostAsync("/Data/scripts", Json($"{{\"Name\":\"Collect logs\",\"Code\":\"Get-EventLog\",\"Scene\":\"{Scene}\"}}"))).Content.ReadAsStringAsync());
        var id = (string)script["Id"];
        Assert.NotEqual(Guid.Empty.ToString(), id);
        Assert.Contains("Collect logs", await admin.GetStringAsync("/Data/scripts"));

        // Doubled braces are literal braces in the interpolated string; the single run step refers
        // to the script just created by its id.
        var collection = $"{{\"Name\":\"Nightly\",\"Scene\":\"{Scene}\",\"Configuration\":{{\"RunScriptSteps\":[{{\"ScriptAction\":0,\"ScriptId\":\"{id}\"}}],\"OnErrorScriptSteps\":[]}}}}";
        Assert.Equal(HttpStatusCode.OK, (await admin.PostAsync("/Data/scriptcollections", Json(collection))).StatusCode);
        Assert.Contains("Nightly", await admin.GetStringAsync($"/Data/scriptcollections/shortselect/{Scene}"));
    }

    [Fact]
    public async Task SystemStatesAreStoredForFullAdminsOnly()
    {
        var admin = await Stack.SignInAsync("admin@contoso.example");
        var notice = "{\"Id\":2,\"Store\":\"Maintenance tonight\"}";
        // Storing a system state is answered with 202 Accepted, not 200.
        Assert.Equal(HttpStatusCode.Accepted, (await admin.PostAsync("/Data/systemstates/Notifcation", Json(notice))).StatusCode);
        var stored = JsonNode.Parse(await admin.GetStringAsync("/Data/systemstates/Notifcation"));
        Assert.Equal("Maintenance tonight", (string)stored["Store"]);
        // The posted body has no Message; the portal writes it itself, starting with the name of
        // the signed-in user.
        Assert.StartsWith("Updated by: admin@contoso.example", (string)stored["Message"]);

        var helpdesk = await Stack.SignInAsync("helpdesk@contoso.example");
        // The same post from a user without full admin rights is refused with 401.
        Assert.Equal(HttpStatusCode.Unauthorized, (await helpdesk.PostAsync("/Data/systemstates/Notifcation", Json(notice))).StatusCode);
    }
}
