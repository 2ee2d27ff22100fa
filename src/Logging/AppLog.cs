/*
 * Appends timestamped INFO and ERROR lines to PairingTrayApp.log beside the executable; one lock
 * serialises writes from any thread, and a write that throws is dropped, so logging never throws
 * to its callers.
 */
using System;
using System.IO;

namespace PairingTrayApp.Logging
{
    public static class AppLog
    {
        private static readonly object _logLock = new();
        private static readonly string _logFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PairingTrayApp.log");

        public static void Info(string message, string source) => Write("INFO", source, message, null);

        public static void Error(string message, string source, Exception? ex) => Write("ERROR", source, message, ex);

        private static void Write(string level, string source, string message, Exception? ex)
        {
            // The time is local, with milliseconds. An exception goes after " | " as its ToString
            // text, so its message and stack trace stay with the same entry even when they span
            // several lines.
            var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {source}: {message}{(ex == null ? "" : " | " + ex)}";
            try
            {
                lock (_logLock)
                    File.AppendAllText(_logFile, line + Environment.NewLine);
            }
            catch { }
        }
    }
}
