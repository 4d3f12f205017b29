/*
 * Web socket handler mapped to /ws; it adds nothing to WebSocketHandler and passes the connection
 * manager straight to the base class.
 */
using System.Net.WebSockets;
using Websockets;

namespace Portal
{
    public class NotificationsMessageHandler : WebSocketHandler
    {
        public NotificationsMessageHandler(ConnectionManager webSocketConnectionManager) : base(webSocketConnectionManager)
        {

        }
    }
}
