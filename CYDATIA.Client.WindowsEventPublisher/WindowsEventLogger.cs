/*
 * Writes each entry straight through the static EventLog.WriteEntry, with no buffering or error
 * handling.
 */
using System.Diagnostics;

namespace CYDATIA.Client.WindowsEventPublisher
{
    internal class WindowsEventLogger : IWindowsEventLogger
    {
        public void WriteEntry(string source, string message, EventLogEntryType type)
        {
            EventLog.WriteEntry(source, message, type);
        }
    }
}
