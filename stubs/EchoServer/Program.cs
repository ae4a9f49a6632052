// Stand-in for the real message server: a WebSocket echo server on HttpListener.
using System;
using System.Net;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;

namespace EchoServer
{
    public static class Program
    {
        public static void Main()
        {
            Start("http://127.0.0.1:4649/");
            Thread.Sleep(Timeout.Infinite);
        }

        public static IDisposable Start(string prefix)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            Task.Run(async () =>
            {
                while (true)
                {
                    _ = Echo(await listener.GetContextAsync());
                }
            });
            return listener;
        }

        private static async Task Echo(HttpListenerContext context)
        {
            var socket = (await context.AcceptWebSocketAsync(null)).WebSocket;
            var buffer = new byte[65536];
            WebSocketReceiveResult result;

            while ((result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), default)).MessageType != WebSocketMessageType.Close)
            {
                await socket.SendAsync(new ArraySegment<byte>(buffer, 0, result.Count), result.MessageType, result.EndOfMessage, default);
            }

            await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, default);
        }
    }
}
