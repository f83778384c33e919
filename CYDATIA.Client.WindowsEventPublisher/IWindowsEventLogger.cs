/*
 * Declares how one entry is written to the Windows event log, by source, message and entry type.
 */
using System.Diagnostics;

namespace CYDATIA.Client.WindowsEventPublisher
{
    public interface IWindowsEventLogger
    {
        void WriteEntry(string source, string message, EventLogEntryType type);
    }
}
