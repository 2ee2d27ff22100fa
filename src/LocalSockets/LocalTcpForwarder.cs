/*
 * Sends one text line to a local TCP endpoint and reports whether the single reply line is OK.
 * TryForwardWaitOkAsync lets one caller in at a time through a semaphore and runs the blocking
 * ForwardSync on the thread pool. ForwardSync connects with a manual timeout, writes the payload
 * plus a newline in UTF-8, then reads one reply line. Connect errors, timeouts, exceptions and a
 * missing reply all end as false, so callers see only true, false or null.
 */
using PairingTrayApp.Logging;
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace PairingTrayApp.Communication.LocalSockets
{
    public sealed class LocalTcpForwarder
    {
        private readonly string _host;
        private readonly int _port;
        private readonly int _timeoutMs;
        /// <summary>
        /// This semaphore has a single permit that is held for the whole forward, so a second call
        /// made while one is running gets null instead of waiting in a queue.
        /// </summary>
        private readonly SemaphoreSlim _gate = new(1, 1);

        /// <summary>
        /// The defaults target the loopback address. The timeout in milliseconds is applied
        /// separately to connect, send and receive.
        /// </summary>
        public LocalTcpForwarder(string host = "127.0.0.1", int port = 5152, int timeoutMs = 5000)
        {
            _host = host;
            _port = port;
            _timeoutMs = timeoutMs;
        }

        // Return:
        // - null  -> another forward is already in progress
        // - true  -> Ack OK
        // - false -> Ack Fault
        public async Task<bool?> TryForwardWaitOkAsync(string payload, CancellationToken ct = default)
        {
            // Wait(0) takes the permit without blocking, and the method returns at once if the
            // permit is already held.
            if (!_gate.Wait(0)) return null;

            try
            {
                // If ct is already canceled, Task.Run throws before ForwardSync starts, and the
                // catch below turns that into false.
                return await Task.Run(() => ForwardSync(payload, ct), ct).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                AppLog.Error("FORWARD ERROR", "LocalTcpForwarder.cs", ex);
                return false;
            }
            finally
            {
                // Releasing in finally frees the permit even when the forward threw. Without it,
                // every later call would return null.
                try { _gate.Release(); } catch { }
            }
        }

        private bool ForwardSync(string payload, CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();

            // NoDelay sends the short line at once instead of holding it to combine with more
            // data.
            using var client = new TcpClient();
            client.NoDelay = true;
            client.SendTimeout = _timeoutMs;
            client.ReceiveTimeout = _timeoutMs;

            AppLog.Info($"CONNECT -> {_host}:{_port}", "LocalTcpForwarder.cs");


            // Manual timeout around Connect (works for builds without ConnectAsync timeout)
            bool connected;
            try
            {
                var connectTask = Task.Run(() =>
                {
                    try
                    {
                        client.Connect(_host, _port);
                        return true;
                    }
                    catch (SocketException ex)
                    {
                        AppLog.Error("CONNECT FAILED (SocketException)", "LocalTcpForwarder.cs", ex);
                        return false;
                    }
                    catch (Exception ex)
                    {
                        AppLog.Error("CONNECT FAILED (Exception)", "LocalTcpForwarder.cs", ex);
                        return false;
                    }
                }, ct);

                // Connect blocks, so it runs in its own task and the wait is capped at the
                // timeout. With 5000 ms, a host that never answers gives false after about five
                // seconds.
                if (!connectTask.Wait(_timeoutMs))
                {
                    AppLog.Error("CONNECT TIMEOUT", "LocalTcpForwarder.cs", null);
                    return false;
                }

                connected = connectTask.Result;
            }
            catch (OperationCanceledException)
            {
                AppLog.Error("CONNECT CANCELED", "LocalTcpForwarder.cs", null);
                return false;
            }
            catch (Exception ex)
            {
                AppLog.Error("CONNECT ERROR", "LocalTcpForwarder.cs", ex);
                return false;
            }

            if (!connected || !client.Connected)
            {
                AppLog.Error("CONNECT NOT ESTABLISHED", "LocalTcpForwarder.cs", null);
                return false;
            }

            // Stream timeouts make the blocking Write and ReadLine fail with IOException instead
            // of hanging.
            using var stream = client.GetStream();
            stream.WriteTimeout = _timeoutMs;
            stream.ReadTimeout = _timeoutMs;

            // Send raw line terminated with \n
            var bytes = Encoding.UTF8.GetBytes(payload + "\n");
            stream.Write(bytes, 0, bytes.Length);
            stream.Flush();
            AppLog.Info($"SENT ({bytes.Length} bytes)", "LocalTcpForwarder.cs");

            // Wait for single-line response: OK / FAULT / FAULT_BUSY
            using var reader = new StreamReader(stream, Encoding.UTF8, detectEncodingFromByteOrderMarks: true, bufferSize: 1024, leaveOpen: true);

            string? line;
            try
            {
                line = reader.ReadLine();
            }
            catch (IOException)
            {
                AppLog.Error("NO RESPONSE (timeout)", "LocalTcpForwarder.cs", null);
                return false;
            }

            // Null means the peer closed the connection before sending a line.
            if (line == null)
            {
                AppLog.Error("NO RESPONSE (null)", "LocalTcpForwarder.cs", null);
                return false;
            }

            var resp = line.Trim();
            AppLog.Info("RECV: " + resp, "LocalTcpForwarder.cs");

            // Only OK counts as success, in any letter case and after trimming. FAULT, FAULT_BUSY
            // or any other text returns false.
            return string.Equals(resp, "OK", StringComparison.OrdinalIgnoreCase);

        }
    }
}
