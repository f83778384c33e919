using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using AsyncPipes;
using BravoTro.MigrationAssistant.Common.Constants;
using BravoTro.MigrationAssistant.Helpers.Logging;

namespace BravoTro.MigrationAssistant.Helpers
{
    /// <summary>
    /// One of the suite's programs, known by its process name and the path it is installed at,
    /// together with where the programs are installed and the events and pipe the client and its
    /// helpers signal each other with.
    /// </summary>
    public class ProcessHelper
    {
        public string ProcessName { get; private set; }
        public string ProcessPath { get; private set; }
        public string Arguments { get; private set; }

        public ProcessHelper(string processName, string processPath, string arguments = "")
        {
            ProcessName = processName;
            ProcessPath = processPath;
            Arguments = arguments;
        }

        #region Where the programs are

        /// <summary>
        /// The running program's file.
        /// </summary>
        public static string ApplicationLocation
        {
            get { return (Assembly.GetEntryAssembly() ?? typeof(ProcessHelper).Assembly).Location; }
        }

        public static string ApplicationDirectory
        {
            get { return Path.GetDirectoryName(ApplicationLocation); }
        }

        /// <summary>
        /// The folder of 32-bit programs: Program Files (x86), or Program Files on a 32-bit
        /// Windows. Where the system has neither (not Windows), the running program's folder.
        /// </summary>
        public static string ProgramFolder
        {
            get
            {
                var folder = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
                if (string.IsNullOrEmpty(folder))
                {
                    folder = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
                }
                return string.IsNullOrEmpty(folder) ? ApplicationDirectory : folder;
            }
        }

        /// <summary>
        /// Where the 32-bit programs of the suite are installed.
        /// </summary>
        public static string CYDATIAFolder32
        {
            get { return Path.Combine(ProgramFolder, ApplicationConstants.CYDATIAFolderPath); }
        }

        /// <summary>
        /// Where the 64-bit programs of the suite are installed: under Program Files, or where the
        /// 32-bit ones are when there is no separate folder for 64-bit programs.
        /// </summary>
        public static string CYDATIAFolder64
        {
            get
            {
                var folder = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
                return string.IsNullOrEmpty(folder) ? CYDATIAFolder32 : Path.Combine(folder, ApplicationConstants.CYDATIAFolderPath);
            }
        }

        public static string MAPI32HelperPath
        {
            get { return Path.Combine(CYDATIAFolder32, ApplicationConstants.ProcessExeMAPI32Helper); }
        }

        public static string OutlookAssistantSCMPath
        {
            get { return Path.Combine(CYDATIAFolder32, ApplicationConstants.ProcessExeOutlookAssistantSCM); }
        }

        #endregion

        #region Signals between the client and its helpers

        /// <summary>
        /// Set when a client operation (migration, profile work) the client waits on has ended.
        /// </summary>
        public static ManualResetEvent coWaitHandle = new ManualResetEvent(false);

        /// <summary>
        /// Set to wake the action loop before its polling interval is up.
        /// </summary>
        public static ManualResetEvent actionWaitHandle = new ManualResetEvent(false);

        /// <summary>
        /// Set when the MAPI helper has answered.
        /// </summary>
        public static ManualResetEvent HelperWaitHandle = new ManualResetEvent(false);

        /// <summary>
        /// Set when a helper process (migrator, profile creator) has reported its result.
        /// </summary>
        public static ManualResetEvent ProcessWaitHandle = new ManualResetEvent(false);

        /// <summary>
        /// The pipe a helper program answers the client on, as given on its command line.
        /// </summary>
        public static string responsePipeName;

        private static NamedPipeStreamClient _responsePipe;

        /// <summary>
        /// Opened on responsePipeName when first used.
        /// </summary>
        public static NamedPipeStreamClient ResponsePipe
        {
            get
            {
                if (_responsePipe == null || _responsePipe.PipeName != responsePipeName)
                {
                    _responsePipe = new NamedPipeStreamClient(responsePipeName);
                }
                return _responsePipe;
            }
        }

        public static Guid SendPipeMessage(NamedPipeStreamClient pipe, string from, string to, string action, string data)
        {
            return pipe.SendMessage(from, to, action, data);
        }

        #endregion

        public static Process FindProcessById(int processId)
        {
            try
            {
                return Process.GetProcessById(processId);
            }
            catch (ArgumentException)
            {
                // no process with this id is running
                return null;
            }
        }

        public bool IsRunning
        {
            get { return Process.GetProcessesByName(ProcessName).Any(); }
        }

        /// <summary>
        /// Starts the program at ProcessPath with Arguments, without a shell or window; false
        /// with the reason when it could not be started.
        /// </summary>
        public bool TryStartManaged(out string error)
        {
            error = null;
            try
            {
                var startInfo = new ProcessStartInfo(ProcessPath, Arguments ?? string.Empty)
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WorkingDirectory = Path.GetDirectoryName(ProcessPath)
                };
                if (Process.Start(startInfo) != null)
                {
                    return true;
                }
                error = "no process was started";
            }
            catch (Exception ex)
            {
                error = ex.Message;
            }
            return false;
        }

        /// <summary>
        /// Asks each running instance to close and kills those still running after five seconds.
        /// </summary>
        public void StopWithClose()
        {
            foreach (var process in Process.GetProcessesByName(ProcessName))
            {
                try
                {
                    process.CloseMainWindow();
                    if (!process.WaitForExit(5000))
                    {
                        ClientAppLogging.Log(string.Format("{0} ({1}) did not close; killing it", ProcessName, process.Id), TraceEventType.Warning);
                        process.Kill();
                    }
                }
                catch (Exception ex)
                {
                    ClientAppLogging.Log(string.Format("Could not stop {0} ({1})", ProcessName, process.Id), ex, TraceEventType.Warning);
                }
            }
        }
    }
}
