/*
 * Loads AppSettings from settings.json beside the executable; when the file is missing, it writes
 * one with the defaults (port 5150, empty host) and returns those.
 */
using Newtonsoft.Json;
using System;
using System.IO;

namespace PairingTrayApp.Settings
{
    public class AppSettings
    {
        public int WebSocketPort { get; set; } = 5150;

        // Empty: the pair URL uses this PC's IP address
        public string? Host { get; set; } = "";
    }

    public static class SettingsService
    {
        private static readonly string _settingsFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "settings.json");

        public static AppSettings LoadOrCreate()
        {
            if (File.Exists(_settingsFile))
                return JsonConvert.DeserializeObject<AppSettings>(File.ReadAllText(_settingsFile)) ?? new AppSettings();

            var settings = new AppSettings();
            File.WriteAllText(_settingsFile, JsonConvert.SerializeObject(settings, Formatting.Indented));
            return settings;
        }
    }
}
