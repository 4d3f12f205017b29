// Stands in for the agents that run on session hosts and endpoints, programs that are not part of this project.
// It connects to the portal's /ws once for every host in agents.json (the session hosts' VM resource ids and
// /endpoints/{guid} for an endpoint), each with its version and the key it reads from the portal's database
// (AuthenticationEngine.GetWebSocketKeyAsync, the key a real agent's installer is handed), and answers the portal's
// requests from each host's own small state (AgentHost.cs). It reconnects when the portal restarts.
// Usage: Agent [portal url, default wss://localhost:5001]. Settings as in the portal, from environment variables
// and the command line: config:LocalExchangePath, config:DatabasePath.
using HydraShared;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;

static class Agent
{
    static async Task Main(string[] args)
    {
        var portal = args.FirstOrDefault(a => a.StartsWith("ws")) ?? "wss://localhost:5001";
        var configuration = new ConfigurationBuilder().AddEnvironmentVariables().AddCommandLine(args.Where(a => a != portal).ToArray()).Build();
        var logger = LoggerFactory.Create(n => n.AddSimpleConsole(o => o.SingleLine = true)).CreateLogger("Agent");

        Hydra.HydraClassInit(logger, null, configuration);
        await Hydra.InitializeDatabaseConnectionAndLogAnalyticsAsync();

        var data = JObject.Parse(await File.ReadAllTextAsync(Path.Combine(AppContext.BaseDirectory, "agents.json")));
        var hosts = data["hosts"].Select(h => new AgentHost(h, data, new Uri(portal), logger)).ToList();
        await Task.WhenAll(hosts.Select(h => h.RunAsync()));
    }
}
