/*
 * Wraps a websocket-sharp client that connects synchronously in its constructor, so isConnected,
 * true only in the Open state, shows whether that attempt worked; Send and Close pass straight
 * through.
 */
using WebSocketSharp;

namespace Bravovio._1_System
{
    /// <summary>A websocket client to a rosbridge server.</summary>
    public class WebSocketClientObject
    {
        private readonly WebSocket ws;

        public WebSocketClientObject(string url)
        {
            ws = new WebSocket(url);
            ws.Log.Output = (data, file) => { };
            ws.Connect();
        }

        public bool isConnected() => ws.ReadyState == WebSocketState.Open;

        public void Send(string message) => ws.Send(message);

        public void Close() => ws.Close();
    }
}
