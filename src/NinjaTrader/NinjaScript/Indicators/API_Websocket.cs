/*
 * Streams live order-flow messages to chart indicators over a WebSocket. A client first calls a
 * negotiate endpoint with the API key to get a WebSocket URL and a group prefix. It then connects
 * with the json.webpubsub.azure.v1 subprotocol, joins one instrument group, and runs a background
 * loop that decodes group messages into Orderflow protobuf objects. SharedConnectionManager keeps
 * one client for each API key and upper-cased ticker, shared by all calvoriaOrderflow indicators
 * registered with that pair, and guards this state with one static lock. It spaces negotiations at
 * least 30 seconds apart and reconnects after errors or disconnects. After a 401 or 403 it stops
 * retrying for that entry until the last subscriber unregisters and the entry is removed.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http.Headers;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace NinjaTrader.NinjaScript.Indicators
{
    /// <summary>
    /// Carries the HTTP status of a 401 or 403 from negotiation, so the manager can mark the entry
    /// as failed instead of retrying.
    /// </summary>
    public sealed class OrderflowAuthException : InvalidOperationException
    {
        public OrderflowAuthException(int statusCode)
            : base("The negotiation API returned HTTP " + statusCode.ToString() + ".")
        { StatusCode = statusCode; }
        public int StatusCode { get; private set; }
    }

    /// <summary>
    /// Wraps one negotiated WebSocket session. receiveTask doubles as the running marker:
    /// StartAsync refuses to run while it is set, and Cleanup clears it so the instance can be
    /// started again. Connected is raised on the thread that finishes StartAsync.
    /// OrderflowReceived, Error and Disconnected are raised on the receive loop's thread-pool
    /// thread.
    /// </summary>
    public sealed class CalvoRiaOrderflowClient : IDisposable
    {
        /// <summary>
        /// The environment variable CALVORIA_NEGOTIATE_URL, when set, points negotiation elsewhere.
        /// </summary>
        private static readonly string NegotiateUrl =
            Environment.GetEnvironmentVariable("CALVORIA_NEGOTIATE_URL") ?? "https://api.orderflow-feed.example/v2/negotiate";
        /// <summary>
        /// Key looked up inside the websocket_urls object of the negotiate response.
        /// </summary>
        private const string OrderflowHub = "orderflow";

        private sealed class NegotiateResult
        {
            public string Prefix;
            public Uri OrderflowUrl;
        }

        private ClientWebSocket websocket;
        private CancellationTokenSource cancellation;
        private Task receiveTask;
        /// <summary>
        /// Incremented atomically for each joinGroup message, so the first message sent carries
        /// ackId 1.
        /// </summary>
        private long ackId;
        /// <summary>
        /// Serialises sends, since ClientWebSocket allows only one outstanding SendAsync at a time.
        /// </summary>
        private readonly SemaphoreSlim sendLock = new SemaphoreSlim(1, 1);

        public event EventHandler Connected;
        public event EventHandler Disconnected;
        public event EventHandler<string> Log;
        public event EventHandler<Exception> Error;
        public event EventHandler<OrderflowReceivedEventArgs> OrderflowReceived;

        /// <summary>
        /// Steps run in a fixed order: validate, negotiate, connect, join, raise Connected, then
        /// start the receive loop. Any exception from these steps reaches the caller, and
        /// receiveTask stays null. Negotiation uses the caller's token directly, while the socket
        /// steps use the linked source that StopAsync cancels.
        /// </summary>
        public async Task StartAsync(string apiKey, string userAgent, string instrument, CancellationToken token)
        {
            if (string.IsNullOrWhiteSpace(apiKey))
                throw new ArgumentException("The API key is required.", "apiKey");
            if (string.IsNullOrWhiteSpace(instrument))
                throw new ArgumentException("The instrument is required.", "instrument");
            if (receiveTask != null)
                throw new InvalidOperationException("The client is already running.");

            NegotiateResult negotiation = await NegotiateOrderflowAsync(apiKey, userAgent, token).ConfigureAwait(false);

            // Linked to the caller's token, so cancelling either that token or this source ends
            // the receive loop.
            cancellation = CancellationTokenSource.CreateLinkedTokenSource(token);
            websocket = new ClientWebSocket();
            websocket.Options.AddSubProtocol("json.webpubsub.azure.v1");

            await websocket.ConnectAsync(negotiation.OrderflowUrl, cancellation.Token).ConfigureAwait(false);
            await JoinOrderflowGroupAsync(negotiation.Prefix, instrument, cancellation.Token).ConfigureAwait(false);

            OnConnected();
            receiveTask = Task.Run(() => ReceiveLoopAsync(cancellation.Token));
        }

        /// <summary>
        /// Does nothing if the client never started. It cancels before closing, so the receive loop
        /// sees cancellation and stays silent instead of raising Error or Disconnected. A close
        /// frame is sent only while the socket can still send, that is, Open or CloseReceived.
        /// Failures are reported through Log, and Cleanup runs in every case.
        /// </summary>
        public async Task StopAsync(CancellationToken token)
        {
            if (receiveTask == null)
                return;

            try
            {
                if (cancellation != null)
                    cancellation.Cancel();

                if (websocket != null &&
                    (websocket.State == WebSocketState.Open || websocket.State == WebSocketState.CloseReceived))
                    await websocket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "stop", token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { Trace("Error: WebSocket stop timed out."); }
            catch (Exception ex) { Trace("Error: WebSocket stop failed: " + ex.Message); }
            finally { Cleanup(); }
        }

        /// <summary>
        /// Waits at most 2 seconds for StopAsync and blocks the calling thread meanwhile. The
        /// second Cleanup is harmless because it checks each field for null.
        /// </summary>
        public void Dispose()
        {
            try
            {
                using (CancellationTokenSource timeout = new CancellationTokenSource(TimeSpan.FromSeconds(2)))
                    StopAsync(timeout.Token).GetAwaiter().GetResult();
            }
            catch (Exception ex) { Trace("Error: WebSocket disposal failed: " + ex.Message); }
            Cleanup();
        }

        /// <summary>
        /// Sends the trimmed key after "Basic " as given, without encoding it. The JSON response
        /// must hold a non-blank prefix and websocket_urls.orderflow. A 401 or 403 becomes
        /// OrderflowAuthException, and any other HTTP status becomes InvalidOperationException.
        /// Failures without a response, such as an abort, are rethrown unchanged. JSON and URI
        /// parse errors are not caught here.
        /// </summary>
        private static async Task<NegotiateResult> NegotiateOrderflowAsync(string apiKey, string userAgent, CancellationToken token)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(NegotiateUrl);
            request.Method = "GET";
            request.Accept = "application/json";
            request.UserAgent = string.IsNullOrWhiteSpace(userAgent) ? CalvoRiaHeaders.UserAgent : userAgent;
            request.Headers["X-calvoria-plugin"] = CalvoRiaHeaders.Plugin;
            request.Headers["Authorization"] = "Basic " + apiKey.Trim();
            request.Timeout = 30000;

            // Cancelling the token aborts the request, which surfaces as a WebException with no
            // response and is rethrown. Timeout does not cover GetResponseAsync, so a timer also
            // aborts the request once it has passed.
            using (Timer timeout = new Timer(state => request.Abort(), null, request.Timeout, Timeout.Infinite))
            using (CancellationTokenRegistration registration = token.Register(() => request.Abort()))
            {
                try
                {
                    using (HttpWebResponse response = (HttpWebResponse)await request.GetResponseAsync().ConfigureAwait(false))
                    using (Stream stream = response.GetResponseStream())
                    using (StreamReader reader = new StreamReader(stream))
                    {
                        // Example body shape: {"prefix":"p1","websocket_urls":{"orderflow":"<wss
                        // url>"}}. This gives Prefix "p1".
                        JObject json = JObject.Parse(reader.ReadToEnd());
                        JObject urls = json["websocket_urls"] as JObject;
                        JToken orderflowUrl = urls == null ? null : urls[OrderflowHub];
                        JToken prefix = json["prefix"];
                        if (orderflowUrl == null || string.IsNullOrWhiteSpace(orderflowUrl.ToString()))
                            throw new InvalidDataException("The negotiation response has no order-flow URL.");
                        if (prefix == null || string.IsNullOrWhiteSpace(prefix.ToString()))
                            throw new InvalidDataException("The negotiation response has no group prefix.");
                        return new NegotiateResult
                        {
                            Prefix = prefix.ToString(),
                            OrderflowUrl = new Uri(orderflowUrl.ToString())
                        };
                    }
                }
                catch (WebException ex)
                {
                    // A response is present only when the server actually answered with an error
                    // status.
                    HttpWebResponse response = ex.Response as HttpWebResponse;
                    if (response != null)
                    {
                        if (response.StatusCode == HttpStatusCode.Unauthorized ||
                            response.StatusCode == HttpStatusCode.Forbidden)
                            throw new OrderflowAuthException((int)response.StatusCode);
                        throw new InvalidOperationException("The negotiation API returned HTTP " + ((int)response.StatusCode).ToString() + ".", ex);
                    }
                    // The timeout timer or token cancellation lands here with no response, so the
                    // caller sees the original WebException.
                    throw;
                }
            }
        }

        /// <summary>
        /// Builds the group name from the prefix and the trimmed, upper-cased instrument. For
        /// example, prefix "p1" and instrument " es_spx " give "p1_ES_SPX_orderflow_orderflow". The
        /// message is sent as one text frame while holding sendLock, and only if the socket is
        /// Open.
        /// </summary>
        private async Task JoinOrderflowGroupAsync(string prefix, string instrument, CancellationToken token)
        {
            string normalizedInstrument = instrument.Trim().ToUpperInvariant();
            string group = prefix.Trim() + "_" + normalizedInstrument + "_orderflow_orderflow";
            long id = Interlocked.Increment(ref ackId);
            string message = "{\"type\":\"joinGroup\",\"group\":\"" + EscapeJson(group) +
                             "\",\"ackId\":" + id.ToString() + "}";
            byte[] bytes = Encoding.UTF8.GetBytes(message);

            await sendLock.WaitAsync(token).ConfigureAwait(false);
            try
            {
                if (websocket == null || websocket.State != WebSocketState.Open)
                    throw new InvalidOperationException("The order-flow WebSocket is not connected.");
                await websocket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, token).ConfigureAwait(false);
            }
            finally
            {
                sendLock.Release();
            }
        }

        /// <summary>
        /// Reuses one 256 KiB buffer and joins fragments until EndOfMessage into one string per
        /// message. Only text fragments are appended. A close frame, an exception or the socket
        /// leaving Open ends the loop. Unless cancellation was requested, Disconnected is then
        /// raised, after Error if an exception occurred.
        /// </summary>
        private async Task ReceiveLoopAsync(CancellationToken token)
        {
            byte[] buffer = new byte[256 * 1024];
            try
            {
                while (!token.IsCancellationRequested && websocket != null && websocket.State == WebSocketState.Open)
                {
                    StringBuilder message = new StringBuilder();
                    WebSocketReceiveResult result;
                    do
                    {
                        result = await websocket.ReceiveAsync(new ArraySegment<byte>(buffer), token).ConfigureAwait(false);
                        // Returning here still runs the finally block, so a server close raises
                        // Disconnected.
                        if (result.MessageType == WebSocketMessageType.Close)
                            return;
                        if (result.MessageType == WebSocketMessageType.Text)
                            message.Append(Encoding.UTF8.GetString(buffer, 0, result.Count));
                    }
                    while (!result.EndOfMessage);

                    // Runs on the receive thread, so the next frame is read only after every
                    // OrderflowReceived handler returns.
                    HandleFrame(message.ToString());
                }
            }
            catch (Exception ex)
            {
                // StopAsync cancellation makes ReceiveAsync throw; checking the token keeps an
                // intended stop out of Error.
                if (!token.IsCancellationRequested)
                    OnError(ex);
            }
            finally
            {
                if (!token.IsCancellationRequested)
                    OnDisconnected();
            }
        }

        /// <summary>
        /// Handles only frames with type "message" and from "group" that carry data, compared
        /// case-insensitively; acks and system frames are dropped. Any decode failure is sent to
        /// Error, and the shared manager's Error handler also schedules a reconnect.
        /// </summary>
        private void HandleFrame(string json)
        {
            try
            {
                JObject frame = JObject.Parse(json);
                if (!string.Equals((string)frame["type"], "message", StringComparison.OrdinalIgnoreCase) ||
                    !string.Equals((string)frame["from"], "group", StringComparison.OrdinalIgnoreCase) ||
                    frame["data"] == null)
                    return;

                // data holds base64 of a wrapper message; invalid base64 throws FormatException,
                // which ends up in Error.
                byte[] anyBytes = Convert.FromBase64String(frame["data"].ToString());
                byte[] protobufBytes = ReadAnyValue(anyBytes);
                // A null result is dropped without an event.
                if (protobufBytes == null)
                    return;

                orderflow_proto.Orderflow message = orderflow_proto.Orderflow.ParseFrom(protobufBytes);
                EventHandler<OrderflowReceivedEventArgs> handler = OrderflowReceived;
                if (handler != null)
                    handler(this, new OrderflowReceivedEventArgs(message));
            }
            catch (Exception ex)
            {
                OnError(ex);
            }
        }

        /// <summary>
        /// Reads length-delimited field 2, which is where a google.protobuf.Any wrapper keeps its
        /// value bytes; the type URL is not checked.
        /// </summary>
        private static byte[] ReadAnyValue(byte[] anyBytes) {
            return orderflow_proto.Orderflow.ReadLengthDelimitedField(anyBytes, 2);
        }

        /// <summary>
        /// Backslashes are escaped first so the ones added for quotes are not doubled; for example,
        /// a"b becomes a\"b.
        /// </summary>
        private static string EscapeJson(string value)
        {
            return value.Replace("\\", "\\\\").Replace("\"", "\\\"");
        }

        private void Trace(string message)
        { if (Log != null) Log(this, message); }

        private void OnConnected()
        { if (Connected != null) Connected(this, EventArgs.Empty); }

        private void OnDisconnected()
        { if (Disconnected != null) Disconnected(this, EventArgs.Empty); }

        private void OnError(Exception exception)
        { if (Error != null) Error(this, exception); }

        /// <summary>
        /// Does not wait for receiveTask; clearing the fields lets StartAsync run again.
        /// </summary>
        private void Cleanup()
        {
            if (websocket != null) { websocket.Dispose(); websocket = null; }
            if (cancellation != null) { cancellation.Dispose(); cancellation = null; }
            receiveTask = null;
        }
    }

    public sealed class OrderflowReceivedEventArgs : EventArgs
    {
        public orderflow_proto.Orderflow Message { get; private set; }

        public OrderflowReceivedEventArgs(orderflow_proto.Orderflow message)
        {
            Message = message;
        }
    }

    /// <summary>
    /// Entries are keyed by API key, "|", and the trimmed upper-cased ticker. Every read or write
    /// of Clients and of an entry's subscriber list takes SyncRoot.
    /// </summary>
    internal static class SharedConnectionManager
    {
        /// <summary>
        /// IsStarting blocks overlapping starts. IsReconnectScheduled keeps at most one pending
        /// reconnect. AuthFailed stays set for the life of the entry. LastNegotiateTime starts at
        /// MinValue, so the first start is never delayed.
        /// </summary>
        private sealed class ManagedClient
        {
            public CalvoRiaOrderflowClient Client;
            public CancellationTokenSource Cancellation;
            public bool IsStarting;
            public bool IsReconnectScheduled;
            public bool AuthFailed;
            public readonly System.Collections.Generic.List<calvoriaOrderflow> Subscribers = new System.Collections.Generic.List<calvoriaOrderflow>();
            public string AuthMessage = string.Empty;
            public DateTime LastNegotiateTime = DateTime.MinValue;
        }

        private static readonly System.Collections.Generic.Dictionary<string, ManagedClient> Clients = new System.Collections.Generic.Dictionary<string, ManagedClient>();
        private static readonly object SyncRoot = new object();
        /// <summary>
        /// Used both as the minimum gap between negotiations and as the reconnect delay.
        /// </summary>
        private static readonly TimeSpan MinNegotiateInterval = TimeSpan.FromSeconds(30);

        /// <summary>
        /// Rejects a blank key or the default placeholder with a printed error. For example, key
        /// "k" and ticker " es_spx" give the entry key "k|ES_SPX". The same indicator is added only
        /// once, and EnsureStarted runs while SyncRoot is held.
        /// </summary>
        public static void Register(calvoriaOrderflow indicator)
        {
            string apiKey = indicator.APIKey;
            if (string.IsNullOrWhiteSpace(apiKey) || apiKey == "Insert Key Here")
            {
                indicator.Print("[calvoria ERROR] Order-flow registration failed because the API key is not valid.");
                return;
            }
            string connectionKey = apiKey + "|" + (indicator.ticker ?? string.Empty).Trim().ToUpperInvariant();

            lock (SyncRoot)
            {
                ManagedClient managedClient;
                if (!Clients.TryGetValue(connectionKey, out managedClient))
                {
                    managedClient = new ManagedClient();
                    Clients[connectionKey] = managedClient;
                }

                if (!managedClient.Subscribers.Contains(indicator))
                    managedClient.Subscribers.Add(indicator);

                EnsureStarted(managedClient, connectionKey, apiKey, indicator);
            }
        }

        /// <summary>
        /// Builds the key the same way as Register; an indicator that Register rejected has no
        /// entry and returns at once. When the last subscriber leaves, the entry is removed, and
        /// its client is disposed outside the lock because Dispose can block for up to 2 seconds.
        /// </summary>
        public static void Unregister(calvoriaOrderflow indicator)
        {
            string connectionKey = indicator.APIKey + "|" + (indicator.ticker ?? string.Empty).Trim().ToUpperInvariant();
            CalvoRiaOrderflowClient clientToDispose = null;
            CancellationTokenSource cancellationToDispose = null;

            lock (SyncRoot)
            {
                ManagedClient managedClient;
                if (!Clients.TryGetValue(connectionKey, out managedClient))
                    return;

                managedClient.Subscribers.Remove(indicator);
                if (managedClient.Subscribers.Count == 0)
                {
                    Clients.Remove(connectionKey);
                    clientToDispose = managedClient.Client;
                    cancellationToDispose = managedClient.Cancellation;
                    managedClient.Client = null;
                    managedClient.Cancellation = null;
                    managedClient.IsStarting = false;
                    managedClient.IsReconnectScheduled = false;
                }
            }

            DisposeClient(clientToDispose, cancellationToDispose);
        }

        /// <summary>
        /// Callers hold SyncRoot. A failed entry only re-reports its auth message, and a running or
        /// starting entry is left alone. If the last negotiation was under 30 seconds ago, a
        /// delayed retry is queued; for example, 12 seconds elapsed gives an 18-second delay.
        /// Otherwise a new client is built, wired and started on the thread pool.
        /// </summary>
        private static void EnsureStarted(ManagedClient managedClient, string clientKey, string apiKey, calvoriaOrderflow indicator)
        {
            if (managedClient.AuthFailed)
            {
                UpdateAllSubscribers(managedClient, "Error: " + managedClient.AuthMessage);
                return;
            }
            if (managedClient.Client != null || managedClient.IsStarting)
                return;

            TimeSpan elapsed = DateTime.UtcNow - managedClient.LastNegotiateTime;
            if (elapsed < MinNegotiateInterval)
            {
                TimeSpan delay = MinNegotiateInterval - elapsed;
                Task.Run(async () =>
                {
                    await Task.Delay(delay).ConfigureAwait(false);
                    lock (SyncRoot)
                    {
                        ManagedClient current;
                        // ReferenceEquals skips the retry if the entry was removed and another was
                        // created under the same key.
                        if (Clients.TryGetValue(clientKey, out current) && ReferenceEquals(current, managedClient) && current.Subscribers.Contains(indicator))
                            EnsureStarted(current, clientKey, apiKey, indicator);
                    }
                });
                return;
            }

            // Set before the task runs, so Register calls that arrive meanwhile return early.
            managedClient.IsStarting = true;
            managedClient.LastNegotiateTime = DateTime.UtcNow;
            managedClient.Client = new CalvoRiaOrderflowClient();
            managedClient.Cancellation = new CancellationTokenSource();

            CalvoRiaOrderflowClient client = managedClient.Client;
            CancellationToken token = managedClient.Cancellation.Token;

            // Handlers capture the entry, not the client, so ScheduleReconnect's checks decide
            // whether events from an old client still matter.
            client.Disconnected += (sender, args) => ScheduleReconnect(managedClient, clientKey, apiKey);
            client.Log += (sender, message) => UpdateAllSubscribers(managedClient, message);
            // Auth failures are already handled by the StartAsync catch below, so they are not
            // reported twice or retried.
            client.Error += (sender, exception) =>
            {
                if (managedClient.AuthFailed || exception.InnerException is OrderflowAuthException)
                    return;
                UpdateAllSubscribers(managedClient, "Error: " + exception.Message);
                ScheduleReconnect(managedClient, clientKey, apiKey);
            };
            client.OrderflowReceived += (sender, args) => DispatchMessage(managedClient, args);

            Task.Run(async () =>
            {
                try
                {
                    // Uses the starting indicator's ticker; all subscribers of an entry share it
                    // after trim and upper-casing.
                    await client.StartAsync(apiKey, CalvoRiaHeaders.UserAgent, indicator.ticker, token).ConfigureAwait(false);
                    managedClient.IsStarting = false;
                }
                catch (OrderflowAuthException authEx)
                {
                    // Marks the entry failed and detaches the client under the lock, then notifies
                    // and disposes outside it.
                    CalvoRiaOrderflowClient stale;
                    CancellationTokenSource cancellation;
                    lock (SyncRoot)
                    {
                        managedClient.IsStarting = false;
                        managedClient.AuthFailed = true;
                        managedClient.AuthMessage = AuthStatus(authEx.StatusCode);
                        managedClient.IsReconnectScheduled = false;
                        stale = managedClient.Client;
                        cancellation = managedClient.Cancellation;
                        managedClient.Client = null;
                        managedClient.Cancellation = null;
                    }
                    UpdateAllSubscribers(managedClient, "Error: " + managedClient.AuthMessage);
                    DisposeClient(stale, cancellation);
                }
                catch (Exception ex)
                {
                    // The failed client stays in place; the scheduled reconnect detaches and
                    // disposes it before starting a new one.
                    managedClient.IsStarting = false;
                    UpdateAllSubscribers(managedClient, "Error: " + ex.Message);
                    ScheduleReconnect(managedClient, clientKey, apiKey);
                }
            });
        }

        /// <summary>
        /// Runs on the receive thread holding SyncRoot, so the subscriber list cannot change
        /// mid-loop; each subscriber only takes its own lock. Only subscribers whose trimmed ticker
        /// matches the message's Ticker receive it.
        /// </summary>
        private static void DispatchMessage(ManagedClient managedClient, OrderflowReceivedEventArgs args)
        {
            lock (SyncRoot)
            {
                foreach (calvoriaOrderflow subscriber in managedClient.Subscribers)
                {
                    // The ticker is trimmed and matched case-insensitively, so "es_spx " matches a
                    // message Ticker of "ES_SPX".
                    if (string.Equals((subscriber.ticker ?? string.Empty).Trim(), args.Message.Ticker, StringComparison.OrdinalIgnoreCase))
                        subscriber.OnDataReceived(args.Message);
                }
            }
        }

        /// <summary>
        /// Skips if the entry is gone, has no subscribers, already has a reconnect pending or has
        /// failed auth. After 30 seconds it detaches and disposes the old client, then starts anew
        /// through EnsureStarted. Because at least 30 seconds have passed since the last
        /// negotiation, that start is not throttled again.
        /// </summary>
        private static void ScheduleReconnect(ManagedClient managedClient, string clientKey, string apiKey)
        {
            lock (SyncRoot)
            {
                ManagedClient current;
                if (!Clients.TryGetValue(clientKey, out current) || !ReferenceEquals(current, managedClient) ||
                    current.Subscribers.Count == 0 || managedClient.IsReconnectScheduled || managedClient.AuthFailed)
                    return;
                managedClient.IsReconnectScheduled = true;
            }

            Task.Run(async () =>
            {
                await Task.Delay(MinNegotiateInterval).ConfigureAwait(false);

                CalvoRiaOrderflowClient clientToDispose;
                CancellationTokenSource cancellationToDispose;
                lock (SyncRoot)
                {
                    ManagedClient current;
                    if (!Clients.TryGetValue(clientKey, out current) || !ReferenceEquals(current, managedClient) || current.Subscribers.Count == 0)
                    {
                        managedClient.IsReconnectScheduled = false;
                        return;
                    }

                    clientToDispose = current.Client;
                    cancellationToDispose = current.Cancellation;
                    current.Client = null;
                    current.Cancellation = null;
                    // Keeps EnsureStarted calls from Register inert while the old client is being
                    // disposed outside the lock.
                    current.IsStarting = true;
                }

                DisposeClient(clientToDispose, cancellationToDispose);

                lock (SyncRoot)
                {
                    ManagedClient current;
                    if (!Clients.TryGetValue(clientKey, out current) || !ReferenceEquals(current, managedClient) || current.Subscribers.Count == 0)
                    {
                        managedClient.IsReconnectScheduled = false;
                        managedClient.IsStarting = false;
                        return;
                    }

                    current.IsStarting = false;
                    current.IsReconnectScheduled = false;
                    // The first subscriber only supplies the ticker and the lookup identity for
                    // the restart.
                    EnsureStarted(current, clientKey, apiKey, current.Subscribers[0]);
                }
            });
        }

        /// <summary>
        /// Cancels before disposing, ignores a source that is already disposed, and accepts null
        /// for either argument.
        /// </summary>
        private static void DisposeClient(CalvoRiaOrderflowClient client, CancellationTokenSource cancellation)
        {
            if (cancellation != null)
            {
                try { cancellation.Cancel(); } catch (ObjectDisposedException) { }
            }
            if (client != null) client.Dispose();
            if (cancellation != null) cancellation.Dispose();
        }

        /// <summary>
        /// Any status other than 401 gets the 403 text.
        /// </summary>
        private static string AuthStatus(int statusCode)
        {
            return statusCode == 401
                ? "Invalid API key (401) - update your key to resume."
                : "This key has no access to Orderflow (403) - use the key made for this integration.";
        }

        /// <summary>
        /// Subscribers are called outside the lock on a snapshot. Monitor locks are reentrant, so
        /// EnsureStarted can call this while already holding SyncRoot.
        /// </summary>
        private static void UpdateAllSubscribers(ManagedClient managedClient, string status)
        {
            calvoriaOrderflow[] snapshot;
            lock (SyncRoot)
            {
                snapshot = managedClient.Subscribers.ToArray();
            }
            foreach (calvoriaOrderflow subscriber in snapshot)
                subscriber.UpdateStatus(status);
        }
    }
}
