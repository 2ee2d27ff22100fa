using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace PairingTrayApp.Network
{
    public static class LocalIpAddress
    {
        // This PC's IPv4 address on its network, read from the interfaces (nothing is sent)
        public static string GetLocalIPAddress()
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                .Select(a => a.Address)
                .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork)?.ToString() ?? "127.0.0.1";
        }
    }
}
