/*
 * Drives the real WebSocketService over loopback with ClientWebSocket. It checks pairing by token
 * and deviceId, BUSY and COOLDOWN answers, acking and forwarding of data, forced disconnect, Stop,
 * and pair URL building. It also checks the settings and IP history files. Each test instance
 * writes its own free port to the shared settings.json before the service is built, and Dispose
 * stops that service afterwards. xUnit runs the tests of one class one after another, so they do
 * not overwrite each other's settings file mid-test.
 */
using Newtonsoft.Json;
using PairingTrayApp.Communication.WebSockets;
using PairingTrayApp.Network;
using PairingTrayApp.Settings;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace PairingTrayApp.Tests
{
    // Each test starts the real service on a free port written to settings.json in the program folder
    public class WebSocketServiceTests : IDisposable
    {
        private static readonly string SettingsFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "settings.json");
        private readonly int _port = FreePort();
        private readonly WebSocketService _service;
        private int _notified;

        public WebSocketServiceTests()
        {
            // Written before the service is built and started, so its listener comes up on this
            // instance's port.
            WriteSettings(_port, "127.0.0.1");
            _service = new WebSocketService();
            // Notifications arrive on socket threads, so the count is incremented with
            // Interlocked.
            _service.OnPairedNotify += () => Interlocked.Increment(ref _notified);
            _service.Start();
        }

        public void Dispose() => _service.Stop();

        [Fact]
        public async Task Pairing_RightTokenAndDeviceId_GetsPaired()
        {
            await Pair("phone1");
            Assert.Equal("phone1", _service.PairedDeviceId);
            Assert.Equal(1, _notified);
        }

        [Fact]
        public async Task Pairing_WrongTokenOrMissingDeviceId_IsClosed()
        {
            // A wrong token, and a missing deviceId, each get the socket closed with no text
            // first; Receive turns that close into null.
            Assert.Null(await Receive(await Connect("token=wrong&deviceId=phone1")));
            Assert.Null(await Receive(await Connect($"token={_service.Token}")));
            Assert.Null(_service.PairedDeviceId);
        }

        [Fact]
        public async Task Pairing_OtherDeviceGetsBusy_SameDeviceReplacesOldSocketWithoutNotify()
        {
            var first = await Pair("phone1");
            var other = await Connect($"token={_service.Token}&deviceId=phone2");
            // While phone1 is paired, a second device gets the text BUSY and then a close.
            Assert.Equal("BUSY", await Receive(other));
            Assert.Null(await Receive(other));

            // Pairing phone1 again closes the first socket but keeps the pairing and raises no
            // second notify, so _notified stays at 1.
            await Pair("phone1");
            Assert.Null(await Receive(first));
            Assert.Equal("phone1", _service.PairedDeviceId);
            Assert.Equal(1, _notified);
        }

        [Fact]
        public async Task Relay_DataIsAckedAndForwardedAsOneLine_OtherTextIsInvalid()
        {
            var (forwarder, received) = LocalTcpForwarderTests.LocalProgram("OK", Task.CompletedTask);
            // Wired as in Program.Main, so a DATA message reaches the one-shot local listener.
            _service.OnMessageReceived += async msg => await forwarder.TryForwardWaitOkAsync(msg);

            var phone = await Pair("phone1");
            await Send(phone, "DATA|42;7");
            Assert.Equal("ACK", await Receive(phone));
            Assert.Equal("DATA|42;7", await received);

            await Send(phone, "hello");
            // Text without the DATA| prefix gets Invalid message and is not forwarded.
            Assert.Equal("Invalid message", await Receive(phone));
        }

        [Fact]
        public async Task Disconnect_SendsForceDisconnectAndCloses_ThenSameDeviceGetsCooldown()
        {
            var phone = await Pair("phone1");
            Assert.True(_service.DisconnectCurrentDevice());
            Assert.Equal("FORCE_DISCONNECT|45", await Receive(phone));
            Assert.Null(await Receive(phone));
            Assert.Null(_service.PairedDeviceId);

            // The regex accepts 40 to 45 after COOLDOWN|, which allows for time passed since
            // FORCE_DISCONNECT|45 was sent.
            Assert.Matches(@"^COOLDOWN\|4[0-5]$", await Receive(await Connect($"token={_service.Token}&deviceId=phone1")));
            // With no device paired, there is nothing to disconnect, and the call returns false.
            Assert.False(_service.DisconnectCurrentDevice());
        }

        [Fact]
        public async Task Stop_ClosesPairedSocketAndListener()
        {
            var phone = await Pair("phone1");
            _service.Stop();
            Assert.Null(await Receive(phone));
            // The listener is closed after Stop, so a new connection throws.
            await Assert.ThrowsAnyAsync<Exception>(() => Connect($"token={_service.Token}&deviceId=phone1"));
        }

        [Fact]
        public void PairUrl_ComesFromSettings_HostOverrideWins_TokenStaysAcrossStarts()
        {
            Assert.Equal($"ws://127.0.0.1:{_port}/pair?token={_service.Token}", _service.GetPairUrl());
            // A host override given with scheme, port and path is reduced to its bare host, while
            // the port still comes from the settings.
            Assert.Equal($"ws://pc.example:{_port}/pair?token={_service.Token}", _service.GetPairUrl("http://pc.example:80/x"));
            WriteSettings(0, "127.0.0.1");
            // Port 0 in the file gives the default 5150, so the settings are read again on each
            // GetPairUrl call.
            Assert.StartsWith("ws://127.0.0.1:5150/", _service.GetPairUrl());
            // A second, never-started service has the same token, so the token lasts across
            // instances.
            Assert.Equal(_service.Token, new WebSocketService().Token);
        }

        [Fact]
        public void Settings_MissingFileIsCreatedWithDefaults_EmptyHostIsThisPcsIp()
        {
            File.Delete(SettingsFile);
            // With the file deleted, the defaults apply: port 5150 and, since the host is empty,
            // this PC's own IPv4 address; the file is written again.
            Assert.Equal($"ws://{LocalIpAddress.GetLocalIPAddress()}:5150/pair?token={_service.Token}", _service.GetPairUrl());
            Assert.True(File.Exists(SettingsFile));
        }

        [Fact]
        public void Start_AppendsIpHistoryOnlyWhenTheIpChanged()
        {
            var history = Path.Combine(@"C:\Users\Public\", "NorsaLor", "PairingTrayApp", "ip_history.txt");
            // The marker line makes the last recorded IP differ from the current one before any
            // new start.
            File.AppendAllText(history, "previous | 2026-01-01 00:00:00" + Environment.NewLine);
            _service.Stop();
            // Two start and stop cycles follow. The first finds the marker last and appends the
            // current IP. The second finds that IP unchanged and appends nothing, so the marker
            // ends up second from the end.
            for (var i = 0; i < 2; i++)
            {
                var service = new WebSocketService();
                service.Start();
                service.Stop();
            }
            var last = File.ReadLines(history).Reverse().Take(2).ToArray();
            Assert.StartsWith(LocalIpAddress.GetLocalIPAddress() + " | ", last[0]);
            Assert.StartsWith("previous", last[1]);
        }

        /// <summary>
        /// Binding port 0 lets the system pick a free loopback port, which is released again for
        /// the caller to use.
        /// </summary>
        internal static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static void WriteSettings(int port, string host) =>
            File.WriteAllText(SettingsFile, JsonConvert.SerializeObject(new AppSettings { WebSocketPort = port, Host = host }));

        private async Task<ClientWebSocket> Connect(string query)
        {
            var socket = new ClientWebSocket();
            await socket.ConnectAsync(new Uri($"ws://127.0.0.1:{_port}/pair?{query}"), CancellationToken.None);
            return socket;
        }

        private async Task<ClientWebSocket> Pair(string deviceId)
        {
            var socket = await Connect($"token={_service.Token}&deviceId={deviceId}");
            Assert.Equal("PAIRED", await Receive(socket));
            return socket;
        }

        private static Task Send(ClientWebSocket socket, string text) =>
            socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(text)), WebSocketMessageType.Text, true, CancellationToken.None);

        // The next text message, or null when the server has closed the socket
        private static async Task<string?> Receive(ClientWebSocket socket)
        {
            var buffer = new byte[256];
            try
            {
                // A message that does not arrive within 5000 ms cancels the receive; the
                // OperationCanceledException is not caught, so the test fails instead of hanging.
                // Replies longer than 256 bytes would be cut, but every reply checked here is
                // shorter.
                var result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), new CancellationTokenSource(5000).Token);
                return result.MessageType == WebSocketMessageType.Close ? null : Encoding.UTF8.GetString(buffer, 0, result.Count);
            }
            catch (WebSocketException)
            {
                // An aborted or reset connection counts as closed, just as a close frame does.
                return null;
            }
        }
    }
}
