/*
 * Checks agent jobs in two ways. AgentJobTests drives the running stack over HTTP as signed-in
 * users: it waits until the connected agent hosts appear in the /Debug/ws list, then lists
 * processes, kills them, runs scripts and restarts endpoints, checking both the results and the
 * refusals. AgentConnectionTests builds a small web host of its own with just the /ws and /wsx
 * socket handlers, on a throwaway database that holds the agent key, and connects ClientWebSocket
 * clients as agents to test key checks, answer matching, timeouts, connection replacement and
 * one-time script hand-out. The xUnit collections keep tests that share the stack or the static
 * repository from running side by side.
 */
using System.Net;
using System.Net.WebSockets;
using System.Text.Json.Nodes;
using HydraShared;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json;
using Portal.Models;
using Websockets;
using Xunit;

namespace Portal.Tests;

/// <summary>Agent jobs through the portal, answered by the agent stand-in of the stack.</summary>
[Collection("Stack")]
public class AgentJobTests
{
    /// <summary>
    /// Ids of the scene, of its first session host and of the endpoint that the tests act on; the
    /// endpoint id also serves as the sign that the agents have connected.
    /// </summary>
    const string Scene = "44444444-4444-4444-4444-444444444444", Avd0 = "77777777-7777-7777-7777-777777777701", Endpoint = "88888888-8888-8888-8888-888888888801";

    /// <summary>Signs the admin in once the agent stand-in has connected its hosts.</summary>
    static async Task<HttpClient> AdminAsync()
    {
        // Every job test starts here, so none of them acts before the agent hosts are reachable.
        var admin = await Stack.SignInAsync("admin@contoso.example");
        // Polls up to 60 times at 500 ms, about 30 seconds in all; if the endpoint never shows up
        // it returns anyway, and the first assertion that needs the agent then fails.
        for (var i = 0; i < 60 && !(await admin.GetStringAsync("/Debug/ws")).Contains(Endpoint); i++) await Task.Delay(500);
        return admin;
    }

    static async Task<JsonArray> ProcessesAsync(HttpClient client, string route)
    {
        // A process route answers with a JSON object whose ResultString holds the process array as
        // a serialized string, so the body is parsed twice: once for the wrapper and once for the
        // array.
        return JsonNode.Parse((string)JsonNode.Parse(await client.GetStringAsync(route))["ResultString"]).AsArray();
    }

    [Fact]
    public async Task KilledProcessIsGoneFromTheNextList()
    {
        var admin = await AdminAsync();
        // Takes the Id of the first msedge.exe process on the host.
        var pid = (int)(await ProcessesAsync(admin, $"/Data/sessionhosts/{Avd0}/processes")).First(p => (string)p["Name"] == "msedge.exe")["Id"];

        // A kill is a POST with no body, and it answers with the plain text "Done"; the next
        // listing must then lack that pid.
        Assert.Equal("Done", await (await admin.PostAsync($"/Data/sessionhosts/{Avd0}/processes/{pid}/kill", null)).Content.ReadAsStringAsync());
        Assert.DoesNotContain(await ProcessesAsync(admin, $"/Data/sessionhosts/{Avd0}/processes"), p => (int)p["Id"] == pid);
    }

    [Fact]
    public async Task NeitherAGetNorAReaderKillsAProcess()
    {
        var admin = await AdminAsync();
        // Covers a session host, a user session and an endpoint, each paired with a process name
        // that its list is expected to hold.
        foreach (var (route, name) in new[] { ($"/Data/sessionhosts/{Avd0}/processes", "OUTLOOK.EXE"),
            ("/Data/usersessions/cccccccc-0000-0000-0000-000000000002/processes", "explorer.exe"), ($"/Data/endpoints/{Endpoint}/processes", "explorer.exe") })
        {
            var pid = (int)(await ProcessesAsync(admin, route)).First(p => (string)p["Name"] == name)["Id"];
            // A GET to the kill route must not kill; its status is not checked, only that the pid
            // is still listed afterwards.
            await admin.GetAsync($"{route}/{pid}/kill");
            Assert.Contains(await ProcessesAsync(admin, route), p => (int)p["Id"] == pid);
        }

        // The guest, given a reader's role on the scene, lists the host's processes but kills none.
        var rows = JsonNode.Parse(await admin.GetStringAsync("/Data/rbacs")).AsArray().Where(n => (string)n["SceneId"] == Scene).ToList();
        // Role 100 is the value this test gives the guest.
        var reader = new JsonObject { ["UpnOrGroupName"] = "guest@contoso.example", ["Role"] = 100, ["Note"] = "Guest reads the scene" };
        // The post carries the scene's full row list plus the guest's row. The rows are
        // deep-cloned because a JsonNode that already belongs to the parsed array cannot be added
        // to a second one.
        Assert.Equal(HttpStatusCode.OK, (await admin.PostAsync($"/Data/scenes/{Scene}/scenestorerolebasedaccesses", Json(new JsonArray(rows.Select(n => n.DeepClone()).Append(reader).ToArray())))).StatusCode);
        try
        {
            var guest = await Stack.SignInAsync("guest@contoso.example");
            // The pid is looked up with the admin client, so the lookup does not depend on the
            // guest's rights.
            var pid = (int)(await ProcessesAsync(admin, $"/Data/sessionhosts/{Avd0}/processes")).First(p => (string)p["Name"] == "OUTLOOK.EXE")["Id"];
            // The refusal comes back as the text "Permission denied"; the status code is not
            // checked.
            Assert.Equal("Permission denied", await (await guest.PostAsync($"/Data/sessionhosts/{Avd0}/processes/{pid}/kill", null)).Content.ReadAsStringAsync());
            Assert.Contains(await ProcessesAsync(admin, $"/Data/sessionhosts/{Avd0}/processes"), p => (int)p["Id"] == pid);
        }
        finally
        {
            // Posts the old rows back without the guest's row, so later tests see the scene's
            // access as it was, even if an assertion failed.
            await admin.PostAsync($"/Data/scenes/{Scene}/scenestorerolebasedaccesses", Json(new JsonArray(rows.Select(n => n.DeepClone()).ToArray())));
        }
    }

    /// <summary>
    /// Sends a JsonNode as a UTF-8 application/json body.
    /// </summary>
    static StringContent Json(JsonNode body) => new StringContent(body.ToJsonString(), System.Text.Encoding.UTF8, "application/json");

    [Fact]
    public async Task MyHostsListAHostWithoutStoredDetailsWhileAgentsAreConnected()
    {
        var admin = await AdminAsync();
        // vm-pers-2 has no stored details and no agent.
        Assert.Contains(JsonNode.Parse(await admin.GetStringAsync("/Data/my/sessionhosts")).AsArray(), n => (string)n["Id"] == "77777777-7777-7777-7777-777777777705");
    }

    [Fact]
    public async Task EndpointRowsNameTheirEndpoint()
    {
        var admin = await AdminAsync();
        // Single() also asserts that this tenant has exactly one endpoint row.
        var row = JsonNode.Parse(await admin.GetStringAsync("/Data/tenants/44444444-4444-4444-4444-444444444444/endpoints")).AsArray().Single();
        Assert.Equal(("CONTOSO-LT-0042", Endpoint), ((string)row["ComputerName"], (string)row["Id"]));
        Assert.NotEmpty(await ProcessesAsync(admin, $"/Data/endpoints/{row["Id"]}/processes"));
    }

    [Fact]
    public async Task RunScriptReturnsWhatTheAgentRan()
    {
        var admin = await AdminAsync();
        // The body is a script id as plain text; the answer is the agent's report of what it ran.
        var run = await admin.PostAsync($"/Data/endpoints/{Endpoint}/runscript", new StringContent("eeeeeeee-0000-0000-0000-000000000001"));
        Assert.Equal($"Ran 1 script(s) on {Endpoint} with 10 global variables set: Collect host information", await run.Content.ReadAsStringAsync());

        // A random endpoint id that no agent knows yields 404 for a restart.
        Assert.Equal(HttpStatusCode.NotFound, (await admin.PostAsync($"/Data/endpoints/{Guid.NewGuid()}/restart", new StringContent(""))).StatusCode);
    }
}

/// <summary>The /ws and /wsx handlers in a host of their own, with test agents; the key lives in the (static) repository.</summary>
[Collection("Repository")]
public class AgentConnectionTests : IAsyncLifetime
{
    /// <summary>
    /// The host id in resource-id form; some calls send it upper-cased to show that host ids match
    /// regardless of case.
    /// </summary>
    const string Host = "/subscriptions/s/resourceGroups/rg/providers/Microsoft.Compute/virtualMachines/vm-test";
    WebApplication app;
    NotificationsMessageHandler handler;
    string key;
    Uri server;
    /// <summary>
    /// A new class instance is made for each test, so each test gets one 20-second budget that is
    /// shared by all its receives and waits.
    /// </summary>
    readonly CancellationToken limit = new CancellationTokenSource(TimeSpan.FromSeconds(20)).Token;

    public async Task InitializeAsync()
    {
        // A fresh temporary database path per test, so runs never see each other's data.
        var settings = new Dictionary<string, string> { ["config:DatabasePath"] = Path.Combine(Path.GetTempPath(), $"hydra-tests-{Guid.NewGuid():N}", "hydra.db") };
        // Order matters here: Hydra is configured first, then the database is opened, and only
        // then is the agent key read, since that key is kept in the database.
        Hydra.HydraClassInit(NullLogger.Instance, null, new ConfigurationBuilder().AddInMemoryCollection(settings).Build());
        await Hydra.InitializeDatabaseConnectionAndLogAnalyticsAsync();
        key = await AuthenticationEngine.GetWebSocketKeyAsync();

        var builder = WebApplication.CreateBuilder();
        // Port 0 lets the OS pick a free port; app.Urls gives the real address once the app has
        // started.
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        builder.Services.AddWebSocketManager();
        app = builder.Build();
        app.UseWebSockets();
        // The handler is taken from the container and is the same instance that serves /ws, so the
        // test can check HostExist and send requests through it.
        handler = app.Services.GetService<NotificationsMessageHandler>();
        app.MapWebSocketManager("/ws", handler: handler);
        // Lets /wsx hand out scripts that were stored with ScriptSockets.SetScript.
        WebSocketDataHandler.ScriptLookup = ScriptSockets.GetScript;
        app.MapWebSocketManager("/wsx", handler: app.Services.GetService<WebSocketDataHandler>());
        await app.StartAsync();
        server = new Uri(app.Urls.First());
    }

    public async Task DisposeAsync() => await app.DisposeAsync();

    async Task<ClientWebSocket> ConnectAsync(string path, string hello)
    {
        var socket = new ClientWebSocket();
        // The first text message on the socket is the hello that the server reads.
        await socket.ConnectAsync(new Uri("ws://" + server.Authority + path), default);
        await WebSocketText.SendAsync(socket, hello, default);
        return socket;
    }

    Task<ClientWebSocket> AgentAsync(string id, string agentKey)
    {
        return ConnectAsync("/ws", JsonConvert.SerializeObject(new AgentHello { Id = id, Version = 3000001, Key = agentKey }));
    }

    async Task ConnectedAsync()
    {
        // Waits up to 50 × 100 ms = 5 s for the agent to register; if it never does, the caller's
        // later assertions fail.
        for (var i = 0; i < 50 && !handler.HostExist(Host); i++) await Task.Delay(100);
    }

    [Fact]
    public async Task RequestsGetTheirOwnAnswerOrFailWithoutThrowing()
    {
        // With no agent connected the call returns (false, "not connected") instead of throwing.
        var absent = await handler.RequestAnswerAsync(Host, new Communication { Type = CommunicationType.Restart }, 1);
        Assert.Equal((false, "not connected"), (absent.Success, absent.Message));

        using var agent = await AgentAsync(Host, key);
        await ConnectedAsync();
        // Two requests are in flight at once, the first addressed to the upper-cased host id.
        var first = handler.RequestAnswerAsync(Host.ToUpperInvariant(), new Communication { Type = CommunicationType.GetProcess, Content = "1" }, 10);
        var second = handler.RequestAnswerAsync(Host, new Communication { Type = CommunicationType.GetProcess, Content = "2" }, 10);
        var requests = new[] { await WebSocketText.ReceiveAsync(agent, limit), await WebSocketText.ReceiveAsync(agent, limit) }.Select(JsonConvert.DeserializeObject<Communication>);
        // The agent answers in reverse order with each request's own Id; each call still gets the
        // reply carrying its own content, so replies are matched by Id and not by arrival order.
        foreach (var request in requests.Reverse())
        {
            await WebSocketText.SendAsync(agent, JsonConvert.SerializeObject(new Communication { Id = request.Id, Type = CommunicationType.RequestReply, Content = "session " + request.Content }), default);
        }
        Assert.Equal((true, "session 1"), ((await first).Success, (await first).ResultString));
        Assert.Equal((true, "session 2"), ((await second).Success, (await second).ResultString));

        // The agent never answers this Restart, so the call ends as (false, "timeout");
        // WaitAsync(limit) keeps a hanging call from stalling the test.
        var silent = await handler.RequestAnswerAsync(Host, new Communication { Type = CommunicationType.Restart }, 1).WaitAsync(limit);
        Assert.Equal((false, "timeout"), (silent.Success, silent.Message));
    }

    [Fact]
    public async Task WrongKeyIsRefusedAndANewConnectionReplacesTheOld()
    {
        using var intruder = await AgentAsync(Host, "wrong");
        // A wrong key makes the server close the socket: the receive returns null, the close
        // status is PolicyViolation and the host is not registered.
        Assert.Null(await WebSocketText.ReceiveAsync(intruder, limit));
        Assert.Equal(WebSocketCloseStatus.PolicyViolation, intruder.CloseStatus);
        Assert.False(handler.HostExist(Host));

        using var old = await AgentAsync(Host, key);
        await ConnectedAsync();
        // A second connection for the same host, even with the id in another case, replaces the
        // first, and a receive on the old socket throws.
        using var current = await AgentAsync(Host.ToUpperInvariant(), key);
        await Assert.ThrowsAnyAsync<WebSocketException>(() => WebSocketText.ReceiveAsync(old, limit));
        // A message sent to the host reaches the newer connection.
        await handler.SendMessage2HostAsync(Host, new Communication { Type = CommunicationType.KillProcessById, Content = "42" });
        Assert.Equal("42", JsonConvert.DeserializeObject<Communication>(await WebSocketText.ReceiveAsync(current, limit)).Content);
    }

    [Fact]
    public async Task ScriptIsHandedOutOnlyOnce()
    {
        var identifier = ScriptSockets.SetScript("RunScript -Id \"1\"");
        // The first fetch with the identifier gets the script and the second gets an empty string,
        // so a script is handed out just once.
        foreach (var expected in new[] { "RunScript -Id \"1\"", "" })
        {
            using var fetch = await ConnectAsync("/wsx", identifier);
            Assert.Equal(expected, await WebSocketText.ReceiveAsync(fetch, limit));
        }
        // A plain HTTP GET to /wsx without a WebSocket upgrade gets 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await new HttpClient().GetAsync(new Uri(server, "/wsx"))).StatusCode);
    }
}
