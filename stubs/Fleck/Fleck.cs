// Stands in for the Fleck library, which no registry here serves: the members that
// PairingTrayApp calls. It answers the HTTP upgrade itself and hands the framing to
// System.Net.WebSockets.WebSocketProtocol.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Fleck
{
    public interface IWebSocketConnection
    {
        Action OnOpen { get; set; }
        Action<string> OnMessage { get; set; }
        Action OnClose { get; set; }
        WebSocketConnectionInfo ConnectionInfo { get; }
        bool IsAvailable { get; }
        Task Send(string message);
        void Close();
    }

    public class WebSocketConnectionInfo
    {
        public string ClientIpAddress { get; internal set; } = "";

        // The request's path with its query: /pair?token=...
        public string Path { get; internal set; } = "";
    }

    public class WebSocketServer : IDisposable
    {
        private readonly TcpListener _listener;

        /// <summary>
        /// supportDualStack is ignored in this stub, whereas Fleck uses it to make the listening
        /// socket accept both IPv4 and IPv6.
        /// </summary>
        public WebSocketServer(string location, bool supportDualStack)
        {
            var uri = new Uri(location);
            _listener = new TcpListener(IPAddress.Parse(uri.Host), uri.Port);
        }

        public void Start(Action<IWebSocketConnection> config)
        {
            _listener.Start();
            Task.Run(async () =>
            {
                while (true)
                {
                    TcpClient client;
                    try { client = await _listener.AcceptTcpClientAsync(); }
                    catch { return; } // listener stopped
                    var connection = new WebSocketConnection(client);
                    config(connection);
                    _ = Task.Run(connection.RunAsync);
                }
            });
        }

        public void Dispose() => _listener.Stop();
    }

    internal class WebSocketConnection : IWebSocketConnection
    {
        private readonly TcpClient _client;
        private WebSocket? _socket;
        private Task _sending = Task.CompletedTask;
        private volatile bool _closing;

        public WebSocketConnection(TcpClient client) => _client = client;

        public Action OnOpen { get; set; } = () => { };
        public Action<string> OnMessage { get; set; } = _ => { };
        public Action OnClose { get; set; } = () => { };
        public WebSocketConnectionInfo ConnectionInfo { get; } = new();
        public bool IsAvailable => !_closing && _socket?.State == WebSocketState.Open;

        public async Task RunAsync()
        {
            using (_client)
            {
                var stream = _client.GetStream();
                if (!await HandshakeAsync(stream)) return;
                _socket = WebSocketProtocol.CreateFromStream(stream, true, null, TimeSpan.FromSeconds(30));
                try
                {
                    OnOpen();
                    var buffer = new byte[4096];
                    var message = new MemoryStream();
                    while (true)
                    {
                        var result = await _socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                        if (result.MessageType == WebSocketMessageType.Close)
                        {
                            if (_socket.State == WebSocketState.CloseReceived)
                                await Enqueue(() => _socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None));
                            break;
                        }
                        message.Write(buffer, 0, result.Count);
                        if (!result.EndOfMessage) continue;
                        // Binary messages are read and dropped here, whereas Fleck hands them to
                        // its OnBinary handler.
                        if (result.MessageType == WebSocketMessageType.Text)
                            OnMessage(Encoding.UTF8.GetString(message.ToArray()));
                        message.SetLength(0);
                    }
                }
                catch (Exception) { } // the peer dropped, or Close() aborted a peer that did not answer
                finally
                {
                    _closing = true;
                    _socket.Dispose();
                    OnClose();
                }
            }
        }

        // Reads the HTTP upgrade request and answers 101, or 400 when it is not one
        private async Task<bool> HandshakeAsync(NetworkStream stream)
        {
            var request = new StringBuilder();
            var one = new byte[1];
            while (!request.ToString().EndsWith("\r\n\r\n") && request.Length < 8192)
            {
                if (await stream.ReadAsync(one, 0, 1) == 0) return false;
                request.Append((char)one[0]);
            }

            var lines = request.ToString().Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
            string? key = null;
            foreach (var line in lines)
                if (line.StartsWith("Sec-WebSocket-Key:", StringComparison.OrdinalIgnoreCase))
                    key = line.Substring(18).Trim();

            var requestLine = lines.Length > 0 ? lines[0].Split(' ') : new string[0];
            // Any GET with a Sec-WebSocket-Key is upgraded, and Sec-WebSocket-Version is not
            // looked at, whereas Fleck chooses its protocol handler by that version header.
            var upgrade = key != null && requestLine.Length == 3 && requestLine[0] == "GET";
            string answer;
            if (!upgrade)
                answer = "HTTP/1.1 400 Bad Request\r\nConnection: close\r\nContent-Length: 0\r\n\r\n";
            else
            {
                using var sha1 = SHA1.Create();
                var accept = Convert.ToBase64String(sha1.ComputeHash(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
                answer = $"HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: {accept}\r\n\r\n";
                ConnectionInfo.Path = requestLine[1];
                ConnectionInfo.ClientIpAddress = ((IPEndPoint)_client.Client.RemoteEndPoint).Address.ToString();
            }

            var bytes = Encoding.ASCII.GetBytes(answer);
            await stream.WriteAsync(bytes, 0, bytes.Length);
            return upgrade;
        }

        // Sends and the close go out one after another, in the order they were asked for
        private Task Enqueue(Func<Task> send)
        {
            lock (this)
                return _sending = _sending.ContinueWith(_ => send()).Unwrap();
        }

        public Task Send(string message) =>
            Enqueue(() => _socket!.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(message)), WebSocketMessageType.Text, true, CancellationToken.None));

        public void Close()
        {
            _closing = true;
            Enqueue(() => _socket!.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None));
            Task.Delay(3000).ContinueWith(_ => _socket?.Abort());
        }
    }
}
