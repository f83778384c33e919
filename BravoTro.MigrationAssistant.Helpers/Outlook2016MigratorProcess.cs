/*
 * Resolves the migrator executable under either the 32-bit or the 64-bit folder given by
 * ProcessHelper, and checks for the chosen bitness whether it is installed, whether it is running,
 * and stops it. The running and stop checks build a fresh ProcessHelper from the process name and
 * the bitness-specific path. Stop closes the process only if it is running. When nothing is
 * running and silent is false, stop logs that and records recent event-log entries.
 */
using System;
using System.Diagnostics;
using System.IO;
using BravoTro.MigrationAssistant.Common.Constants;
using BravoTro.MigrationAssistant.Helpers.Logging;
using System.Windows.Forms;

namespace BravoTro.MigrationAssistant.Helpers
{
    public class Outlook2016MigratorProcess
    {
        public static string Outlook2016MigratorPath64
        {
            get 
            {
                string path = Path.Combine(ProcessHelper.CYDATIAFolder64,  ApplicationConstants.ProcessExeOutlook2016Migrator);
                return path;
            }
        }

        public static string Outlook2016MigratorPath32
        {
            get
            {
                string path = Path.Combine(ProcessHelper.CYDATIAFolder32, ApplicationConstants.ProcessExeOutlook2016Migrator);
                return path;
            }
        }

        /// <summary>
        /// false selects the 32-bit path and true the 64-bit path, the same mapping as the is64bit
        /// ternaries below.
        /// </summary>
        public static string Outlook2016MigratorPath(bool is64BitOutlook)
        {
            if(!is64BitOutlook)
            {
                return Outlook2016MigratorPath32;
            }
            else
            {
                return Outlook2016MigratorPath64;
            }
        }

        /// <summary>
        /// A missing file simply gives false. The catch logs only exceptions raised while building
        /// the path, tagged with the bitness.
        /// </summary>
        public static bool isOutlook2016MigratorInstalled(bool is64bit)
        {
            try
            {
                string path = is64bit ? Outlook2016MigratorPath64 : Outlook2016MigratorPath32;
                return File.Exists(path);
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log("Exception in isOutlook2016MigratorInstalled (" + (is64bit ? "64" : "32") + " bit)", ex);
            }
            return false;
        }

        public static bool isOutlook2016MigratorRunning(bool is64bit)
        {
            String processPath = is64bit ? Outlook2016MigratorPath64 : Outlook2016MigratorPath32;
            ProcessHelper processHelperOutlook2016Migrator = new ProcessHelper(ApplicationConstants.ProcessNameOutlook2016Migrator, processPath);

            return processHelperOutlook2016Migrator.IsRunning;
        }

        /// <summary>
        /// silent suppresses only the not-running log and the event-log capture; closing a running
        /// process happens either way.
        /// </summary>
        public static void stopOutlook2016Migrator(bool is64bit, bool silent = false)
        {
            String processPath = is64bit ? Outlook2016MigratorPath64 : Outlook2016MigratorPath32;
            ProcessHelper processHelperOutlook2016Migrator = new ProcessHelper(ApplicationConstants.ProcessNameOutlook2016Migrator, processPath);
            if (processHelperOutlook2016Migrator.IsRunning)
            {
                ClientAppLogging.Log("Close (" + (is64bit ? "64" : "32") + " Outlook2016Migrator Process(es).", TraceEventType.Verbose);
                processHelperOutlook2016Migrator.StopWithClose();
            }
            else
            {
                if (!silent)
                {
                    ClientAppLogging.Log("(" + (is64bit ? "64" : "32") + " bit Outlook2016Migrator Process is not running.", TraceEventType.Verbose);
                    EventLogHelper.LogRecentAppCrashAndAntivirusEvents("Application", 2);
                }
            }

        }
    }
}
