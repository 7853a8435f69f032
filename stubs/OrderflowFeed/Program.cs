// Stand-in for the order-flow feed service: the negotiation API and the WebSocket hub, written from
// the client's side of the protocol and listening on 127.0.0.1 only.
// Usage: OrderflowFeed PORT ACCEPTED_KEYS [NO_ACCESS_KEYS]   (key lists separated by commas)
// Standard input: one reading a line, "SYMBOL DEX GEX CONVEXITY DEX_1DTE GEX_1DTE CONVEXITY_1DTE",
// sent to that symbol's group; "drop" closes every connection. The program ends with its input.
// It prints a line for each negotiation, each group joined and each connection closed.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace OrderflowFeed
{
    /// <summary>
    /// Serves a negotiation route and a WebSocket hub from one HttpListener, while the console loop
    /// is the only publisher; all three share the Connections map from each socket to its joined
    /// groups. Negotiation answers 200 for an accepted Basic key, 403 for a no-access key and 401
    /// otherwise, and a 200 carries the hub URL and the "feed" prefix. Each hub socket records
    /// every joinGroup and acks it. Each input line becomes a protobuf Orderflow with its readings
    /// as zigzag hundredths in fields 32 to 37, wrapped in an Any, framed in base64 as a group
    /// message and sent to every socket in that symbol's group. SendLock lets only one send or
    /// close run at a time across all sockets.
    /// </summary>
    internal static class Program
    {
        private const string Prefix = "feed";
        private const string HubPath = "/client/hubs/orderflow";

        private static readonly Dictionary<WebSocket, HashSet<string>> Connections = new Dictionary<WebSocket, HashSet<string>>();
        private static readonly SemaphoreSlim SendLock = new SemaphoreSlim(1, 1);
        private static HashSet<string> acceptedKeys;
        private static HashSet<string> noAccessKeys;
        private static int port;

        private static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: OrderflowFeed PORT ACCEPTED_KEYS [NO_ACCESS_KEYS]");
                return 2;
            }
            port = int.Parse(args[0]);
            acceptedKeys = new HashSet<string>(args[1].Split(','));
            noAccessKeys = new HashSet<string>(args.Length > 2 ? args[2].Split(',') : new string[0]);

            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Log("listening on http://127.0.0.1:" + port);
            Task.Run(() => AcceptLoopAsync(listener));

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                line = line.Trim();
                if (line == "drop")
                    DropAllAsync().Wait();
                else if (line.Length > 0)
                    PublishAsync(line).Wait();
            }
            listener.Stop();
            return 0;
        }

        private static void Log(string message)
        {
            lock (Console.Out) { Console.WriteLine(message); }
        }

        private static async Task AcceptLoopAsync(HttpListener listener)
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); }
                catch (Exception) { return; }
                _ = Task.Run(() => HandleAsync(context));
            }
        }

        private static async Task HandleAsync(HttpListenerContext context)
        {
            string path = context.Request.Url.AbsolutePath;
            if (path == "/v2/negotiate")
            {
                Negotiate(context);
                return;
            }
            if (path == HubPath && context.Request.IsWebSocketRequest)
            {
                HttpListenerWebSocketContext socketContext = await context.AcceptWebSocketAsync("json.webpubsub.azure.v1");
                await ServeAsync(socketContext.WebSocket);
                return;
            }
            context.Response.StatusCode = 404;
            context.Response.Close();
        }

        private static void Negotiate(HttpListenerContext context)
        {
            string authorization = context.Request.Headers["Authorization"] ?? string.Empty;
            string key = authorization.StartsWith("Basic ") ? authorization.Substring(6).Trim() : string.Empty;
            int status = acceptedKeys.Contains(key) ? 200 : noAccessKeys.Contains(key) ? 403 : 401;
            Log("negotiate " + key + " " + status);

            context.Response.StatusCode = status;
            if (status == 200)
            {
                string body = JsonSerializer.Serialize(new Dictionary<string, object>
                {
                    ["websocket_urls"] = new Dictionary<string, string> { ["orderflow"] = "ws://127.0.0.1:" + port + HubPath },
                    ["prefix"] = Prefix
                });
                byte[] bytes = Encoding.UTF8.GetBytes(body);
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            }
            context.Response.Close();
        }

        /// <summary>
        /// Answers joinGroup requests until the client closes or the connection is dropped.
        /// </summary>
        private static async Task ServeAsync(WebSocket socket)
        {
            HashSet<string> groups = new HashSet<string>();
            lock (Connections) { Connections[socket] = groups; }
            byte[] buffer = new byte[64 * 1024];
            try
            {
                while (socket.State == WebSocketState.Open)
                {
                    WebSocketReceiveResult result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                    if (result.MessageType == WebSocketMessageType.Close)
                        break;
                    using JsonDocument request = JsonDocument.Parse(Encoding.UTF8.GetString(buffer, 0, result.Count));
                    JsonElement root = request.RootElement;
                    if (root.GetProperty("type").GetString() != "joinGroup")
                        continue;
                    string group = root.GetProperty("group").GetString();
                    lock (Connections) { groups.Add(group); }
                    await SendAsync(socket, "{\"type\":\"ack\",\"ackId\":" + root.GetProperty("ackId").GetInt64() + ",\"success\":true}");
                    Log("joined " + group);
                }
            }
            catch (WebSocketException) { }
            finally
            {
                lock (Connections) { Connections.Remove(socket); }
                Log("closed " + string.Join(",", groups));
            }
        }

        private static async Task SendAsync(WebSocket socket, string text)
        {
            await SendLock.WaitAsync();
            try
            {
                await socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(text)), WebSocketMessageType.Text, true, CancellationToken.None);
            }
            finally
            {
                SendLock.Release();
            }
        }

        private static async Task DropAllAsync()
        {
            List<WebSocket> sockets;
            lock (Connections) { sockets = new List<WebSocket>(Connections.Keys); Connections.Clear(); }
            foreach (WebSocket socket in sockets)
            {
                await SendLock.WaitAsync();
                try { await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "drop", CancellationToken.None); }
                catch (Exception) { }
                finally { SendLock.Release(); }
            }
            Log("dropped " + sockets.Count);
        }

        private static async Task PublishAsync(string line)
        {
            string[] parts = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            string symbol = parts[0];
            string group = Prefix + "_" + symbol.ToUpperInvariant() + "_orderflow_orderflow";

            MemoryStream message = new MemoryStream();
            WriteVarintField(message, 1, (ulong)DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            WriteBytesField(message, 2, Encoding.UTF8.GetBytes(symbol));
            for (int i = 0; i < 6; i++)
            {
                int hundredths = (int)Math.Round(double.Parse(parts[1 + i], System.Globalization.CultureInfo.InvariantCulture) * 100);
                WriteVarintField(message, 32 + i, (uint)((hundredths << 1) ^ (hundredths >> 31)));
            }
            MemoryStream any = new MemoryStream();
            WriteBytesField(any, 1, Encoding.UTF8.GetBytes("type.googleapis.com/orderflow_proto.Orderflow"));
            WriteBytesField(any, 2, message.ToArray());

            string frame = "{\"type\":\"message\",\"from\":\"group\",\"group\":\"" + group +
                           "\",\"dataType\":\"binary\",\"data\":\"" + Convert.ToBase64String(any.ToArray()) + "\"}";
            List<WebSocket> members = new List<WebSocket>();
            lock (Connections)
            {
                foreach (KeyValuePair<WebSocket, HashSet<string>> connection in Connections)
                    if (connection.Value.Contains(group))
                        members.Add(connection.Key);
            }
            foreach (WebSocket socket in members)
            {
                try { await SendAsync(socket, frame); }
                catch (Exception) { }
            }
        }

        private static void WriteVarint(Stream stream, ulong value)
        {
            while (value >= 0x80)
            {
                stream.WriteByte((byte)(value | 0x80));
                value >>= 7;
            }
            stream.WriteByte((byte)value);
        }

        private static void WriteVarintField(Stream stream, int field, ulong value)
        {
            WriteVarint(stream, (ulong)(field << 3));
            WriteVarint(stream, value);
        }

        private static void WriteBytesField(Stream stream, int field, byte[] bytes)
        {
            WriteVarint(stream, (ulong)((field << 3) | 2));
            WriteVarint(stream, (ulong)bytes.Length);
            stream.Write(bytes, 0, bytes.Length);
        }
    }
}
