using System;

namespace PairingTrayApp.Utility
{
    public static class Helper
    {
        // Bare host for ws://{host}:{port}/...: no scheme, path or port
        public static string NormalizeHost(string host)
        {
            host = host.Trim();
            return Uri.TryCreate(host.Contains("://") ? host : "ws://" + host, UriKind.Absolute, out var uri) ? uri.Host : host;
        }
    }
}
