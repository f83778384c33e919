using System;
using System.Diagnostics;
using System.Linq;
using System.Text;
using BravoTro.MigrationAssistant.Helpers.Logging;

namespace BravoTro.MigrationAssistant.Helpers
{
    /// <summary>
    /// Reads the Windows event logs into the client's own log, to explain why a helper program
    /// stopped or never started.
    /// </summary>
    public static class EventLogHelper
    {
        /// <summary>
        /// Sources whose entries tell of a program crash or of an antivirus acting on a file.
        /// </summary>
        private static readonly string[] CrashAndAntivirusSources =
        {
            "Application Error", "Application Hang", ".NET Runtime", "Windows Error Reporting",
            "Windows Defender", "Microsoft Antimalware", "SecurityCenter"
        };

        /// <summary>
        /// Logs the crash and antivirus entries of the last hours of logName, newest first.
        /// </summary>
        public static void LogRecentAppCrashAndAntivirusEvents(string logName = "Application", int hours = 2)
        {
            try
            {
                var since = DateTime.Now.AddHours(-hours);
                var sb = new StringBuilder();
                using (var log = new EventLog(logName))
                {
                    foreach (var entry in log.Entries.Cast<EventLogEntry>().Reverse()
                        .TakeWhile(e => e.TimeGenerated >= since)
                        .Where(e => CrashAndAntivirusSources.Any(s => e.Source.IndexOf(s, StringComparison.OrdinalIgnoreCase) >= 0)))
                    {
                        AppendEntry(sb, entry);
                    }
                }
                ClientAppLogging.Log(string.Format("Crash and antivirus events in the '{0}' log in the last {1} hours: {2}{3}",
                    logName, hours, sb.Length == 0 ? "none" : Environment.NewLine, sb), TraceEventType.Information);
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log(string.Format("Could not read the '{0}' event log", logName), ex, TraceEventType.Warning);
            }
        }

        /// <summary>
        /// Appends the last count entries of logName to sb, newest first.
        /// </summary>
        public static void GetRecentLogEvents(StringBuilder sb, string logName, int count)
        {
            using (var log = new EventLog(logName))
            {
                foreach (var entry in log.Entries.Cast<EventLogEntry>().Reverse().Take(count))
                {
                    AppendEntry(sb, entry);
                }
            }
        }

        private static void AppendEntry(StringBuilder sb, EventLogEntry entry)
        {
            sb.AppendFormat("{0:u} {1} {2} ({3}): {4}", entry.TimeGenerated, entry.EntryType, entry.Source, entry.InstanceId, entry.Message);
            sb.AppendLine();
        }
    }
}
