using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace Websockets
{
    public class ConnectionManager
    {
    }

    public class WebSocketHandler
    {
        const string Issue = "Agent connections over /ws and /wsx, and an agent stand-in";

        protected ConnectionManager WebSocketConnectionManager { get; }

        public WebSocketHandler(ConnectionManager webSocketConnectionManager)
        {
            WebSocketConnectionManager = webSocketConnectionManager;
        }

        public bool HostExist(string hostId) => throw new NotImplementedException(Issue);
        public bool HostsConnected() => throw new NotImplementedException(Issue);
        public int GetVersionById(string hostId) => throw new NotImplementedException(Issue);
        public IEnumerable<Tuple<string, string>> GetHostsAndConnections() => throw new NotImplementedException(Issue);
        public Task<Result> RequestAnswerAsync(string hostId, Communication message, int timeout = 30) => throw new NotImplementedException(Issue);
        public Task SendMessage2HostAsync(string hostId, Communication message) => throw new NotImplementedException(Issue);
    }

    public class WebSocketDataHandler : WebSocketHandler
    {
        public WebSocketDataHandler(ConnectionManager webSocketConnectionManager) : base(webSocketConnectionManager)
        {
        }
    }

    public static class WebSocketManagerExtensions
    {
        const string Issue = "Agent connections over /ws and /wsx, and an agent stand-in";

        public static IServiceCollection AddWebSocketManager(this IServiceCollection services) => throw new NotImplementedException(Issue);
        public static IApplicationBuilder MapWebSocketManager(this IApplicationBuilder app, PathString path, WebSocketHandler handler) => throw new NotImplementedException(Issue);
    }
}
