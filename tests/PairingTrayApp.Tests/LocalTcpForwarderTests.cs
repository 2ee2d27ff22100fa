/*
 * Tests LocalTcpForwarder against a one-shot listener on loopback. The reply line decides true or
 * false, a port with nothing listening gives false, and a second call made while the first still
 * awaits its reply gives null. LocalProgram also feeds the relay test in WebSocketServiceTests.
 */
using PairingTrayApp.Communication.LocalSockets;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace PairingTrayApp.Tests
{
    public class LocalTcpForwarderTests
    {
        [Theory]
        [InlineData("OK", true)]
        [InlineData("FAULT", false)]
        public async Task Forward_TheAnswerLineDecidesTheResult(string reply, bool expected)
        {
            // Task.CompletedTask lets the listener reply as soon as it has read the line.
            var (forwarder, received) = LocalProgram(reply, Task.CompletedTask);
            Assert.Equal(expected, await forwarder.TryForwardWaitOkAsync("DATA|1"));
            Assert.Equal("DATA|1", await received);
        }

        [Fact]
        public async Task Forward_NothingListening_IsFalse()
        {
            // FreePort releases its port before returning, so nothing is listening there and the
            // connection is refused.
            var forwarder = new LocalTcpForwarder("127.0.0.1", WebSocketServiceTests.FreePort());
            Assert.False(await forwarder.TryForwardWaitOkAsync("DATA|1"));
        }

        [Fact]
        public async Task Forward_WhileOneIsInProgress_IsNull()
        {
            var answer = new TaskCompletionSource<bool>();
            var (forwarder, _) = LocalProgram("OK", answer.Task);
            var first = forwarder.TryForwardWaitOkAsync("DATA|1");
            // The first call is still waiting here, because the listener holds its reply until
            // answer completes in the next step.
            Assert.Null(await forwarder.TryForwardWaitOkAsync("DATA|2"));
            answer.SetResult(true);
            Assert.True(await first);
        }

        // A local program on 127.0.0.1 that reads one line and, once answer is done, replies
        internal static (LocalTcpForwarder, Task<string?>) LocalProgram(string reply, Task answer)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var received = Task.Run(async () =>
            {
                using var client = await listener.AcceptTcpClientAsync();
                // Stopping right after the first accept means each helper serves exactly one
                // connection.
                listener.Stop();
                var stream = client.GetStream();
                var line = new StreamReader(stream).ReadLine();
                await answer;
                var bytes = Encoding.UTF8.GetBytes(reply + "\n");
                stream.Write(bytes, 0, bytes.Length);
                return line;
            });
            return (new LocalTcpForwarder("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port), received);
        }
    }
}
