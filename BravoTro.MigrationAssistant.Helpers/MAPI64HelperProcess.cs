using System.Diagnostics;
using System.IO;
using System.Text;
using BravoTro.MigrationAssistant.Common.Constants;
using BravoTro.MigrationAssistant.Helpers.Logging;

namespace BravoTro.MigrationAssistant.Helpers
{
    /// <summary>
    /// Checks, starts and stops the MAPI64 helper, the MAPI worker for a 64-bit Outlook, installed
    /// with the suite's 64-bit programs.
    /// </summary>
    public static class MAPI64HelperProcess
    {
        public static string MAPI64HelperPath
        {
            get { return Path.Combine(ProcessHelper.CYDATIAFolder64, ApplicationConstants.ProcessExeMAPI64Helper); }
        }

        private static ProcessHelper Helper
        {
            get { return new ProcessHelper(ApplicationConstants.ProcessNameMAPI64Helper, MAPI64HelperPath); }
        }

        public static bool isMAPI64HelperRunning()
        {
            return Helper.IsRunning;
        }

        /// <summary>
        /// A helper that is not running may have been killed, so recent crash and antivirus events
        /// are logged then.
        /// </summary>
        public static void stopMAPI64Helper()
        {
            var helper = Helper;
            if (helper.IsRunning)
            {
                ClientAppLogging.Log("Close MAPI64Helper Process.", TraceEventType.Verbose);
                helper.StopWithClose();
            }
            else
            {
                ClientAppLogging.Log("MAPI64Helper Process is not running.", TraceEventType.Verbose);
                EventLogHelper.LogRecentAppCrashAndAntivirusEvents("Application", 2);
            }
        }

        /// <summary>
        /// True when the helper runs already or was started; what happened is added to sb. The
        /// helper always starts without a window.
        /// </summary>
        public static bool startMAPI64Helper(ref StringBuilder sb, bool hidden = true)
        {
            var helper = Helper;
            if (helper.IsRunning)
            {
                sb.AppendLine("MAPI64Helper Process is already running");
                return true;
            }

            if (!File.Exists(helper.ProcessPath))
            {
                sb.AppendLine("MAPI64Helper Process cannot be started. It is not installed at " + helper.ProcessPath);
                ClientAppLogging.Log("MAPI64Helper Process cannot be started. It is not installed at " + helper.ProcessPath, TraceEventType.Error, 757457);
                EventLogHelper.LogRecentAppCrashAndAntivirusEvents("Application", 2);
                return false;
            }

            string error;
            var started = helper.TryStartManaged(out error);
            var statusMessage = started ? "MAPI64Helper started" : "MAPI64Helper did not start: " + error;
            sb.AppendLine(statusMessage);
            ClientAppLogging.Log(statusMessage, started ? TraceEventType.Verbose : TraceEventType.Error);
            if (!started)
            {
                EventLogHelper.LogRecentAppCrashAndAntivirusEvents("Application", 2);
            }
            return started;
        }
    }
}
