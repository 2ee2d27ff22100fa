/*
 * Builds the pairing service and the forwarder and sends each received phone message to one
 * forward attempt, whose result is logged. It then runs the pairing window until Exit and stops
 * the service afterwards.
 */
using PairingTrayApp.Communication.LocalSockets;
using PairingTrayApp.Communication.WebSockets;
using PairingTrayApp.Logging;
using System;
using System.Windows.Forms;

namespace PairingTrayApp
{
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            Application.EnableVisualStyles();

            var service = new WebSocketService();
            var forwarder = new LocalTcpForwarder();

            // Each phone data line goes on to the local program
            service.OnMessageReceived += async msg =>
            {
                var ok = await forwarder.TryForwardWaitOkAsync(msg);
                AppLog.Info("FORWARD RESULT: " + (ok?.ToString() ?? "null (a forward is already in progress)"), "Program.cs");
            };

            var window = new PairingForm(service);
            // The form subscribes to the service's events before Start, so a pairing that arrives
            // at once still reaches the window.
            service.Start();
            Application.Run(window);
            service.Stop();
        }
    }
}
