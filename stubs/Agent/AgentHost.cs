// Stands in for one session-host or endpoint agent. Its state: a process list built from agents.json (the system
// processes in session 0, the session processes in each user session), its addresses, version and memory. It
// answers every CommunicationType the portal sends from that state (a kill removes the process, a restart starts
// the list afresh) and fetches run scripts over /wsx. The stand-in itself never goes down on restart or shutdown.
using System.Net.WebSockets;
using System.Text.RegularExpressions;
using HydraShared;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Websockets;

class AgentProcess
{
    public int Id { get; set; }
    public string Name { get; set; }
    public int SessionId { get; set; }
    public string UserName { get; set; }
    public int MemoryMb { get; set; }
    public float Cpu => (Id * 7 + DateTime.UtcNow.Second) % 13 / 2f;
}

class AgentHost
{
    readonly string id;
    readonly string name;
    readonly string computerName;
    readonly int version;
    readonly string localIp;
    readonly string externalIp;
    readonly int memoryMb;
    readonly Dictionary<int, string> sessions;
    readonly string[] systemProcesses;
    readonly string[] sessionProcesses;
    readonly Uri portal;
    readonly ILogger logger;
    List<AgentProcess> processes = new List<AgentProcess>();
    int nextPid = 1000;
    int restarts;
    int intuneSyncs;
    bool appRegistered = true;
    string secret;

    public AgentHost(JToken host, JToken data, Uri portal, ILogger logger)
    {
        id = (string)host["id"];
        name = id.Split('/').Last();
        computerName = (string)host["computerName"];
        version = (int)host["version"];
        localIp = (string)host["localIp"];
        externalIp = (string)host["externalIp"];
        memoryMb = (int)host["memoryMb"];
        sessions = ((JObject)host["sessions"]).Properties().ToDictionary(p => int.Parse(p.Name), p => (string)p.Value);
        systemProcesses = data["systemProcesses"].ToObject<string[]>();
        sessionProcesses = data["sessionProcesses"].ToObject<string[]>();
        this.portal = portal;
        this.logger = logger;
        StartProcesses();
    }

    void StartProcesses()
    {
        processes = systemProcesses.Select(p => NewProcess(p, 0, "SYSTEM"))
            .Concat(sessions.SelectMany(s => sessionProcesses.Select(p => NewProcess(p, s.Key, s.Value)))).ToList();
    }

    AgentProcess NewProcess(string processName, int sessionId, string user)
    {
        nextPid += 4;
        return new AgentProcess { Id = nextPid, Name = processName, SessionId = sessionId, UserName = user, MemoryMb = 20 * processName.Length + 50 * sessionId };
    }

    /// <summary>Connects as this host, answers requests until the socket ends, and tries again.</summary>
    public async Task RunAsync()
    {
        string lastState = null;
        while (true)
        {
            string state;
            try
            {
                using var socket = new ClientWebSocket();
                var key = await AuthenticationEngine.GetWebSocketKeyAsync();
                await socket.ConnectAsync(new Uri(portal, "/ws"), CancellationToken.None);
                await WebSocketText.SendAsync(socket, JsonConvert.SerializeObject(new AgentHello { Id = id, Version = version, Key = key }), CancellationToken.None);
                string text;
                while ((text = await WebSocketText.ReceiveAsync(socket, CancellationToken.None)) != null)
                {
                    if (lastState != "connected")
                    {
                        lastState = "connected";
                        logger.LogInformation($"{name} connected to {portal}");
                    }
                    var request = JsonConvert.DeserializeObject<Communication>(text);
                    var answer = new Communication { Id = request.Id, Type = CommunicationType.RequestReply, Content = await AnswerAsync(request) };
                    logger.LogInformation($"{name}: {request.Type} -> {answer.Content[..Math.Min(answer.Content.Length, 120)]}");
                    await WebSocketText.SendAsync(socket, JsonConvert.SerializeObject(answer), CancellationToken.None);
                }
                state = $"closed by the portal: {socket.CloseStatus} {socket.CloseStatusDescription}";
            }
            catch (Exception ex)
            {
                state = ex.Message;
            }
            if (state != lastState)
            {
                logger.LogInformation($"{name}: {state}; retrying");
                lastState = state;
            }
            await Task.Delay(3000);
        }
    }

    async Task<string> AnswerAsync(Communication request)
    {
        switch (request.Type)
        {
            case CommunicationType.Information:
            case CommunicationType.InfrastructureInformation:
            case CommunicationType.EndpointInformation:
                var used = 100f * processes.Sum(p => p.MemoryMb) / memoryMb;
                return JsonConvert.SerializeObject(new DeviceInformation
                {
                    // An endpoint's id is the GUID of its /endpoints/{guid} path.
                    Id = Guid.TryParse(name, out var endpointId) ? endpointId : Guid.Empty,
                    ComputerName = computerName,
                    MemoryUsage = used,
                    MemoryFree = 100f - used,
                    ProcessorUsage = Math.Min(100f, processes.Sum(p => p.Cpu)),
                    ProcessorQueueLength = processes.Count(p => p.Cpu > 4),
                    DiskQueueLength = sessions.Count / 2f,
                    UserInputDelay = processes.Count(p => p.SessionId > 0) * 1.5f
                });
            case CommunicationType.Activity:
            case CommunicationType.GetProcesses:
            case CommunicationType.Command:
            case CommunicationType.AgentCommandGetProcesses:
            case CommunicationType.GetProcess:
            case CommunicationType.GetProcessRequest_16:
                // A session id lists that session's processes; the negative values the portal sends list all.
                var all = !int.TryParse(request.Content, out var sessionId) || sessionId < 0;
                return JsonConvert.SerializeObject(processes.Where(p => all || p.SessionId == sessionId));
            case CommunicationType.KillProcessById:
            case CommunicationType.ProcessKill:
            case CommunicationType.SendProcessKill:
                var killed = processes.RemoveAll(p => p.Id.ToString() == request.Content?.Trim());
                return killed > 0 ? $"Process {request.Content} ended" : $"Process {request.Content} not found";
            case CommunicationType.Restart:
                restarts++;
                StartProcesses();
                return $"{name} restarted ({restarts} since the agent started), {processes.Count} processes running";
            case CommunicationType.Shutdown:
                return $"{name} shutting down, ending {processes.Count} processes";
            case CommunicationType.RemoveAppRegistration:
                var wasRegistered = appRegistered;
                appRegistered = false;
                return wasRegistered ? $"App registration of {name} removed" : $"{name} has no app registration";
            case CommunicationType.RestartServiceIntuneManagementExtension:
                var intune = processes.RemoveAll(p => p.Name == "IntuneManagementExtension.exe") > 0;
                var started = NewProcess("IntuneManagementExtension.exe", 0, "SYSTEM");
                processes.Add(started);
                return $"IntuneManagementExtension {(intune ? "restarted" : "started")} as process {started.Id}";
            case CommunicationType.SyncWithIntune:
                intuneSyncs++;
                return $"Intune sync of {name} started ({intuneSyncs} since the agent started)";
            case CommunicationType.GetLocalataandExternalIp:
                return $"Local IP: {localIp}, external IP: {externalIp}";
            case CommunicationType.UpdateHydraAgent:
                return $"Agent version {version} is the latest, nothing to update";
            case CommunicationType.UpdateSecret:
                var changed = secret != request.Content;
                secret = request.Content;
                return changed ? $"Secret updated ({secret?.Length ?? 0} characters)" : "Secret unchanged";
            case CommunicationType.UpdateScript:
                return await RunScriptAsync(request.Content);
            default:
                return $"{request.Type} is not supported by this agent";
        }
    }

    /// <summary>Fetches the script handed out under the identifier over /wsx and "runs" it: reads its RunScript calls.</summary>
    async Task<string> RunScriptAsync(string identifier)
    {
        string script;
        using (var socket = new ClientWebSocket())
        {
            await socket.ConnectAsync(new Uri(portal, "/wsx"), CancellationToken.None);
            await WebSocketText.SendAsync(socket, identifier ?? "", CancellationToken.None);
            script = await WebSocketText.ReceiveAsync(socket, CancellationToken.None);
            await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
        }
        if (string.IsNullOrEmpty(script))
        {
            return "No script was handed out for this identifier";
        }
        var names = Regex.Matches(script, "^RunScript .*-Name64 \"([^\"]*)\"", RegexOptions.Multiline).Select(m => m.Groups[1].Value.DecodeFrom64()).ToList();
        var variables = Regex.Matches(script, @"^\$global:Hydra_\w+=", RegexOptions.Multiline).Count;
        return $"Ran {names.Count} script(s) on {name} with {variables} global variables set: {string.Join(", ", names)}";
    }
}
