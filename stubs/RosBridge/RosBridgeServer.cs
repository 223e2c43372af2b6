// Stand-in for the rosbridge server and the AR devices behind it, which are not rebuilt here:
// a websocket server on 127.0.0.1 that keeps each text message it receives, and as a program
// prints each one on a line of its own.
using System;
using System.Collections.Concurrent;
using System.Net;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace RosBridge
{
    public class RosBridgeServer
    {
        private readonly WebSocketServer server;

        /// <summary>The messages received, in order.</summary>
        public BlockingCollection<string> Received { get; } = new BlockingCollection<string>();

        public RosBridgeServer(int port)
        {
            server = new WebSocketServer(IPAddress.Loopback, port);
            server.Log.Output = (data, file) => { };
            server.AddWebSocketService<Session>("/", session => session.Received = Received);
        }

        public void Start() => server.Start();

        public void Stop() => server.Stop();

        private class Session : WebSocketBehavior
        {
            public BlockingCollection<string> Received;

            protected override void OnMessage(MessageEventArgs e) => Received.Add(e.Data);
        }

        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 9090;
            var bridge = new RosBridgeServer(port);
            bridge.Start();
            Console.WriteLine($"rosbridge stand-in listening on ws://127.0.0.1:{port}");
            foreach (var message in bridge.Received.GetConsumingEnumerable())
                Console.WriteLine(message);
        }
    }
}
