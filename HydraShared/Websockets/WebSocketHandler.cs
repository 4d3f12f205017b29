using System.Collections.Concurrent;
using System.Net.WebSockets;
using HydraShared;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace Websockets
{
    /// <summary>An agent's open connection on /ws.</summary>
    public class AgentConnection
    {
        public string HostId { get; set; }
        public int Version { get; set; }
        public string Description { get; set; }
        public WebSocket Socket { get; set; }
        public SemaphoreSlim SendLock { get; } = new SemaphoreSlim(1, 1);
        public ConcurrentDictionary<Guid, TaskCompletionSource<Result>> Pending { get; } = new ConcurrentDictionary<Guid, TaskCompletionSource<Result>>();
    }

    /// <summary>
    /// The connected agents by host id (case-insensitive). A new connection of a host replaces
    /// the older one.
    /// </summary>
    public class ConnectionManager
    {
        readonly ConcurrentDictionary<string, AgentConnection> connections = new ConcurrentDictionary<string, AgentConnection>(StringComparer.OrdinalIgnoreCase);

        public AgentConnection Get(string hostId)
        {
            return hostId != null && connections.TryGetValue(hostId, out var connection) ? connection : null;
        }

        public ICollection<AgentConnection> All => connections.Values;

        /// <summary>Keeps the connection and returns the one it replaced, if any.</summary>
        public AgentConnection Add(AgentConnection connection)
        {
            AgentConnection replaced = null;
            connections.AddOrUpdate(connection.HostId, connection, (_, old) => { replaced = old; return connection; });
            return replaced;
        }

        /// <summary>Removes the connection unless a newer one has replaced it.</summary>
        public void Remove(AgentConnection connection)
        {
            connections.TryRemove(new KeyValuePair<string, AgentConnection>(connection.HostId, connection));
        }
    }

    /// <summary>
    /// Agents connect to /ws and send an AgentHello; a wrong key closes the socket. The portal then
    /// sends Communication frames (JSON), and the agent answers a request with a Communication
    /// carrying the request's Id, Type RequestReply and the answer text as Content.
    /// </summary>
    public class WebSocketHandler
    {
        protected ConnectionManager WebSocketConnectionManager { get; }

        public WebSocketHandler(ConnectionManager webSocketConnectionManager)
        {
            WebSocketConnectionManager = webSocketConnectionManager;
        }

        public bool HostExist(string hostId) => WebSocketConnectionManager.Get(hostId) != null;

        public bool HostsConnected() => WebSocketConnectionManager.All.Count > 0;

        /// <summary>The version the host's agent reported, 0 when it is not connected.</summary>
        public int GetVersionById(string hostId) => WebSocketConnectionManager.Get(hostId)?.Version ?? 0;

        public IEnumerable<Tuple<string, string>> GetHostsAndConnections()
        {
            return WebSocketConnectionManager.All.Select(c => Tuple.Create(c.HostId, c.Description)).ToList();
        }

        /// <summary>
        /// Sends the message under a fresh id and waits up to <paramref name="timeout"/> seconds
        /// for the answer with that id. Never throws: an absent host, a failed socket or no answer
        /// in time give Success false and a Message.
        /// </summary>
        public async Task<Result> RequestAnswerAsync(string hostId, Communication message, int timeout = 30)
        {
            var connection = WebSocketConnectionManager.Get(hostId);
            if (connection == null)
            {
                return new Result(false, null, "not connected");
            }

            // The callers share one message between hosts, so the id goes on a copy.
            var request = new Communication { Id = Guid.NewGuid(), Type = message.Type, Content = message.Content };
            var answer = new TaskCompletionSource<Result>(TaskCreationOptions.RunContinuationsAsynchronously);
            connection.Pending[request.Id] = answer;
            try
            {
                if (!await SendAsync(connection, request))
                {
                    return new Result(false, null, "not connected");
                }
                return await answer.Task.WaitAsync(TimeSpan.FromSeconds(timeout));
            }
            catch (TimeoutException)
            {
                return new Result(false, null, "timeout");
            }
            finally
            {
                connection.Pending.TryRemove(request.Id, out _);
            }
        }

        /// <summary>Sends without waiting for an answer; does nothing when the host is absent.</summary>
        public async Task SendMessage2HostAsync(string hostId, Communication message)
        {
            var connection = WebSocketConnectionManager.Get(hostId);
            if (connection != null)
            {
                await SendAsync(connection, message);
            }
        }

        static async Task<bool> SendAsync(AgentConnection connection, Communication message)
        {
            await connection.SendLock.WaitAsync();
            try
            {
                await WebSocketText.SendAsync(connection.Socket, JsonConvert.SerializeObject(message), CancellationToken.None);
                return true;
            }
            catch (Exception ex)
            {
                Hydra.Logger?.LogWarning(ex, "Sending to agent {0} failed", connection.HostId);
                return false;
            }
            finally
            {
                connection.SendLock.Release();
            }
        }

        /// <summary>Serves one accepted socket until it closes.</summary>
        public virtual async Task OnConnectedAsync(HttpContext context, WebSocket socket)
        {
            AgentConnection connection = null;
            // Open sockets would hold up the portal's shutdown, so they end when it stops.
            var stopping = context.RequestServices.GetService<IHostApplicationLifetime>()?.ApplicationStopping ?? CancellationToken.None;
            using var ended = CancellationTokenSource.CreateLinkedTokenSource(context.RequestAborted, stopping);
            try
            {
                AgentHello hello;
                using (var helloTimeout = CancellationTokenSource.CreateLinkedTokenSource(ended.Token))
                {
                    helloTimeout.CancelAfter(TimeSpan.FromSeconds(30));
                    hello = JsonConvert.DeserializeObject<AgentHello>(await WebSocketText.ReceiveAsync(socket, helloTimeout.Token) ?? "");
                }
                if (string.IsNullOrEmpty(hello?.Id) || hello.Key != await AuthenticationEngine.GetWebSocketKeyAsync())
                {
                    Hydra.Logger?.LogWarning($"Agent connection refused for {hello?.Id} from {context.Connection.RemoteIpAddress}");
                    await socket.CloseAsync(WebSocketCloseStatus.PolicyViolation, "refused", CancellationToken.None);
                    return;
                }

                connection = new AgentConnection
                {
                    HostId = hello.Id,
                    Version = hello.Version,
                    Socket = socket,
                    Description = $"{context.Connection.Id} {context.Connection.RemoteIpAddress}:{context.Connection.RemotePort} version {hello.Version}"
                };
                WebSocketConnectionManager.Add(connection)?.Socket.Abort();

                string text;
                while ((text = await WebSocketText.ReceiveAsync(socket, ended.Token)) != null)
                {
                    var answer = JsonConvert.DeserializeObject<Communication>(text);
                    if (answer != null && connection.Pending.TryRemove(answer.Id, out var waiting))
                    {
                        waiting.TrySetResult(new Result(true, answer.Content, null));
                    }
                }
                await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
            }
            catch (Exception ex)
            {
                Hydra.Logger?.LogInformation($"Agent connection {connection?.HostId} ended: {ex.Message}");
            }
            finally
            {
                if (connection != null)
                {
                    WebSocketConnectionManager.Remove(connection);
                    foreach (var waiting in connection.Pending.Values)
                    {
                        waiting.TrySetResult(new Result(false, null, "not connected"));
                    }
                }
            }
        }
    }

    /// <summary>
    /// /wsx: the agent sends the identifier it got in an UpdateScript message and receives the
    /// script stored under it (empty when unknown or already fetched); then the socket closes.
    /// </summary>
    public class WebSocketDataHandler : WebSocketHandler
    {
        /// <summary>Takes an identifier and returns its script once; the portal sets it.</summary>
        public static Func<string, string> ScriptLookup { get; set; }

        public WebSocketDataHandler(ConnectionManager webSocketConnectionManager) : base(webSocketConnectionManager)
        {
        }

        public override async Task OnConnectedAsync(HttpContext context, WebSocket socket)
        {
            var identifier = await WebSocketText.ReceiveAsync(socket, context.RequestAborted);
            var script = string.IsNullOrEmpty(identifier) ? null : ScriptLookup?.Invoke(identifier);
            await WebSocketText.SendAsync(socket, script ?? "", context.RequestAborted);
            await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "", context.RequestAborted);
        }
    }
}
