using System.Net.WebSockets;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace Websockets
{
    public static class WebSocketManagerExtensions
    {
        /// <summary>
        /// Registers the ConnectionManager and every WebSocketHandler type as singletons, so the
        /// controllers get the instance that Startup maps. The handler types are looked for in
        /// the loaded assemblies that reference this one (the portal's NotificationsMessageHandler
        /// lives in the portal, which is not the entry assembly under a test host).
        /// </summary>
        public static IServiceCollection AddWebSocketManager(this IServiceCollection services)
        {
            var shared = typeof(WebSocketHandler).Assembly;
            services.AddSingleton<ConnectionManager>();
            var handlerTypes = AppDomain.CurrentDomain.GetAssemblies()
                .Where(a => a == shared || (!a.IsDynamic && a.GetReferencedAssemblies().Any(r => r.Name == shared.GetName().Name)))
                .SelectMany(a => a.GetTypes())
                .Where(t => t.IsSubclassOf(typeof(WebSocketHandler)) && !t.IsAbstract);
            foreach (var type in handlerTypes)
            {
                services.AddSingleton(type);
            }
            return services;
        }

        /// <summary>Serves WebSocket requests on the path with the handler; other requests get 400.</summary>
        public static IApplicationBuilder MapWebSocketManager(this IApplicationBuilder app, PathString path, WebSocketHandler handler)
        {
            return app.Map(path, a => a.Run(async context =>
            {
                if (!context.WebSockets.IsWebSocketRequest)
                {
                    context.Response.StatusCode = StatusCodes.Status400BadRequest;
                    return;
                }
                using var socket = await context.WebSockets.AcceptWebSocketAsync();
                await handler.OnConnectedAsync(context, socket);
            }));
        }
    }

    /// <summary>Whole UTF-8 text messages over a WebSocket, for the portal and the agents.</summary>
    public static class WebSocketText
    {
        /// <summary>The next text message, or null when the other side closes.</summary>
        public static async Task<string> ReceiveAsync(WebSocket socket, CancellationToken cancellationToken)
        {
            var buffer = new byte[16384];
            using var message = new MemoryStream();
            while (true)
            {
                var received = await socket.ReceiveAsync(buffer.AsMemory(), cancellationToken);
                if (received.MessageType == WebSocketMessageType.Close)
                {
                    return null;
                }
                message.Write(buffer, 0, received.Count);
                if (received.EndOfMessage)
                {
                    return Encoding.UTF8.GetString(message.ToArray());
                }
            }
        }

        public static Task SendAsync(WebSocket socket, string text, CancellationToken cancellationToken)
        {
            return socket.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, cancellationToken);
        }
    }
}
