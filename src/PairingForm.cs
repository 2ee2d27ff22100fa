/*
 * Shows the pair URL as a QR code and as read-only text, and keeps a tray icon whose menu reopens
 * the window, disconnects the device through the service, or exits. The service's pairing events
 * arrive on socket threads and are queued with BeginInvoke onto the UI thread. There the status
 * label and the tray tooltip are updated together. The URL is read once in the constructor, so a
 * later settings change does not redraw the code.
 */
using PairingTrayApp.Communication.WebSockets;
using QRCoder;
using System;
using System.Drawing;
using System.Windows.Forms;

namespace PairingTrayApp
{
    // The pairing window (QR code and pair URL) and the tray icon
    public class PairingForm : Form
    {
        private readonly Label _status = new() { Dock = DockStyle.Bottom, Height = 30, TextAlign = ContentAlignment.MiddleCenter };
        private readonly NotifyIcon _tray = new() { Icon = SystemIcons.Application, Visible = true };

        public PairingForm(WebSocketService service)
        {
            var url = service.GetPairUrl();
            Text = "PairingTrayApp";
            ClientSize = new Size(420, 480);

            // Error-correction level M with 8 pixels per module; Zoom scales the bitmap to the
            // window without stretching it.
            Controls.Add(new PictureBox { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, Image = new QRCode(QRCodeGenerator.GenerateQrCode(url, QRCodeGenerator.ECCLevel.M)).GetGraphic(8) });
            Controls.Add(new TextBox { Dock = DockStyle.Bottom, ReadOnly = true, Text = url });
            // Docking is laid out from the last-added control, so the status label takes the very
            // bottom, the URL box sits just above it, and the QR picture fills what remains.
            Controls.Add(_status);

            var menu = new ContextMenuStrip();
            menu.Items.Add("Show QR", null, (_, _) => ShowWindow());
            menu.Items.Add("Disconnect device", null, (_, _) => service.DisconnectCurrentDevice());
            menu.Items.Add("Exit", null, (_, _) =>
            {
                // The icon is disposed before exiting so it does not linger in the notification
                // area after the process ends.
                _tray.Dispose();
                Application.Exit();
            });
            _tray.ContextMenuStrip = menu;
            _tray.DoubleClick += (_, _) => ShowWindow();

            // The service raises these on socket threads
            service.OnPairedState += () =>
            {
                // The id is read on the socket thread as the event fires, before the label update
                // is queued.
                var id = service.PairedDeviceId;
                BeginInvoke((Action)(() => SetStatus("Paired: " + id)));
            };
            service.OnUnpaired += () => BeginInvoke((Action)(() => SetStatus("Waiting for device")));
            service.OnPairedNotify += () =>
            {
                var id = service.PairedDeviceId;
                BeginInvoke((Action)(() => _tray.ShowBalloonTip(3000, "PairingTrayApp", "Device paired: " + id, ToolTipIcon.Info)));
            };

            SetStatus("Waiting for device");
        }

        private void SetStatus(string status) => _status.Text = _tray.Text = status;

        private void ShowWindow()
        {
            Show();
            WindowState = FormWindowState.Normal;
            Activate();
        }

        // Closing the window hides it; the program goes on in the tray until Exit
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Only a close by the user is cancelled; Application.Exit and Windows shutdown still
            // close the form and end the message loop.
            if (e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                Hide();
            }
            base.OnFormClosing(e);
        }
    }
}
