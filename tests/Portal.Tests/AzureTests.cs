/*
 * Checks portal routes that read or change cloud resources on the running stack. Most tests sign
 * in as admin and compare the JSON answers with the fixed subscription, resource groups, images,
 * sizes, file shares and site that the stack serves, and many also expect 401 for a user without
 * the needed role. Some tests call the stack's Cloud service directly with a client-credentials
 * token to change its state, by deleting a role assignment or rewriting a vault secret, and then
 * put the old state back in a finally block or a last loop pass so that later tests find it as
 * before.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;
using Xunit;

namespace Portal.Tests;

[Collection("Stack")]
public class AzureTests
{
    const string Scene = "44444444-4444-4444-4444-444444444444";
    const string SubscriptionId = "33333333-3333-3333-3333-333333333333";
    const string Subscription = "/subscriptions/" + SubscriptionId;
    const string Account = Subscription + "/resourceGroups/rg-avd/providers/Microsoft.Storage/storageAccounts/stavdprofiles";
    /// <summary>
    /// Kept for its RunDir, where the security check's flag file lives.
    /// </summary>
    readonly Stack stack;

    public AzureTests(Stack stack)
    {
        this.stack = stack;
    }

    static async Task<JsonNode> GetJsonAsync(HttpClient client, string route) => JsonNode.Parse(await client.GetStringAsync(route));

    /// <summary>A client of the Cloud stand-in with a token of the scene's service principal.</summary>
    static async Task<HttpClient> CloudAsync()
    {
        // Posts a client-credentials form to the token route under the tenant path, then sends the
        // returned access_token as a Bearer header on every later call.
        var client = new HttpClient { BaseAddress = new Uri(Stack.Cloud) };
        var token = await client.PostAsync("/11111111-1111-1111-1111-111111111111/oauth2/v2.0/token", new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["grant_type"] = "client_credentials", ["client_id"] = "55555555-5555-5555-5555-555555555555", ["client_secret"] = "scene-secret", ["scope"] = Stack.Cloud + "/.default"
        }));
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", (string)JsonNode.Parse(await token.Content.ReadAsStringAsync())["access_token"]);
        return client;
    }

    [Fact]
    public async Task SceneLookupsListTheResourcesOfTheScenesSubscriptions()
    {
        var admin = await Stack.SignInAsync("admin@contoso.example");
        Assert.Equal("Stand-in Subscription", (string)(await GetJsonAsync(admin, $"/Data/scenes/{Scene}/subscriptions"))[0]["DisplayName"]);
        var groups = (await GetJsonAsync(admin, $"/Data/scenes/{Scene}/resourcegroups")).AsArray();
        Assert.Equal("Stand-in Subscription", (string)groups.First(g => (string)g["Name"] == "rg-avd")["SubscriptionName"]);
        Assert.Equal("V2", (string)(await GetJsonAsync(admin, $"/Data/scenes/{Scene}/galleryimages"))[0]["HyperV"]);
        Assert.Equal("HCI cluster Frankfurt", (string)(await GetJsonAsync(admin, $"/Data/scenes/{Scene}/customlocations"))[0]["DisplayName"]);
        Assert.Equal("vnet-avd (westeurope)", (string)(await GetJsonAsync(admin, $"/Data/scenes/{Scene}/networks"))[0]["NameAndLocation"]);
        var avd = await GetJsonAsync(admin, $"/Data/scenes/{Scene}/avdresources/resources");
        // The AVD lookup lists a workspace named law-avd and two subscriptions.
        Assert.Equal(("law-avd", 2), ((string)avd["LogAnalyticsWorkspaces"][0]["Name"], avd["Subscriptions"].AsArray().Count));

        // An unknown scene gives the lookup no scene, and no role gives 401.
        Assert.Empty((await GetJsonAsync(admin, $"/Data/scenes/{Guid.NewGuid()}/subscriptions")).AsArray());
        var guest = await Stack.SignInAsync("guest@contoso.example");
        // A guest with no role on the scene gets 401.
        Assert.Equal(HttpStatusCode.Unauthorized, (await guest.GetAsync($"/Data/scenes/{Scene}/subscriptions")).StatusCode);
    }

    [Fact]
    public async Task RolloutResourcesComeFromTheSubscriptionAndRegion()
    {
        var admin = await Stack.SignInAsync("admin@contoso.example");
        var rollout = $"/Data/scenes/{Scene}/rolloutResources";
        var regions = (await GetJsonAsync(admin, $"{rollout}/subscriptions/{SubscriptionId}/locations")).AsArray().Select(r => (string)r["Name"]);
        // The regions come in this exact order.
        Assert.Equal(new[] { "germanywestcentral", "northeurope", "westeurope", "eastus" }, regions);

        var sizes = (await GetJsonAsync(admin, $"{rollout}/Default/VmSizes"))["VmSizes"].AsArray();
        // Basic_A1 comes first, with an empty Family.
        Assert.Equal(("Basic_A1", ""), ((string)sizes[0]["Id"], (string)sizes[0]["Family"]));
        // The display name pads the short size name and the counts into fixed-width columns and
        // marks confidential sizes.
        Assert.Equal("DC4as_v5        (Cores:   4,GB-Ram:   16, Confidential VM)", (string)sizes.First(s => (string)s["Id"] == "Standard_DC4as_v5")["Name"]);

        var westeurope = await GetJsonAsync(admin, $"{rollout}/subscriptions/{SubscriptionId}/locations/westeurope");
        Assert.Equal(new[] { "rg-avd", "rg-portal" }, westeurope["ResourceGroups"].AsArray().Select(g => (string)g["Name"]));
        Assert.Equal("nsg-hosts", (string)westeurope["Nsgs"][0]["Name"]);
        Assert.Contains(westeurope["VmSizes"].AsArray(), s => (string)s["Id"] == "Standard_DC4as_v5");
        var eastus = await GetJsonAsync(admin, $"{rollout}/subscriptions/{SubscriptionId}/locations/eastus");
        // Standard_DC4as_v5 is offered in westeurope but not in eastus.
        Assert.DoesNotContain(eastus["VmSizes"].AsArray(), s => (string)s["Id"] == "Standard_DC4as_v5");
        // The cl-hci extended location yields no VM sizes.
        Assert.Empty((await GetJsonAsync(admin, $"{rollout}/subscriptions/{SubscriptionId}/locations/westeurope/extendedLocations/cl-hci"))["VmSizes"].AsArray());

        // The "Newest" entry of a gallery image points at the image definition.
        var suggested = await GetJsonAsync(admin, "/Data/hostpools/66666666-6666-6666-6666-666666666601/rolloutResources/suggestedImages");
        Assert.Equal(Subscription + "/resourceGroups/rg-avd/providers/Microsoft.Compute/galleries/galavd/images/win11-avd", (string)suggested[0]["Id"]);
    }

    [Fact]
    public async Task NativeScalingIsActiveForThePoolOfAnEnabledScalingPlan()
    {
        var admin = await Stack.SignInAsync("admin@contoso.example");
        Assert.Equal("true", await admin.GetStringAsync("/Data/hostpools/66666666-6666-6666-6666-666666666601/isnativescalingactive"));
        Assert.Equal("false", await admin.GetStringAsync("/Data/hostpools/66666666-6666-6666-6666-666666666602/isnativescalingactive"));
    }

    [Fact]
    public async Task AClosedHandleIsMissingFromTheNextHandleList()
    {
        var admin = await Stack.SignInAsync("admin@contoso.example");
        var share = (await GetJsonAsync(admin, "/Data/azure/fileshares"))[0];
        // 53687091200 bytes is 50 × 1073741824, i.e. 50 GiB in use out of a 1024 GB quota.
        Assert.Equal(("profiles", 53687091200L, 1024), ((string)share["ShareName"], (long)share["UsageBytes"], (int)share["QuotaGb"]));

        // The account's resource id is UTF-8 encoded, base64 encoded, and then has '/' replaced by
        // '_' and '+' by '-', so it fits in a single path segment.
        var handles = $"/Data/azure/fileshares/{Scene}/{Convert.ToBase64String(Encoding.UTF8.GetBytes(Account)).Replace('/', '_').Replace('+', '-')}/profiles/handles";
        var before = (await GetJsonAsync(admin, handles)).AsArray();
        var profile = before.First(h => ((string)h["Path"]).EndsWith("Profile_admin.vhdx"));
        // Close takes a JSON array of handle objects and answers "true".
        var closed = await admin.PostAsync(handles + "/close", new StringContent(new JsonArray(profile.DeepClone()).ToJsonString()));
        Assert.Equal("true", await closed.Content.ReadAsStringAsync());
        var after = (await GetJsonAsync(admin, handles)).AsArray();
        // Exactly one handle is gone, and it is the one that was closed.
        Assert.Equal(before.Count - 1, after.Count);
        Assert.DoesNotContain(after, h => (string)h["HandleId"] == (string)profile["HandleId"]);

        var helpdesk = await Stack.SignInAsync("helpdesk@contoso.example");
        // A helpdesk user gets 401 on the handle list.
        Assert.Equal(HttpStatusCode.Unauthorized, (await helpdesk.GetAsync(handles)).StatusCode);
    }

    [Fact]
    public async Task VmSizesAndDisksComeFromResourceGraph()
    {
        var admin = await Stack.SignInAsync("admin@contoso.example");
        var vms = (await GetJsonAsync(admin, $"/Data/{Scene}")).AsArray();
        // The scene's VMs are listed by name in this order.
        Assert.Equal(new[] { "vm-avd-0", "vm-avd-1", "vm-pers-0" }, vms.Select(v => (string)v["Name"]));

        var rest = Stack.Anonymous();
        // The REST routes are called with an ApiKey header instead of a sign-in.
        rest.DefaultRequestHeaders.Add("ApiKey", "rest-key-standin");
        var host = (await GetJsonAsync(rest, $"/Rest/hostpools/{Guid.Empty}/users/helpdesk@contoso.example/sessionhosts"))[0];
        // Host name, size and OS disk size of the user's personal host; the disk size is read as a
        // double.
        Assert.Equal(("vm-pers-0.contoso.example", "Standard_D8s_v5", 256.0), ((string)host["SessionHostName"], (string)host["VmSize"], (double)host["OsDiskSizeGb"]));
    }

    [Fact]
    public async Task PrincipalCheckReportsAMissingRoleAsInvalid()
    {
        var admin = await Stack.SignInAsync("admin@contoso.example");
        // With every role assignment in place, the check reports nothing as invalid.
        Assert.DoesNotContain("InvalidPrincipals", await admin.GetStringAsync("/Data/checkPrincipals"));

        var cloud = await CloudAsync();
        var assignment = Subscription + "/providers/Microsoft.Authorization/roleAssignments/a0000000-0000-0000-0000-000000000002?api-version=2022-04-01";
        // The deleted assignment's body is kept so the finally block can PUT it back.
        var removed = await (await cloud.DeleteAsync(assignment)).Content.ReadAsStringAsync();
        try
        {
            var messages = JsonNode.Parse(await admin.GetStringAsync("/Data/checkPrincipals")).AsArray().Select(m => (string)m).ToList();
            // The check ends its message list with "InvalidPrincipals" and names the missing role
            // in an "Error: " message.
            Assert.Equal("InvalidPrincipals", messages.Last());
            Assert.Contains(messages, m => m.StartsWith("Error: ") && m.EndsWith("lacks the roles Storage File Data Privileged Contributor."));
        }
        finally
        {
            // Restores the role assignment so later tests see all roles again.
            await cloud.PutAsync(assignment, new StringContent(removed, Encoding.UTF8, "application/json"));
        }
    }

    [Fact]
    public async Task WebAppRestartAndUpdateReachTheSite()
    {
        // Taken before the calls, so the site's restart and sync times must be no earlier than
        // this.
        var started = DateTimeOffset.UtcNow;
        var admin = await Stack.SignInAsync("admin@contoso.example");
        Assert.Equal("true", await admin.GetStringAsync("/Data/Restart"));
        Assert.Equal("true", await admin.GetStringAsync("/Data/Update"));
        var site = await GetJsonAsync(await CloudAsync(), Subscription + "/resourceGroups/rg-portal/providers/Microsoft.Web/sites/portal-contoso?api-version=2023-12-01");
        // Restart and Update each leave a time on the site that proves the call reached it.
        Assert.True(DateTimeOffset.Parse((string)site["properties"]["lastRestartUtc"]) >= started);
        Assert.True(DateTimeOffset.Parse((string)site["properties"]["lastSyncUtc"]) >= started);

        var helpdesk = await Stack.SignInAsync("helpdesk@contoso.example");
        Assert.Equal(HttpStatusCode.Unauthorized, (await helpdesk.GetAsync("/Data/Restart")).StatusCode);
    }

    [Fact]
    public async Task SecurityUpdateReloadsHydraIndexFromTheVault()
    {
        var admin = await Stack.SignInAsync("admin@contoso.example");
        var cloud = await CloudAsync();
        // Kept so the last loop pass can write the original index back.
        var original = (string)(await GetJsonAsync(cloud, "/secrets/Hydra-Index?api-version=7.4"))["value"];
        var flag = Path.Combine(stack.RunDir, "CheckSecurity.flag");
        // Only the instance with Hydra-Index 0 runs the security check (when its flag file is missing).
        foreach (var (index, due) in new[] { ("1", "false"), ("0", "true"), (original, null) })
        {
            // Rewrites the vault secret, and securityupdate makes the portal read it again.
            await cloud.PutAsync("/secrets/Hydra-Index?api-version=7.4", new StringContent(new JsonObject { ["value"] = index }.ToJsonString(), Encoding.UTF8, "application/json"));
            Assert.Equal(HttpStatusCode.OK, (await admin.PostAsync("/Data/engine/securityupdate", new StringContent("{}"))).StatusCode);
            // Deleting the flag file means the index alone decides whether the check is due.
            File.Delete(flag);
            if (due != null) Assert.Equal(due, await admin.GetStringAsync("/Data/checkSecurity"));
        }
    }
}
