/*
 * Integration tests drive the running stack over HTTP. They queue engine jobs through Data and
 * Rest routes, then check status codes, exact result texts, rows read back and the engine log.
 * PostAsync sends a JSON body, adding the async mode header on request. AsyncJobAsync expects 202
 * and treats the reply body as an action id. FinishedAsync polls that id until it stops answering
 * 202. Tests sign in as the admin, helpdesk or guest account to compare what each role may do.
 * Tests that change shared scenes or role rows post the list read earlier back to restore it.
 */
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using Xunit;

namespace Portal.Tests;

/// <summary>
/// Jobs that queue an action for the worker engine (the engine stand-in runs in the stack) and
/// return its result (200) or its id (202) for Data/actions/{id} and Rest/actions/{id}.
/// </summary>
[Collection("Stack")]
public class EngineTests
{
    /// <summary>
    /// Ids of rows the stack must already hold; the tests only look them up, never create them.
    /// </summary>
    const string Scene = "44444444-4444-4444-4444-444444444444";
    const string Pooled = "66666666-6666-6666-6666-666666666601";
    /// <summary>
    /// Avd0 and Avd1 belong to the pooled pool and Pers0 to the personal pool, which is why the
    /// helpdesk's rights differ between them further down.
    /// </summary>
    const string Avd0 = "77777777-7777-7777-7777-777777777701", Avd1 = "77777777-7777-7777-7777-777777777702", Pers0 = "77777777-7777-7777-7777-777777777703";
    /// <summary>
    /// Sessions listed under the pooled pool, as the lookup in UserSessionJobsChangeTheSession
    /// shows.
    /// </summary>
    const string AdminSession = "cccccccc-0000-0000-0000-000000000001", HelpdeskSession = "cccccccc-0000-0000-0000-000000000002";

    /// <summary>
    /// Returns the raw body unparsed, so callers compare exact result text; for an async post that
    /// body is the action id. The default "{}" keeps every post a JSON request even when the route
    /// needs no input.
    /// </summary>
    static async Task<(HttpStatusCode, string)> PostAsync(HttpClient client, string route, string body = "{}", bool async = false)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, route) { Content = new StringContent(body, Encoding.UTF8, "application/json") };
        // Without this header the call waits and returns the job's result; with it the service
        // queues the job and answers 202 with its id.
        if (async) request.Headers.Add("mode", "async");
        var response = await client.SendAsync(request);
        return (response.StatusCode, await response.Content.ReadAsStringAsync());
    }

    /// <summary>Polls the action state route while it answers 202 (pending).</summary>
    static async Task<(HttpStatusCode, string)> FinishedAsync(HttpClient client, string route)
    {
        // Makes at most 41 requests, 250 ms apart, about ten seconds in all. When the limit is hit
        // it returns the last reply, still 202, so a hung action fails the caller's assert with
        // Accepted instead of looping forever.
        for (var i = 0; ; i++)
        {
            var response = await client.GetAsync(route);
            if (response.StatusCode != HttpStatusCode.Accepted || i == 40) return (response.StatusCode, await response.Content.ReadAsStringAsync());
            await Task.Delay(250);
        }
    }

    /// <summary>
    /// Always polls the Data actions route, so it suits only Data job routes; Rest jobs poll
    /// Rest/actions themselves.
    /// </summary>
    static async Task<(HttpStatusCode, string)> AsyncJobAsync(HttpClient client, string route, string body = "{}")
    {
        // The 202 body is used verbatim as the id, so the service must return the bare id with no
        // quotes or JSON around it.
        var (status, id) = await PostAsync(client, route, body, async: true);
        Assert.Equal(HttpStatusCode.Accepted, status);
        return await FinishedAsync(client, $"/Data/actions/{id}");
    }

    [Fact]
    public async Task HostPoolJobsFinishAndSettingsAreReadBack()
    {
        var admin = await Stack.SignInAsync("admin@contoso.example");
        // The sync call and the async poll both end in the same "<action> on <pool>: done" text,
        // so either path yields the same result.
        Assert.Equal((HttpStatusCode.OK, "HostPoolAddHosts on hp-pooled: done"), await PostAsync(admin, $"/Data/hostpools/{Pooled}/addhosts"));
        Assert.Equal((HttpStatusCode.OK, "HostPoolSubstituteHosts on hp-pooled: done"), await AsyncJobAsync(admin, $"/Data/hostpools/{Pooled}/replacehosts"));

        Assert.Equal((HttpStatusCode.OK, "HostPoolSetAutoHealthSettings: Done"), await PostAsync(admin, $"/Data/hostpools/{Pooled}/autohealthsettings", "{\"Enabled\":true,\"MaxRepairs\":3}"));
        var configuration = JsonNode.Parse(await admin.GetStringAsync($"/Data/hostpools/{Pooled}/configuration"))["Configuration"];
        Assert.Equal(3, (int)configuration["AutoHealth"]["MaxRepairs"]);
        // This tag is not in the posted body, so it comes from what the pool's configuration
        // already held before the auto-health post.
        Assert.Equal("Office", (string)configuration["DeploymentTags"]["AVD.PoolGroup"]);

        // An action name the route does not know answers 501, not 404.
        Assert.Equal(HttpStatusCode.NotImplemented, (await PostAsync(admin, $"/Data/hostpools/{Pooled}/explode")).Item1);
        // The helpdesk holds SceneHelpdesk on the pool: past the Viewer gate, below Modifier.
        var helpdesk = await Stack.SignInAsync("helpdesk@contoso.example");
        // A role check that fails answers 401 here, unlike the 403 a non-creator gets when reading
        // an action.
        Assert.Equal(HttpStatusCode.Unauthorized, (await PostAsync(helpdesk, $"/Data/hostpools/{Pooled}/addhosts")).Item1);
    }

    /// <summary>
    /// Returns only Resource.Properties of the host; a missing host makes GetStringAsync throw
    /// rather than return null.
    /// </summary>
    static async Task<JsonNode> SessionHostAsync(HttpClient client, string id) =>
        JsonNode.Parse(await client.GetStringAsync($"/Data/sessionhosts/{id}"))["Resource"]["Properties"];

    [Fact]
    public async Task JobsThatCommandHostsAreLoggedWithWhatTheyCarry()
    {
        var admin = await Stack.SignInAsync("admin@contoso.example");
        // Each job carries its own name in the body, so each log line below can be matched to the
        // job that made it.
        var names = new[] { "setschedules", "restart", "setnote", "message", "replacerecreate", "scriptorscriptcollection", "changevmsize", "changeosdisksize" };
        // All eight jobs run at once; each is posted in async mode and polled to its end.
        var results = await Task.WhenAll(names.Select(name => AsyncJobAsync(admin, $"/Data/sessionhosts/{Avd0}/{name}", $"{{\"Job\":\"{name}\"}}")));
        Assert.All(results, n => Assert.Equal(HttpStatusCode.OK, n.Item1));
        var log = await admin.GetStringAsync("/Data/engine/downloadlogfile");
        // The doubled braces yield literal ones, so for "restart" the text sought is `on
        // vm-avd-0.contoso.example carries {"Job":"restart"}`.
        Assert.All(names, name => Assert.Contains($"on vm-avd-0.contoso.example carries {{\"Job\":\"{name}\"}}", log));

        Assert.Equal(HttpStatusCode.NotImplemented, (await PostAsync(admin, $"/Data/sessionhosts/{Avd0}/explode")).Item1);
        // The batch route also answers 501 for an unknown action.
        Assert.Equal(HttpStatusCode.NotImplemented, (await PostAsync(admin, "/Data/batch/sessionhosts/explode", $"{{\"Ids\":[\"{Avd0}\"]}}")).Item1);
    }

    [Fact]
    public async Task SessionHostJobsChangeItsRowAndAnUnknownHostFails()
    {
        var admin = await Stack.SignInAsync("admin@contoso.example");
        Assert.Equal(HttpStatusCode.OK, (await PostAsync(admin, $"/Data/sessionhosts/{Avd1}/assignuser", "{\"AssignedUser\":\"admin@contoso.example\"}")).Item1);
        // The "my" list holds the hosts assigned to the signed-in user, so the assignment just
        // posted must show there.
        Assert.Contains(JsonNode.Parse(await admin.GetStringAsync("/Data/my/sessionhosts")).AsArray(), n => (string)n["Id"] == Avd1);
        var rest = Stack.Anonymous();
        // The Rest routes take this header instead of a signed-in cookie.
        rest.DefaultRequestHeaders.Add("ApiKey", "rest-key-standin");
        Assert.Contains(JsonNode.Parse(await rest.GetStringAsync($"/Rest/hostpools/{Pooled}/users/admin@contoso.example/sessionhosts")).AsArray(), n => (string)n["SessionHostId"] == Avd1);

        // A batch does for each host what the single job does.
        Assert.Equal(HttpStatusCode.OK, (await PostAsync(admin, "/Data/batch/sessionhosts/deallocate", $"{{\"Ids\":[\"{Avd1}\"]}}")).Item1);
        // Deallocate through the batch leaves the host Shutdown; the single start below brings it
        // back to Available.
        Assert.Equal("Shutdown", (string)(await SessionHostAsync(admin, Avd1))["Status"]);
        Assert.Equal(HttpStatusCode.OK, (await PostAsync(admin, $"/Data/sessionhosts/{Avd1}/start")).Item1);
        Assert.Equal("Available", (string)(await SessionHostAsync(admin, Avd1))["Status"]);

        // Disabling logon runs as the DrainModeOn action, and the host row's AllowNewSession flag
        // follows it.
        Assert.Equal((HttpStatusCode.OK, "DrainModeOn on vm-avd-1.contoso.example: done"), await PostAsync(admin, $"/Data/sessionhosts/{Avd1}/disablelogon"));
        Assert.False((bool)(await SessionHostAsync(admin, Avd1))["AllowNewSession"]);
        Assert.Equal(HttpStatusCode.OK, (await PostAsync(admin, $"/Data/sessionhosts/{Avd1}/enablelogon")).Item1);
        Assert.True((bool)(await SessionHostAsync(admin, Avd1))["AllowNewSession"]);

        // The post of an unknown host still gets 202, since AsyncJobAsync asserts that; the
        // failure shows only when polling, as 409 with a "failed: not found" text.
        var (status, result) = await AsyncJobAsync(admin, $"/Data/sessionhosts/{Guid.NewGuid()}/start");
        Assert.Equal(HttpStatusCode.Conflict, status);
        Assert.EndsWith("failed: not found", result);
    }

    [Fact]
    public async Task LoggedOffSessionsAndDeletedHostsAreGone()
    {
        // Both ids belong to the personal pool, which this test alone uses.
        const string Personal = "66666666-6666-6666-6666-666666666602", Pers1 = "77777777-7777-7777-7777-777777777704";
        var admin = await Stack.SignInAsync("admin@contoso.example");
        Assert.Contains("vm-pers-1", await admin.GetStringAsync($"/Data/hostpools/{Personal}/usersessions"));
        Assert.Equal(HttpStatusCode.OK, (await PostAsync(admin, $"/Data/sessionhosts/{Pers1}/logoff")).Item1);
        Assert.DoesNotContain("vm-pers-1", await admin.GetStringAsync($"/Data/hostpools/{Personal}/usersessions"));

        var rest = Stack.Anonymous();
        rest.DefaultRequestHeaders.Add("ApiKey", "rest-key-standin");
        // The Rest delete is a GET whose body is the action id; its status is not checked, and the
        // polled result decides the test.
        var id = await (await rest.GetAsync($"/Rest/sessionhosts/{Pers1}/delete")).Content.ReadAsStringAsync();
        Assert.Equal(HttpStatusCode.OK, (await FinishedAsync(rest, $"/Rest/actions/{id}")).Item1);
        // The host id no longer appears in its pool's host list.
        Assert.DoesNotContain(Pers1, await admin.GetStringAsync($"/Data/hostpools/{Personal}/sessionhosts"));
    }

    [Fact]
    public async Task SessionHostActionsFollowTheRoleOnThePool()
    {
        // Helpdesk: SceneHelpdesk on hp-pooled (sessions only), HostPoolAdmin on hp-personal; guest: no role.
        var helpdesk = await Stack.SignInAsync("helpdesk@contoso.example");
        // Logoff needs only the session role, which the helpdesk holds on the pooled pool; restart
        // needs more.
        Assert.Equal(HttpStatusCode.OK, (await PostAsync(helpdesk, $"/Data/sessionhosts/{Avd1}/logoff")).Item1);
        Assert.Equal(HttpStatusCode.Unauthorized, (await PostAsync(helpdesk, $"/Data/sessionhosts/{Avd1}/restart")).Item1);
        Assert.Equal(HttpStatusCode.Unauthorized, (await PostAsync(helpdesk, "/Data/batch/sessionhosts/restart", $"{{\"Ids\":[\"{Avd1}\",\"{Pers0}\"]}}")).Item1);
        Assert.Equal((HttpStatusCode.OK, "RestartSessionHost on vm-pers-0.contoso.example: done"), await PostAsync(helpdesk, $"/Data/sessionhosts/{Pers0}/restart"));
        // Even with the admin role on the personal pool, the helpdesk gets 401 for delete.
        Assert.Equal(HttpStatusCode.Unauthorized, (await PostAsync(helpdesk, $"/Data/sessionhosts/{Pers0}/delete")).Item1);

        var guest = await Stack.SignInAsync("guest@contoso.example");
        Assert.Equal(HttpStatusCode.Unauthorized, (await PostAsync(guest, $"/Data/sessionhosts/{Avd1}/logoff")).Item1);
    }

    [Fact]
    public async Task UserSessionJobsChangeTheSession()
    {
        var admin = await Stack.SignInAsync("admin@contoso.example");
        async Task<JsonNode> SessionAsync(string id) =>
            JsonNode.Parse(await admin.GetStringAsync($"/Data/hostpools/{Pooled}/usersessions")).AsArray().FirstOrDefault(n => (string)n["Id"] == id);
        Assert.Equal(HttpStatusCode.OK, (await PostAsync(admin, $"/Data/usersessions/{AdminSession}/disconnect")).Item1);
        Assert.Equal(2, (int)(await SessionAsync(AdminSession))["SessionState"]); // Disconnected
        Assert.Equal(HttpStatusCode.OK, (await PostAsync(admin, $"/Data/usersessions/{AdminSession}/logoff")).Item1);
        Assert.Null(await SessionAsync(AdminSession));

        // This route takes an array of objects naming the sessions.
        Assert.Equal(HttpStatusCode.OK, (await PostAsync(admin, $"/Data/usersessions/{HelpdeskSession}/deletefslogixprofiles", $"[{{\"SessionId\":\"{HelpdeskSession}\"}}]")).Item1);
        Assert.Equal(HttpStatusCode.NotImplemented, (await PostAsync(admin, $"/Data/usersessions/{HelpdeskSession}/explode")).Item1);
        // An unknown session answers 404 with this text at once, unlike an unknown host, which
        // fails only as a 409 action.
        Assert.Equal((HttpStatusCode.NotFound, "Session not found."), await PostAsync(admin, $"/Data/usersessions/{Guid.NewGuid()}/disconnect"));
        var helpdesk = await Stack.SignInAsync("helpdesk@contoso.example");
        Assert.Equal(HttpStatusCode.OK, (await PostAsync(helpdesk, $"/Data/usersessions/{HelpdeskSession}/disconnect")).Item1);
        var guest = await Stack.SignInAsync("guest@contoso.example");
        Assert.Equal(HttpStatusCode.Unauthorized, (await PostAsync(guest, $"/Data/usersessions/{HelpdeskSession}/disconnect")).Item1);
    }

    [Fact]
    public async Task PostedScenesAreStoredAndTheirPrincipalIsTested()
    {
        var admin = await Stack.SignInAsync("admin@contoso.example");
        var scenes = JsonNode.Parse(await admin.GetStringAsync("/Data/scenes")).AsArray();
        // Snapshot taken before Add changes the parsed array, so it holds only the scenes that
        // existed.
        var stored = scenes.ToJsonString();
        var added = Guid.NewGuid().ToString();
        scenes.Add(new JsonObject
        {
            ["Id"] = added, ["DisplayName"] = "Fabrikam", ["Enabled"] = false, ["ResTenantId"] = "11111111-1111-1111-1111-111111111111",
            ["ResApplicationId"] = "55555555-5555-5555-5555-555555555555", ["ResApplicationSecret"] = "not-the-secret"
        });
        // The route names an existing scene, while the body replaces the whole scene list.
        Assert.Equal(HttpStatusCode.OK, (await PostAsync(admin, $"/Data/scenes/{Scene}/setallscenes", scenes.ToJsonString())).Item1);
        Assert.Contains("Fabrikam", await admin.GetStringAsync("/Data/scenes"));

        Assert.Equal((HttpStatusCode.OK, "SceneTestServicePrincipal on Contoso: done"), await PostAsync(admin, $"/Data/scenes/{Scene}/testserviceprincipal"));
        var (status, result) = await PostAsync(admin, $"/Data/scenes/{added}/testserviceprincipal");
        // A failing principal test answers 500, and the error text is passed through in the body.
        Assert.Equal(HttpStatusCode.InternalServerError, status);
        Assert.Contains("wrong client secret", result);
        // Only the text's ending is checked for an unknown scene; its status is not.
        Assert.EndsWith("failed: not found", (await PostAsync(admin, $"/Data/scenes/{Guid.NewGuid()}/testserviceprincipal")).Item2);

        // Posting the list read before removes the added scene and keeps Contoso's secret.
        Assert.Equal(HttpStatusCode.OK, (await PostAsync(admin, $"/Data/scenes/{Scene}/setallscenes", stored)).Item1);
        Assert.DoesNotContain("Fabrikam", await admin.GetStringAsync("/Data/scenes"));
        Assert.Equal(HttpStatusCode.OK, (await PostAsync(admin, $"/Data/scenes/{Scene}/testserviceprincipal")).Item1);

        var helpdesk = await Stack.SignInAsync("helpdesk@contoso.example");
        Assert.Equal(HttpStatusCode.Unauthorized, (await PostAsync(helpdesk, $"/Data/scenes/{Scene}/testserviceprincipal")).Item1);
    }

    [Fact]
    public async Task StoredRoleRowsReplaceTheScenesRowsAndRolesFollowAtSignIn()
    {
        var admin = await Stack.SignInAsync("admin@contoso.example");
        // Only this scene's rows are kept, so the count check at the end compares like with like.
        var rows = JsonNode.Parse(await admin.GetStringAsync("/Data/rbacs")).AsArray().Where(n => (string)n["SceneId"] == Scene).ToList();
        // Each node is cloned because a JsonNode may have only one parent; putting the parsed rows
        // straight into a new JsonArray would throw.
        var stored = new JsonArray(rows.Select(n => n.DeepClone()).ToArray()).ToJsonString();
        var guestRow = new JsonObject { ["UpnOrGroupName"] = "guest@contoso.example", ["Role"] = 100, ["Note"] = "Guest reads the scene" };
        var posted = new JsonArray(rows.Select(n => n.DeepClone()).Append(guestRow).ToArray()).ToJsonString();
        // Posting the list replaces every row of the scene with the posted ones.
        Assert.Equal(HttpStatusCode.OK, (await PostAsync(admin, $"/Data/scenes/{Scene}/scenestorerolebasedaccesses", posted)).Item1);
        Assert.Contains("Guest reads the scene", await admin.GetStringAsync("/Data/rbacs"));
        // A fresh sign-in for the guest shows that roles are read at sign-in; with the new row the
        // guest now sees the scene.
        Assert.Contains("Contoso", await (await Stack.SignInAsync("guest@contoso.example")).GetStringAsync("/Data/views/scenes"));

        Assert.Equal(HttpStatusCode.OK, (await PostAsync(admin, $"/Data/scenes/{Scene}/scenestorerolebasedaccesses", stored)).Item1);
        Assert.DoesNotContain("Guest reads the scene", await admin.GetStringAsync("/Data/rbacs"));
        // Posting the first list back leaves the scene with exactly its first number of rows.
        Assert.Equal(rows.Count, JsonNode.Parse(await admin.GetStringAsync("/Data/rbacs")).AsArray().Count(n => (string)n["SceneId"] == Scene));
    }

    [Fact]
    public async Task ProvideLogsAndSecurityUpdateAreLogged()
    {
        var admin = await Stack.SignInAsync("admin@contoso.example");
        // Each pair maps a route name to the action type that appears in its result.
        foreach (var (name, type) in new[] { ("providelogs", "HostRequestZipProvideLogs"), ("securityupdate", "SecurityUpdate") })
        {
            Assert.Equal((HttpStatusCode.OK, $"{type} on Contoso: done"), await PostAsync(admin, $"/Data/scenes/{Scene}/{name}"));
        }
        Assert.Equal(HttpStatusCode.NotImplemented, (await PostAsync(admin, $"/Data/scenes/{Scene}/explode")).Item1);
        // The log names the action "on all", while the reply above named the scene.
        Assert.Contains("HostRequestZipProvideLogs on all: done", await admin.GetStringAsync("/Data/engine/downloadlogfile"));
    }

    [Fact]
    public async Task ImageJobsFinish()
    {
        var admin = await Stack.SignInAsync("admin@contoso.example");
        // In each result the host name matches the last segment of VmResourceId.
        var definition = "{\"TemplateId\":\"12121212-0000-0000-0000-000000000001\",\"TemplateName\":\"Golden\",\"ServiceDomainPwEncrypted\":\"pw\","
            + "\"VmResourceId\":\"/subscriptions/33333333-3333-3333-3333-333333333333/resourceGroups/rg-avd/providers/Microsoft.Compute/virtualMachines/vm-avd-0\"}";
        // Creating an image runs as the ActionLockScene action.
        Assert.Equal((HttpStatusCode.OK, "ActionLockScene on vm-avd-0: done"), await PostAsync(admin, $"/Data/scenes/{Scene}/createimage", definition));
        Assert.Equal((HttpStatusCode.OK, "StorageAccountStoredImage on vm-avd-0: done"), await PostAsync(admin, $"/Data/scenes/{Scene}/storageimagedefinition", definition));
        // Single throws on none or on more than one, so the definition must be listed exactly
        // once, under the scene it was stored for.
        var listed = JsonNode.Parse(await admin.GetStringAsync("/Data/azure/imagingDefinitions")).AsArray().Single(n => (string)n["TemplateName"] == "Golden");
        Assert.Equal("Contoso", (string)listed["SceneName"]);
        Assert.Equal((HttpStatusCode.OK, "StorageAccountStoredImage on vm-avd-0: done"), await AsyncJobAsync(admin, $"/Data/scenes/{Scene}/runstorageimagedefinition", definition));
        // After the delete the definition no longer appears in the list.
        Assert.Equal((HttpStatusCode.OK, "StorageAccountStoredImageDelete on vm-avd-0: done"), await PostAsync(admin, $"/Data/scenes/{Scene}/deletestorageimagedefinition", definition));
        Assert.DoesNotContain("Golden", await admin.GetStringAsync("/Data/azure/imagingDefinitions"));
    }

    [Fact]
    public async Task ImageJobsNeedTheRoleAndTheDefinitionsOwnScene()
    {
        var definition = "{\"TemplateId\":\"12121212-0000-0000-0000-000000000002\",\"TemplateName\":\"Silver\",\"ServiceDomainPwEncrypted\":\"pw\","
            + "\"VmResourceId\":\"/subscriptions/33333333-3333-3333-3333-333333333333/resourceGroups/rg-avd/providers/Microsoft.Compute/virtualMachines/vm-avd-0\"}";
        var guest = await Stack.SignInAsync("guest@contoso.example");
        // A guest gets 401 with an empty body.
        Assert.Equal((HttpStatusCode.Unauthorized, ""), await PostAsync(guest, $"/Data/scenes/{Scene}/createimage", definition));
        var admin = await Stack.SignInAsync("admin@contoso.example");
        // An unknown scene gets 404 with this exact text, with no final period, unlike "Session
        // not found.".
        Assert.Equal((HttpStatusCode.NotFound, "Scene not found"), await PostAsync(admin, $"/Data/scenes/{Guid.NewGuid()}/createimage", definition));

        // A second scene's editor can neither take over nor delete the first scene's definition.
        var scenes = JsonNode.Parse(await admin.GetStringAsync("/Data/scenes")).AsArray();
        var stored = scenes.ToJsonString();
        var other = Guid.NewGuid().ToString();
        // The second scene is enabled and valid, so the denials below come from ownership of the
        // definition, not from a broken scene.
        scenes.Add(new JsonObject
        {
            ["Id"] = other, ["DisplayName"] = "Fabrikam", ["Enabled"] = true, ["ResTenantId"] = "11111111-1111-1111-1111-111111111111",
            ["ResApplicationId"] = "55555555-5555-5555-5555-555555555555", ["ResApplicationSecret"] = "fabrikam-secret"
        });
        Assert.Equal(HttpStatusCode.OK, (await PostAsync(admin, $"/Data/scenes/{Scene}/setallscenes", scenes.ToJsonString())).Item1);
        // The finally restores the scene list even when an assert throws, so other tests see the
        // first list.
        try
        {
            Assert.Equal(HttpStatusCode.OK, (await PostAsync(admin, $"/Data/scenes/{Scene}/storageimagedefinition", definition)).Item1);
            foreach (var job in new[] { "storageimagedefinition", "runstorageimagedefinition", "deletestorageimagedefinition" })
            {
                // The definition belongs to the first scene, so acting on it through the second
                // answers 401 with "Access denied" for storing, running and deleting.
                Assert.Equal((HttpStatusCode.Unauthorized, "Access denied"), await PostAsync(admin, $"/Data/scenes/{other}/{job}", definition));
            }
            var listed = JsonNode.Parse(await admin.GetStringAsync("/Data/azure/imagingDefinitions")).AsArray().Single(n => (string)n["TemplateName"] == "Silver");
            // After the denied attempts the definition is still listed under the first scene.
            Assert.Equal("Contoso", (string)listed["SceneName"]);
            Assert.Equal(HttpStatusCode.OK, (await PostAsync(admin, $"/Data/scenes/{Scene}/deletestorageimagedefinition", definition)).Item1);
        }
        finally
        {
            // The reply is not checked here, so a failing restore does not hide the assert that
            // threw.
            await PostAsync(admin, $"/Data/scenes/{Scene}/setallscenes", stored);
        }
    }

    [Fact]
    public async Task ShareAutomationIsStoredAndDeletedByTheEngine()
    {
        var admin = await Stack.SignInAsync("admin@contoso.example");
        var share = "/subscriptions/33333333-3333-3333-3333-333333333333/resourceGroups/rg-avd/providers/Microsoft.Storage/storageAccounts/stavdprofiles/fileServices/default/shares/profiles";
        // The route carries the resource id in base64 with its trailing '=' padding trimmed, so
        // the service must accept unpadded input.
        var route = $"/Data/AzResourceAutomation/scene/{Scene}/type/StorageAccountFileShare/resourceId64/{Convert.ToBase64String(Encoding.UTF8.GetBytes(share)).TrimEnd('=')}";

        // ConfigurationJson is JSON held as a string, so its quotes are escaped once for JSON and
        // once for C#. The result names the storage account and share.
        Assert.Equal((HttpStatusCode.OK, "SceneResourceSave on stavdprofiles/profiles: done"), await PostAsync(admin, route, "{\"Enabled\":true,\"ConfigurationJson\":\"{\\\"QuotaGb\\\":100}\"}"));
        var stored = JsonNode.Parse(await admin.GetStringAsync(route));
        // The configuration comes back as the same string, and the resource id as the decoded
        // share path.
        Assert.Equal("{\"QuotaGb\":100}", (string)stored["ConfigurationJson"]);
        Assert.Equal(share, (string)stored["ResourceId"]);

        Assert.Equal((HttpStatusCode.OK, "ConfigurationShareDelete on stavdprofiles/profiles: done"), await PostAsync(admin, route + "/delete"));
        // After the delete the route answers 204, not 404.
        Assert.Equal(HttpStatusCode.NoContent, (await admin.GetAsync(route)).StatusCode);

        var helpdesk = await Stack.SignInAsync("helpdesk@contoso.example");
        Assert.Equal(HttpStatusCode.Unauthorized, (await PostAsync(helpdesk, route)).Item1);
    }

    [Fact]
    public async Task ScriptSyncsFinishForOwnersOnly()
    {
        var admin = await Stack.SignInAsync("admin@contoso.example");
        // Taken before the syncs so the shared collection's change time can be compared with it;
        // this works only while the test's clock and the stack's UTC times agree.
        var started = DateTime.UtcNow;
        // Guid.Empty in the route gives a sync "on all", as the result text shows.
        Assert.Equal((HttpStatusCode.OK, "ScriptSync on all: done"), await PostAsync(admin, $"/Data/scripts/{Guid.Empty}/sync"));
        Assert.Equal((HttpStatusCode.OK, "RunnerScriptCollectionSync on all: done"), await PostAsync(admin, $"/Data/scriptcollections/{Guid.Empty}/sync"));
        // The shared collection is written anew by the sync.
        var shared = JsonNode.Parse(await admin.GetStringAsync("/Data/scriptcollections")).AsArray().Single(n => (bool)n["Internal"]);
        Assert.True((DateTime)shared["ChangedUtc"] >= started);

        var helpdesk = await Stack.SignInAsync("helpdesk@contoso.example");
        Assert.Equal(HttpStatusCode.Unauthorized, (await PostAsync(helpdesk, $"/Data/scripts/{Guid.Empty}/sync")).Item1);
        Assert.Equal(HttpStatusCode.Unauthorized, (await PostAsync(helpdesk, $"/Data/scriptcollections/{Guid.Empty}/sync")).Item1);
    }

    [Fact]
    public async Task ActionsAreListedReadByTheirCreatorAndCancelled()
    {
        var admin = await Stack.SignInAsync("admin@contoso.example");
        // The status is ignored; FinishedAsync's result checks the job instead.
        var (_, id) = await PostAsync(admin, $"/Data/hostpools/{Pooled}/addhosts", async: true);
        Assert.Equal((HttpStatusCode.OK, "HostPoolAddHosts on hp-pooled: done"), await FinishedAsync(admin, $"/Data/actions/{id}"));
        // The filter by action type must still list this action.
        Assert.Contains(JsonNode.Parse(await admin.GetStringAsync("/Data/actions?filterActions=HostPoolAddHosts")).AsArray(), n => (string)n["Id"] == id);

        var helpdesk = await Stack.SignInAsync("helpdesk@contoso.example");
        // A user who did not create the action gets 403, not the 401 used for role checks.
        Assert.Equal(HttpStatusCode.Forbidden, (await helpdesk.GetAsync($"/Data/actions/{id}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await admin.GetAsync($"/Data/actions/{Guid.NewGuid()}")).StatusCode);

        // A finished action keeps its state.
        Assert.Equal(HttpStatusCode.Conflict, (await admin.GetAsync($"/Data/actions/{id}/cancel")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await admin.GetAsync($"/Data/actions/{id}")).StatusCode);

        // A failing request gets the error page, not the exception.
        var failed = await admin.GetAsync("/Data/actions?top=many");
        Assert.Equal(HttpStatusCode.InternalServerError, failed.StatusCode);
        Assert.Contains("<title>Error</title>", await failed.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task EngineFlagsAreLoggedAndSecurityCheckIsDueOnce()
    {
        var admin = await Stack.SignInAsync("admin@contoso.example");
        // Restart answers with the text "true" at once, while update answers 202.
        Assert.Equal("true", await admin.GetStringAsync("/Data/engine/restart"));
        Assert.Equal(HttpStatusCode.Accepted, (await admin.GetAsync("/Data/engine/update")).StatusCode);
        var log = "";
        // The log entry is written later, so the log is read up to 20 times, every 250 ms, waiting
        // before each read.
        for (var i = 0; i < 20 && !log.Contains("requested by admin@contoso.example"); i++)
        {
            await Task.Delay(250);
            log = await admin.GetStringAsync("/Data/engine/downloadlogfile");
        }
        Assert.Contains("Restart/update of the engine requested by admin@contoso.example: noted", log);

        // Only the instance with Hydra-Index 0 runs the check, once until the flag file is 46 hours old.
        var first = (string)JsonNode.Parse(File.ReadAllText(Path.Combine(Stack.Repo, "stubs/Cloud/cloud.json")))["secrets"]["Hydra-Index"] == "0";
        Assert.Equal(first ? "true" : "false", await admin.GetStringAsync("/Data/checkSecurity"));
        // The second call answers "false" because the first one has already set the flag.
        Assert.Equal("false", await admin.GetStringAsync("/Data/checkSecurity"));

        var helpdesk = await Stack.SignInAsync("helpdesk@contoso.example");
        Assert.Equal(HttpStatusCode.Unauthorized, (await helpdesk.GetAsync("/Data/engine/restart")).StatusCode);
        // The helpdesk gets "false", not 401, from the check route, while restart is refused.
        Assert.Equal("false", await helpdesk.GetStringAsync("/Data/checkSecurity"));
    }

    [Fact]
    public async Task RestJobsAreReportedByRestActions()
    {
        var client = Stack.Anonymous();
        client.DefaultRequestHeaders.Add("ApiKey", "rest-key-standin");
        foreach (var (method, route, result) in new[]
        {
            (HttpMethod.Post, $"/Rest/sessionhosts/{Avd1}/resize", "SessionHostResize on vm-avd-1.contoso.example: done"),
            (HttpMethod.Post, $"/Rest/sessionhosts/{Avd1}/scriptorscriptcollection", "ApplyScriptOrCollection on vm-avd-1.contoso.example: done"),
            (HttpMethod.Post, $"/Rest/hostpools/{Pooled}/addhostspartial", "AddSessionHostsPartial on hp-pooled: done")
        })
        {
            // No mode header is sent, yet Rest jobs answer 202 with the id. StringContent without
            // a media type sends text/plain, unlike PostAsync's JSON.
            var response = await client.SendAsync(new HttpRequestMessage(method, route) { Content = new StringContent("{}") });
            Assert.Equal(HttpStatusCode.Accepted, response.StatusCode);
            // The id body is placed straight into the Rest actions route and polled there.
            Assert.Equal((HttpStatusCode.OK, result), await FinishedAsync(client, $"/Rest/actions/{await response.Content.ReadAsStringAsync()}"));
        }
        // An unknown Rest action answers 501 even through GET.
        Assert.Equal(HttpStatusCode.NotImplemented, (await client.GetAsync($"/Rest/sessionhosts/{Avd1}/explode")).StatusCode);
    }
}
