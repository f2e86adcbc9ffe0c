// Stands in for Godot's HttpRequest, HttpClient (its enums), PacketPeer, WebSocketPeer and TlsOptions: real traffic
// through .NET's HttpClient and ClientWebSocket on background tasks, seen on the main loop. NetworkSettings is
// stand-in only: it sends the scripts' *.example hosts to a local server.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Godot
{
    public static class NetworkSettings
    {
        public static string ExampleHostsTo;

        internal static Uri Map(string url)
        {
            var uri = new Uri(url);
            if (string.IsNullOrEmpty(ExampleHostsTo) || !uri.Host.EndsWith(".example")) return uri;
            var to = new Uri(ExampleHostsTo);
            var scheme = uri.Scheme is "ws" or "wss" ? (to.Scheme == "https" ? "wss" : "ws") : to.Scheme;
            return new UriBuilder(uri) { Scheme = scheme, Host = to.Host, Port = to.Port }.Uri;
        }
    }

    public partial class HttpClient : RefCounted
    {
        public enum Method : long { Get = 0, Post = 2 }
        public enum Status : long { Disconnected = 0, Requesting = 6 }
    }

    public partial class HttpRequest : Node
    {
        public enum Result : long { Success = 0, CantConnect = 2, CantResolve = 3, ConnectionError = 4 }

        [Signal] public delegate void RequestCompletedEventHandler(long result, long responseCode, string[] headers, byte[] body);

        static readonly System.Net.Http.HttpClient Client = new() { Timeout = Timeout.InfiniteTimeSpan };
        CancellationTokenSource _busy;

        public Error Request(string url, string[] customHeaders = null, HttpClient.Method method = HttpClient.Method.Get, string requestData = "")
        {
            if (_busy != null) GD.PrintErr("ERROR: HTTPRequest is processing a request. Wait for completion or cancel it before attempting a new one.");
            // A second Request while one is running gives Error.Failed in this stub, while Godot
            // gives ERR_BUSY; both print the same error.
            if (_busy != null || !Uri.TryCreate(url, UriKind.Absolute, out _)) return Error.Failed;
            var msg = new HttpRequestMessage(new HttpMethod(method.ToString().ToUpperInvariant()), NetworkSettings.Map(url));
            if (!string.IsNullOrEmpty(requestData)) msg.Content = new ByteArrayContent(Encoding.UTF8.GetBytes(requestData));
            foreach (var h in customHeaders ?? Array.Empty<string>())
            {
                int i = h.IndexOf(':');
                if (i > 0 && !msg.Headers.TryAddWithoutValidation(h[..i].Trim(), h[(i + 1)..].Trim()))
                    msg.Content?.Headers.TryAddWithoutValidation(h[..i].Trim(), h[(i + 1)..].Trim());
            }
            var busy = _busy = new CancellationTokenSource();
            Task.Run(async () =>
            {
                long result = (long)Result.Success, code = 0;
                string[] headers = Array.Empty<string>();
                byte[] body = Array.Empty<byte>();
                try
                {
                    using var response = await Client.SendAsync(msg, busy.Token);
                    body = await response.Content.ReadAsByteArrayAsync(busy.Token);
                    code = (long)response.StatusCode;
                    headers = response.Headers.Concat(response.Content.Headers).SelectMany(p => p.Value.Select(v => $"{p.Key}: {v}")).ToArray();
                }
                catch (OperationCanceledException) when (busy.IsCancellationRequested) { return; }
                catch (HttpRequestException e)
                {
                    result = (long)(e.HttpRequestError switch
                    {
                        HttpRequestError.NameResolutionError => Result.CantResolve,
                        HttpRequestError.ConnectionError => Result.CantConnect,
                        _ => Result.ConnectionError,
                    });
                }
                SceneTree.Post(() =>
                {
                    if (_busy != busy || !IsInstanceValid(this)) return;
                    _busy = null;
                    EmitSignal(SignalName.RequestCompleted, result, code, headers, body);
                });
            });
            return Error.Ok;
        }

        public void CancelRequest()
        {
            _busy?.Cancel();
            _busy = null;
        }

        /// <summary>
        /// Only Disconnected or Requesting comes back here, while Godot's status also passes
        /// through stages such as resolving, connecting and reading the body.
        /// </summary>
        public HttpClient.Status GetHttpClientStatus() => _busy == null ? HttpClient.Status.Disconnected : HttpClient.Status.Requesting;
    }

    public partial class TlsOptions : RefCounted { }

    public partial class PacketPeer : RefCounted
    {
        internal readonly Queue<byte[]> Packets = new();
        public int GetAvailablePacketCount() => Packets.Count;
        public byte[] GetPacket() => Packets.Count > 0 ? Packets.Dequeue() : Array.Empty<byte>();
    }

    public partial class WebSocketPeer : PacketPeer
    {
        public enum State : long { Connecting = 0, Open = 1, Closing = 2, Closed = 3 }
        /// <summary>
        /// Godot's WriteMode also has Text (0); this stub has only Binary, and Send always sends
        /// binary frames whatever mode it is given.
        /// </summary>
        public enum WriteMode : long { Binary = 1 }

        ClientWebSocket _ws;
        CancellationTokenSource _stop;
        Task _sending = Task.CompletedTask;
        readonly ConcurrentQueue<byte[]> _incoming = new();
        volatile bool _ended, _connected;
        State _state = State.Closed;

        /// <summary>
        /// tlsClientOptions is ignored in this stub, while Godot uses it to configure TLS for wss
        /// URLs.
        /// </summary>
        public Error ConnectToUrl(string url, TlsOptions tlsClientOptions = null)
        {
            if (!Uri.TryCreate(url, UriKind.Absolute, out var given) || given.Scheme is not ("ws" or "wss")) return Error.Failed;
            Close();
            var ws = _ws = new ClientWebSocket();
            var stop = _stop = new CancellationTokenSource();
            _ended = _connected = false;
            _state = State.Connecting;
            Task.Run(async () =>
            {
                try
                {
                    await ws.ConnectAsync(NetworkSettings.Map(url), stop.Token);
                    _connected = true;
                    var buffer = new byte[16384];
                    var message = new MemoryStream();
                    while (true)
                    {
                        var r = await ws.ReceiveAsync(buffer, stop.Token);
                        if (r.MessageType == WebSocketMessageType.Close) break;
                        message.Write(buffer, 0, r.Count);
                        if (!r.EndOfMessage) continue;
                        _incoming.Enqueue(message.ToArray());
                        message.SetLength(0);
                    }
                    if (ws.State == WebSocketState.CloseReceived)
                        await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", stop.Token);
                }
                catch (Exception e) when (e is WebSocketException or OperationCanceledException or ObjectDisposedException) { }
                finally { _ended = true; }
            });
            return Error.Ok;
        }

        public void Poll()
        {
            if (_ws == null || _state == State.Closed) return;
            while (_incoming.TryDequeue(out var packet)) Packets.Enqueue(packet);
            _state = _ended ? State.Closed : _ws.State switch
            {
                // ClientWebSocket says Open a moment before ConnectAsync ends, while SendAsync still throws; Godot's OPEN can send.
                _ when !_connected => State.Connecting,
                WebSocketState.None or WebSocketState.Connecting => State.Connecting,
                WebSocketState.Open => _state == State.Closing ? State.Closing : State.Open,
                WebSocketState.CloseSent or WebSocketState.CloseReceived => State.Closing,
                _ => State.Closed,
            };
        }

        public State GetReadyState() => _state;

        public Error Send(byte[] message, WriteMode writeMode = WriteMode.Binary)
        {
            if (_state != State.Open) return Error.Failed;
            var ws = _ws;
            _sending = _sending.ContinueWith(_ => ws.SendAsync(message, WebSocketMessageType.Binary, true, CancellationToken.None)).Unwrap();
            return Error.Ok;
        }

        public void Close(int code = 1000, string reason = "")
        {
            if (_ws == null || _state == State.Closed) return;
            if (_state == State.Connecting) _stop.Cancel();
            else
            {
                var ws = _ws;
                _sending = _sending.ContinueWith(_ => ws.CloseOutputAsync((WebSocketCloseStatus)code, reason, CancellationToken.None)).Unwrap();
                _stop.CancelAfter(3000);
            }
            _state = State.Closing;
        }
    }
}
