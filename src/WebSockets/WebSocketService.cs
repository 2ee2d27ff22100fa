/*
 * Runs a WebSocket server that pairs with at most one device at a time, and keeps a persistent
 * pairing token and a history of the host's local IP in a hidden folder. The constructor loads or
 * creates both files. Start records an IP change, binds on all interfaces and wires the handlers
 * for each socket. A client must present the token and a deviceId in its query string, and it is
 * then paired, rejected as BUSY, or refused during a cooldown that DisconnectCurrentDevice sets.
 * Pairing state lives in properties guarded by one lock, and events report pairing, unpairing and
 * messages that carry the data prefix.
 */
using Fleck;
using PairingTrayApp.Logging;
using PairingTrayApp.Network;
using PairingTrayApp.Settings;
using PairingTrayApp.Utility;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace PairingTrayApp.Communication.WebSockets
{
    public class WebSocketService
    {
        private WebSocketServer? _server;

        /// <summary>
        /// This is the shared secret that clients must send as the token query value. The
        /// constructor replaces this initial value with the stored token or a newly generated one.
        /// </summary>
        public string Token { get; private set; } = Guid.NewGuid().ToString();

        /// <summary>
        /// PairedConnection and PairedDeviceId are set and cleared together under _sync. A non-null
        /// pair means one device owns the server.
        /// </summary>
        public IWebSocketConnection? PairedConnection { get; private set; }
        public string? PairedDeviceId { get; private set; }

        public event Action? OnPairedState;   // Used by QR/Tray UI

        public event Action? OnPairedNotify;  // Used for Popup (Tray only)

        public event Action? OnUnpaired;

        public event Action<string>? OnMessageReceived;

        /// <summary>
        /// Guards the pairing properties, the cooldown fields and the notify dedupe fields, which
        /// both the socket handlers and the public methods change.
        /// </summary>
        private readonly object _sync = new();

        // "Device blacklist"
        private string? _blockedDeviceId;
        /// <summary>
        /// Only one device can be in cooldown at a time. A new DisconnectCurrentDevice overwrites
        /// the previous device and its deadline.
        /// </summary>
        private DateTime _blockedUntilUtc = DateTime.MinValue;

        // Dedupe "PAIRED" notify (one popup per device in short window)
        private string? _lastPairedNotifiedDeviceId;
        /// <summary>
        /// These fields hold the device and time of the last popup that fired, not of the last
        /// pairing, so the 10 second window is measured from that popup.
        /// </summary>
        private DateTime _lastPairedNotifiedUtc = DateTime.MinValue;
        private const int PairedNotifyWindowSeconds = 10;

        // Pairing token persistence
        private readonly string _baseFolder;
        private readonly string _appFolder;
        private readonly string _tokenFile;

        // IP persistence
        private readonly string _ipHistoryFile;
        private string? _lastKnownIp;


        /// <summary>
        /// Number of seconds a force-disconnected device is refused. The same value is sent to the
        /// device in FORCE_DISCONNECT.
        /// </summary>
        private const int CooldownSeconds = 45;
        public WebSocketService()
        {
            // The base folder is created if needed and marked hidden on every construction, even
            // when it already exists.
            _baseFolder = Path.Combine(@"C:\Users\Public\", "NorsaLor");

            if (!Directory.Exists(_baseFolder))
            {
                Directory.CreateDirectory(_baseFolder);
                File.SetAttributes(_baseFolder, File.GetAttributes(_baseFolder) | FileAttributes.Hidden);
            }
            else
            {
                var attr = File.GetAttributes(_baseFolder);
                if (!attr.HasFlag(FileAttributes.Hidden))
                    File.SetAttributes(_baseFolder, attr | FileAttributes.Hidden);
            }

            _appFolder = Path.Combine(_baseFolder, "PairingTrayApp");
            if (!Directory.Exists(_appFolder))
                Directory.CreateDirectory(_appFolder);

            _tokenFile = Path.Combine(_appFolder, "pairing_token.txt");

            if (File.Exists(_tokenFile))
            {
                // A stored token survives restarts, so a pair URL that was already shown stays
                // valid. An empty or whitespace-only file gets a fresh GUID written back.
                Token = File.ReadAllText(_tokenFile).Trim();
                if (string.IsNullOrWhiteSpace(Token))
                {
                    Token = Guid.NewGuid().ToString();
                    File.WriteAllText(_tokenFile, Token);
                }
            }
            else
            {
                Token = Guid.NewGuid().ToString();
                File.WriteAllText(_tokenFile, Token);
            }
            _ipHistoryFile = Path.Combine(_appFolder, "ip_history.txt");

            if (File.Exists(_ipHistoryFile))
            {
                // Only the last history line is read. Entries have the form "ip | timestamp", so
                // the text before '|' is the IP. A blank last line is kept as it is, never matches
                // the current IP, and so leads to a new record in Start.
                _lastKnownIp = File.ReadLines(_ipHistoryFile).LastOrDefault();
                if (!string.IsNullOrWhiteSpace(_lastKnownIp))
                {
                    _lastKnownIp = _lastKnownIp.Split('|')[0].Trim();
                }
            }
            else
            {
                _lastKnownIp = null;
            }

        }

        /// <summary>
        /// Reads the settings and the current IP, and appends to the IP history only when the IP
        /// differs from the last recorded one. It then starts the server. Failures while writing
        /// the history are only logged, so the server still starts.
        /// </summary>
        public void Start()
        {
            var s = SettingsService.LoadOrCreate();
            int port = s.WebSocketPort;

            string currentIp = LocalIpAddress.GetLocalIPAddress();

            // Out-of-range ports fall back to 5150, so 0 and 70000 both bind on 5150. GetPairUrl
            // applies the same rule, so the URL it builds matches the bind.
            if (port <= 0 || port > 65535) port = 5150;

            var bindAddress = $"ws://0.0.0.0:{port}";

            try
            {
                // This is an exact string comparison. On a change, a line is appended and
                // _lastKnownIp is updated, so a later Start in the same run with the same IP
                // writes nothing.
                if (_lastKnownIp == null || _lastKnownIp != currentIp)
                {
                    string record = $"{currentIp} | {DateTime.Now:yyyy-MM-dd HH:mm:ss}";
                    File.AppendAllText(_ipHistoryFile, record + Environment.NewLine);

                    _lastKnownIp = currentIp;

                    AppLog.Info("IP CHANGE RECORDED → " + record, "WebSocketService.cs");
                }
                else
                {
                    AppLog.Info("IP unchanged. No update to history file.", "WebSocketService.cs");
                }
            }
            catch (Exception ex)
            {
                AppLog.Error("ERROR writing IP history", "WebSocketService.cs", ex);
            }

            AppLog.Info("WEBSOCKET SERVER STARTING...", "WebSocketService.cs");
            AppLog.Info("LISTENING ON (bind): " + bindAddress, "WebSocketService.cs");
            AppLog.Info($"CURRENT HOST IP(moze biti promenjeno tokom rada aplikacije, npr. ako se promeni mreza): {currentIp}", "WebSocketService.cs");

            // The token is replaced with *** so that this log line does not contain the secret.
            AppLog.Info("PAIR URL = " + GetPairUrl().Replace(Token, "***"), "WebSocketService.cs");



            _server = new WebSocketServer(bindAddress, true);

            _server.Start(socket =>
            {
                AppLog.Info("Incoming connection...", "WebSocketService.cs");

                socket.OnOpen = () =>
                {
                    AppLog.Info("Socket opened: " + socket.ConnectionInfo.ClientIpAddress, "WebSocketService.cs");

                    // Query keys are matched without regard to case, so DeviceId and deviceid both
                    // work. A missing key leaves its variable null, and the checks below reject
                    // it.
                    var q = ParseQuery(socket.ConnectionInfo.Path);

                    q.TryGetValue("token", out var incomingToken);
                    q.TryGetValue("deviceId", out var deviceId);

                    AppLog.Info("Token received = " + (string.IsNullOrWhiteSpace(incomingToken) ? "<none>" : "***"), "WebSocketService.cs");
                    AppLog.Info("DeviceId received = " + deviceId, "WebSocketService.cs");

                    // 1) Token validation
                    if (string.IsNullOrWhiteSpace(incomingToken) || incomingToken != Token)
                    {
                        AppLog.Error("❌ Token mismatch → closing connection.", "WebSocketService.cs", null);
                        // The token must match exactly, including case. A client that fails the
                        // check is closed without any reply message.
                        TryClose(socket);
                        return;
                    }

                    // 2) deviceId required
                    if (string.IsNullOrWhiteSpace(deviceId))
                    {
                        AppLog.Error("❌ Missing deviceId → closing connection.", "WebSocketService.cs", null);
                        TryClose(socket);
                        return;
                    }

                    // The old socket is collected under the lock but closed after it, so the close
                    // does not happen while _sync is held.
                    IWebSocketConnection? oldToClose = null;

                    var isReconnectSameDevice = false;
                    var shouldNotify = false;

                    lock (_sync)
                    {
                        // Ghost-state cleanup
                        if (PairedConnection != null && !PairedConnection.IsAvailable)
                        {
                            AppLog.Info("🧹 PairedConnection not available → clearing ghost state.", "WebSocketService.cs");
                            // Without this cleanup, a socket that is no longer available would
                            // keep the slot and every new device would get BUSY.
                            PairedConnection = null;
                            PairedDeviceId = null;
                        }

                        // If paired and same deviceId -> replace old socket silently.
                        if (PairedConnection != null && PairedConnection.IsAvailable)
                        {
                            if (!string.IsNullOrWhiteSpace(PairedDeviceId) && PairedDeviceId == deviceId)
                            {
                                AppLog.Info("🔁 Same device reconnect → replacing old connection.", "WebSocketService.cs");
                                isReconnectSameDevice = true;
                                // The new socket takes over the slot. By the time the old socket
                                // closes, PairedConnection already holds the new one, so the old
                                // socket's OnClose finds no match and raises no OnUnpaired.
                                oldToClose = PairedConnection;

                                PairedConnection = null;
                                PairedDeviceId = null;
                            }
                            else
                            {
                                AppLog.Info("BUSY → rejecting new device.", "WebSocketService.cs");

                                // The reply is sent first and the close is delayed, which gives
                                // BUSY a chance to reach the client before the socket drops.
                                SendAndCloseSoon(socket, "BUSY");
                                return;
                            }
                        }

                        // "Device blacklist" – cooldown
                        if (!string.IsNullOrWhiteSpace(_blockedDeviceId) &&
                            _blockedDeviceId == deviceId &&
                            DateTime.UtcNow < _blockedUntilUtc)
                        {
                            // The remaining time is rounded up. For example, with a deadline 45 s
                            // after a force disconnect, a reconnect 30.2 s later leaves 14.8 s and
                            // sends COOLDOWN|15. The floor of 1 covers a deadline reached between
                            // the check above and this line.
                            var secs = (int)Math.Ceiling((_blockedUntilUtc - DateTime.UtcNow).TotalSeconds);
                            if (secs < 1) secs = 1;

                            AppLog.Info($"⏳ COOLDOWN active for device {deviceId} ({secs}s).", "WebSocketService.cs");

                            SendAndCloseSoon(socket, $"COOLDOWN|{secs}");
                            return;
                        }

                        // ✅ Mark as paired
                        PairedConnection = socket;
                        PairedDeviceId = deviceId;

                        // PAIRED is sent while the lock is still held, before any of the events
                        // below fire.
                        TrySend(socket, "PAIRED");

                        // Notify popup dedupe / suppression
                        var utcNow = DateTime.UtcNow;

                        var sameAsLastNotified =
                            !string.IsNullOrWhiteSpace(_lastPairedNotifiedDeviceId) &&
                            _lastPairedNotifiedDeviceId == deviceId;

                        // Example: device A gets a popup at time t, its socket closes, and A
                        // reconnects at t+4 s. That is the same device within 10 s, so there is no
                        // popup. A reconnect at t+12 s shows the popup again. A different device
                        // always gets a popup.
                        var withinNotifyWindow =
                            (utcNow - _lastPairedNotifiedUtc).TotalSeconds < PairedNotifyWindowSeconds;

                        // When a live socket is replaced for the same device, no popup is shown,
                        // whatever the time window says.
                        if (!isReconnectSameDevice && !(sameAsLastNotified && withinNotifyWindow))
                        {
                            shouldNotify = true;
                            _lastPairedNotifiedDeviceId = deviceId;
                            _lastPairedNotifiedUtc = utcNow;
                        }
                        else
                        {
                            shouldNotify = false;
                        }
                    }

                    // Close old connection (outside lock)
                    if (oldToClose != null)
                        TryClose(oldToClose);

                    AppLog.Info("✅ Device paired successfully!", "WebSocketService.cs");

                    // ✅ Intentionally: always OnPairedState (UI status should always update)
                    OnPairedState?.Invoke();

                    if (shouldNotify)
                    {
                        // ✅Intentionally: OnPairedNotify only when shouldNotify (popup + autostart)
                        OnPairedNotify?.Invoke();
                    }
                    else
                    {
                        AppLog.Info("ℹ OnPaired suppressed (same device / time-window / reconnect).", "WebSocketService.cs");
                    }
                };

                // Incoming messages
                socket.OnMessage = msg =>
                {
                    AppLog.Info("📩 Received from Android: " + msg, "WebSocketService.cs");

                    // Only messages that start with the configured data prefix are raised to
                    // OnMessageReceived. ACK is sent once the event invocation returns, whatever
                    // the handlers did with the message.
                    if (msg.StartsWith(StaticDetails.dataStartingPattern))
                    {
                        // Forward to TCP
                        OnMessageReceived?.Invoke(msg);

                        // ACK back to Android
                        TrySend(socket, "ACK");
                    }
                    else
                    {
                        TrySend(socket, "Invalid message");
                    }
                };

                // Only the socket that currently holds the slot clears the state and raises
                // OnUnpaired. Rejected, unauthenticated and replaced sockets close without raising
                // it.
                socket.OnClose = () =>
                {
                    AppLog.Info("Socket closed.", "WebSocketService.cs");

                    var wasPaired = false;

                    lock (_sync)
                    {
                        if (PairedConnection == socket)
                        {
                            PairedConnection = null;
                            PairedDeviceId = null;
                            wasPaired = true;
                        }
                    }

                    if (wasPaired)
                        OnUnpaired?.Invoke();
                };
            });
        }

        // Force-disconnect from tray and put device into cooldown

        public bool DisconnectCurrentDevice()
        {
            // Returns false and clears stale state when no live device is paired. Otherwise it
            // notifies the client, closes it, starts the device's cooldown and raises OnUnpaired.
            IWebSocketConnection? socket;
            string? deviceId;

            lock (_sync)
            {
                socket = PairedConnection;
                deviceId = PairedDeviceId;

                if (socket == null || !socket.IsAvailable)
                {
                    // Clear ghost pairing state; UI should show "Waiting for device"
                    PairedConnection = null;
                    PairedDeviceId = null;
                    return false;
                }
            }

            // Tell client we are force-disconnecting + cooldown seconds
            TrySend(socket, $"FORCE_DISCONNECT|{CooldownSeconds}");
            TryClose(socket);

            // Set device cooldown
            if (!string.IsNullOrWhiteSpace(deviceId))
            {
                // The cooldown is set after the close. A paired socket always has a non-blank
                // deviceId, because OnOpen rejects blank ones.
                lock (_sync)
                {
                    _blockedDeviceId = deviceId;
                    _blockedUntilUtc = DateTime.UtcNow.AddSeconds(CooldownSeconds);
                }
                AppLog.Info($"⛔ Device cooldown set: {deviceId} for {CooldownSeconds}s.", "WebSocketService.cs");
            }

            // Clear state if this is still the current paired socket
            lock (_sync)
            {
                // State is cleared only if the slot still holds this socket, so a device that
                // paired in the meantime is not dropped.
                if (PairedConnection == socket)
                {
                    PairedConnection = null;
                    PairedDeviceId = null;
                }
            }
            OnUnpaired?.Invoke();

            AppLog.Info("🔌 Current device force-disconnected by tray.", "WebSocketService.cs");
            return true;
        }

        public string GetPairUrl(string? hostOverride = null, int? portOverride = null)
        {
            var s = SettingsService.LoadOrCreate();

            var host = Helper.NormalizeHost(
                !string.IsNullOrWhiteSpace(hostOverride) ? hostOverride :
                !string.IsNullOrWhiteSpace(s.Host) ? s.Host :
                LocalIpAddress.GetLocalIPAddress()
            );

            var port = portOverride ?? s.WebSocketPort;
            if (port <= 0 || port > 65535) port = 5150;

            return $"ws://{host}:{port}/pair?token={Token}";
        }


        /// <summary>
        /// Takes the text after the first '?', up to any second '?', splits it on '&amp;' and then
        /// splits each part on its first '='. For example, "/pair?token=a&amp;deviceId=x%20y" gives
        /// token a and deviceId "x y". Parts without '=' are skipped, "a=b=c" maps a to "b=c", and
        /// for duplicate keys the first value wins.
        /// </summary>
        private Dictionary<string, string> ParseQuery(string path)
        {
            var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            if (string.IsNullOrWhiteSpace(path))
                return dict;

            if (!path.Contains("?"))
                return dict;

            var query = path.Split('?')[1];
            var pairs = query.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries);

            foreach (var p in pairs)
            {
                var kv = p.Split(new[] { '=' }, 2);
                if (kv.Length != 2) continue;

                var key = Uri.UnescapeDataString(kv[0]);
                var val = Uri.UnescapeDataString(kv[1]);

                if (!dict.ContainsKey(key))
                    dict[key] = val;
            }

            return dict;
        }

        /// <summary>
        /// Send and close errors are swallowed, so a dropped client cannot throw out of the pairing
        /// and disconnect paths.
        /// </summary>
        private void TrySend(IWebSocketConnection socket, string msg)
        {
            try { socket.Send(msg); } catch { }
        }

        private void TryClose(IWebSocketConnection socket)
        {
            try { socket.Close(); } catch { }
        }

        /// <summary>
        /// Returns at once, and the close runs on the thread pool after delayMs, which defaults to
        /// 100 ms.
        /// </summary>
        private void SendAndCloseSoon(IWebSocketConnection socket, string msg, int delayMs = 100)
        {
            TrySend(socket, msg);

            _ = Task.Run(async () =>
            {
                try { await Task.Delay(delayMs); } catch { }
                TryClose(socket);
            });
        }

        /// <summary>
        /// Clears the paired state before closing the device, so that socket's OnClose finds no
        /// match and OnUnpaired is not raised. It then disposes the server, and it also works when
        /// Start never ran, because _server is checked for null.
        /// </summary>
        public void Stop()
        {
            IWebSocketConnection? current = null;

            lock (_sync)
            {
                current = PairedConnection;
                PairedConnection = null;
                PairedDeviceId = null;
            }

            if (current != null)
                TryClose(current);

            try { _server?.Dispose(); } catch { }
            _server = null;


            AppLog.Info("WEBSOCKET SERVER STOPPED.", "WebSocketService.cs");
        }
    }
}
