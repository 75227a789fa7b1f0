using System;
using System.Globalization;
using System.IO;
using System.Linq;

namespace WindowsFirewallControl.Logger
{
    /// <summary>
    /// Appends errors and warnings to a log file in the user's local application data folder. A
    /// failure to write is swallowed, so logging never breaks the caller.
    /// </summary>
    internal static class Log
    {
        private static readonly object m_Lock = new object();

        private static readonly string m_LogFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Windows Firewall Control",
            "wfc.log");

        internal static void Error(int eventId, string message, params object[] details)
        {
            Write("Error", eventId, message, details);
        }

        internal static void Warning(int eventId, string message, params object[] details)
        {
            Write("Warning", eventId, message, details);
        }

        private static void Write(string level, int eventId, string message, object[] details)
        {
            try
            {
                var lines = new[] { $"{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)} {level} {eventId}: {message}" }
                    .Concat((details ?? new object[0]).Select(x => $"    {x}"));

                lock (m_Lock)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(m_LogFile));
                    File.AppendAllLines(m_LogFile, lines);
                }
            }
            catch (Exception)
            {
                // Nothing is left to report a failure of the log itself to.
            }
        }
    }
}
