/*
 * Provides process-wide static logging. SetupLogging creates the shared TraceSource, attaches the
 * file listener chosen for the running component, adds a JSON listener to the global Trace
 * listeners and records user and machine context on LogManager. Log then writes formatted lines to
 * that TraceSource and forwards every non-Verbose message to a separate logger. Each of the six
 * listener properties builds its CircularTraceListener on first read and reuses it afterwards, and
 * until SetupLogging has run, Log writes nothing to the file listeners.
 */
#region Using Directives

using GALLANIX.RALDEZO.Common.Logging;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using GALLANIX.RALDEZO.EventManagement;

using BravoTro.MigrationAssistant.Common.Constants;

using CYDATIA.Client.Events.Model;

#endregion //Using Directives

namespace BravoTro.MigrationAssistant.Helpers.Logging
{
    public class LoggingHelper
    {
        /// <summary>
        /// Stays null until SetupLogging runs; Log checks it before writing.
        /// </summary>
        public static TraceSource LoggingTS;
        /// <summary>
        /// Named after this assembly and class; receives only non-Verbose messages from Log and
        /// LogOnlyLoggly.
        /// </summary>
        private static readonly ILogger _skLogger = LogManager.GetInstance(typeof(LoggingHelper).Assembly.GetName().Name, typeof(LoggingHelper).Name);
        private static IEventDispatcher _eventDispatcher;

        private static CircularTraceListener _serviceTraceListener;
        private static CircularTraceListener _appTraceListener;
        private static CircularTraceListener _iotTraceListener;
        private static CircularTraceListener _creatorTraceListener;
        private static CircularTraceListener _migratorTraceListener;
        private static CircularTraceListener _helperTraceListener;

        /// <summary>
        /// If the directory can't be created, the file goes to the temp folder instead, so building
        /// a listener does not fail on a bad log path. The path is joined with a backslash, e.g.
        /// "Logs" and "app.log" give "Logs\app.log".
        /// </summary>
        private static CircularTraceListener GetNewCircularTraceListener(string directoryPath, string fileName, string title, int iMaxLogFileSizeKB)
        {
            try
            {
                if (!Directory.Exists(directoryPath)) { Directory.CreateDirectory(directoryPath); }
            }
            catch { directoryPath = ApplicationConstants.SystemFolders.TempFolderPath; }

            return new CircularTraceListener(string.Format("{0}\\{1}", directoryPath, fileName), title, iMaxLogFileSizeKB);
        }

        #region TraceListeners

        public static CircularTraceListener ServiceTraceListener
        {
            get
            {
                // Built on first read and cached in the static field; later reads return the same
                // listener, and the other listener properties follow the same pattern.
                if (_serviceTraceListener == null)
                {
                    string directoryPath = ApplicationConstants.LocalFiles.LogFileService.FilePath;
                    string fileName = ApplicationConstants.LocalFiles.LogFileService.FileName;
                    _serviceTraceListener = GetNewCircularTraceListener(directoryPath, fileName, "BravoTroTrace", GetMaxLogFileSizeKB());
                }

                return _serviceTraceListener;
            }
        }

        public static CircularTraceListener AppTraceListener
        {
            get
            {
                if (_appTraceListener == null)
                {
                    string directoryPath = ApplicationConstants.LocalFiles.LogFileApp.FilePath;
                    string fileName = ApplicationConstants.LocalFiles.LogFileApp.FileName;
                    _appTraceListener = GetNewCircularTraceListener(directoryPath, fileName, "BravoTroTrace", GetMaxLogFileSizeKB());
                }

                return _appTraceListener;
            }
        }

        public static CircularTraceListener IoTTraceListener
        {
            get
            {
                if (_iotTraceListener == null)
                {
                    string directoryPath = ApplicationConstants.LocalFiles.LogFileIoTClient.FilePath;
                    string fileName = ApplicationConstants.LocalFiles.LogFileIoTClient.FileName;
                    _iotTraceListener = GetNewCircularTraceListener(directoryPath, fileName, "BravoTroTrace", GetMaxLogFileSizeKB());
                }

                return _iotTraceListener;
            }
        }

        public static CircularTraceListener CreatorTraceListener
        {
            get
            {
                if (_creatorTraceListener == null)
                {
                    string directoryPath = ApplicationConstants.LocalFiles.LogFileCreator.FilePath;
                    string fileName = ApplicationConstants.LocalFiles.LogFileCreator.FileName;
                    _creatorTraceListener = GetNewCircularTraceListener(directoryPath, fileName, "BravoTroTrace", GetMaxLogFileSizeKB());
                }

                return _creatorTraceListener;
            }
        }

        public static CircularTraceListener MigratorTraceListener
        {
            get
            {
                if (_migratorTraceListener == null)
                {
                    string directoryPath = ApplicationConstants.LocalFiles.LogFileMigrator.FilePath;
                    string fileName = ApplicationConstants.LocalFiles.LogFileMigrator.FileName;
                    _migratorTraceListener = GetNewCircularTraceListener(directoryPath, fileName, "BravoTroTrace", GetMaxLogFileSizeKB());
                }

                return _migratorTraceListener;
            }
        }

        public static CircularTraceListener HelperTraceListener
        {
            get
            {
                if (_helperTraceListener == null)
                {
                    string directoryPath = ApplicationConstants.LocalFiles.LogFileHelper.FilePath;
                    string fileName = ApplicationConstants.LocalFiles.LogFileHelper.FileName;
                    _helperTraceListener = GetNewCircularTraceListener(directoryPath, fileName, "BravoTroTrace", GetMaxLogFileSizeKB());
                }

                return _helperTraceListener;
            }
        }

        /// <summary>
        /// Falls back to 1024 when the MaxLogFileSizeKB setting is absent or can't be parsed:
        /// "2048" gives 2048, "abc" gives 1024. Parsing uses the invariant culture.
        /// </summary>
        private static int GetMaxLogFileSizeKB()
        {
            try
            {
                string maxLogFileSizeKB = System.Configuration.ConfigurationManager.AppSettings["MaxLogFileSizeKB"];
                return (maxLogFileSizeKB == null ? 1024 : Int32.Parse(maxLogFileSizeKB, System.Globalization.CultureInfo.InvariantCulture));
            }
            catch { return 1024; }
        }
        #endregion //TraceListeners

        public static void Log(string message, TraceEventType eventType = TraceEventType.Verbose, int eventId = 0)
        {
            if (LoggingTS != null)
            {
                // Each line carries the managed thread id padded to five digits (thread 42 becomes
                // "00042") and a UTC timestamp, ahead of the message.
                var logmsg = String.Format(" | TH {0:D5} | TS {1} | {2}", Thread.CurrentThread.ManagedThreadId, DateTime.UtcNow.ToString("yy-MM-dd HH:mm:ss"), message);
                LoggingTS.TraceEvent(eventType, eventId, logmsg);
                // Flushing after every event pushes each line out to the listeners immediately.
                LoggingTS.Flush();
            }

            // Verbose messages stay in the trace files; every other level is also sent to the
            // shared logger, even while LoggingTS is still null.
            if (eventType != TraceEventType.Verbose)
            {
                _skLogger.Write(message, eventType);
            }
        }

        private static EventSeverity ConvertToEventSeverity(TraceEventType traceEventType)
        {
            // Critical and Error both become Error; Verbose and every other level become
            // NotSpecified.
            switch (traceEventType)
            {
                case TraceEventType.Information:
                    return EventSeverity.Information;

                case TraceEventType.Warning:
                    return EventSeverity.Warning;

                case TraceEventType.Critical:
                case TraceEventType.Error:
                    return EventSeverity.Error;

                default:
                    return EventSeverity.NotSpecified;
            }
        }

        /// <summary>
        /// Only ex.Message is appended, so the stack trace is not logged; LogExceptionStack covers
        /// that.
        /// </summary>
        public static void Log(string message, Exception ex, TraceEventType traceEventType, int eventId = 0)
        {
            Log(message + " " + ex.Message, traceEventType, eventId);
        }

        /// <summary>
        /// Skips the trace files altogether and sends non-Verbose messages only to the shared
        /// logger; Verbose messages are dropped.
        /// </summary>
        public static void LogOnlyLoggly(string message, TraceEventType traceEventType = TraceEventType.Verbose)
        {
            if (traceEventType != TraceEventType.Verbose)
            {
                _skLogger.Write(message, traceEventType);
            }
        }

        public static void LogExceptionStack(string message, Exception ex, TraceEventType eventType = TraceEventType.Error, int eventId = 0)
        {
            // Formatting the exception itself uses its ToString, which includes the type, message,
            // inner exceptions and stack trace.
            LoggingHelper.Log(String.Format("{0} {1}", message, ex), eventType, eventId);
        }

        private static CircularTraceListener GetAppropriateTraceListener(ApplicationConstants.LocalFiles.LogFiles LogFileType)
        {
            // OutlookAssistantSCM maps to the IoT listener, and any value not listed here falls
            // back to the helper listener.
            switch (LogFileType)
            {
                case ApplicationConstants.LocalFiles.LogFiles.App:
                    return LoggingHelper.AppTraceListener;
                case ApplicationConstants.LocalFiles.LogFiles.Service:
                    return LoggingHelper.ServiceTraceListener;
                case ApplicationConstants.LocalFiles.LogFiles.Creator:
                    return LoggingHelper.CreatorTraceListener;
                case ApplicationConstants.LocalFiles.LogFiles.Migrator:
                    return LoggingHelper.MigratorTraceListener;
                case ApplicationConstants.LocalFiles.LogFiles.OutlookAssistantSCM:
                    return LoggingHelper.IoTTraceListener;
                default:
                    return LoggingHelper.HelperTraceListener;
            }
        }

        /// <summary>
        /// Must run before Log can write to a file. It creates LoggingTS once with
        /// SourceLevels.All, so no level is filtered at the source, then attaches the chosen file
        /// listener.
        /// </summary>
        public static void SetupLogging(ApplicationConstants.LocalFiles.LogFiles LogFileType, IEventDispatcher eventDispatcher)
        {
            _eventDispatcher = eventDispatcher;

            if (LoggingHelper.LoggingTS == null)
            {
                LoggingHelper.LoggingTS = new TraceSource("BravoTro", SourceLevels.All);
            }

            var traceListener = GetAppropriateTraceListener(LogFileType);
            if (!Trace.Listeners.Contains(traceListener))
            {
                LoggingHelper.LoggingTS.Listeners.Add(traceListener);
            }

            //add Loggly to Trace and to the Log Manager
            var tracer = new JsonTraceListener(AppSettings.LogglyInputUrl);
            // Added on every call with no duplicate check, so each call adds one more JSON
            // listener to the global Trace listeners.
            Trace.Listeners.Add(tracer);

            LogManager.ContextVariables.Add("UserName", Environment.UserName);
            LogManager.ContextVariables.Add("MACAddresses", MachineHelper.ConcatenatedMACAddressList);
            LogManager.ContextVariables.Add("OSVersion", MachineHelper.CurrentOSString);
            LogManager.ContextVariables.Add("AppVersion", String.Format("OutlookAssistant Version: {0} [{1:yyyy.MM.dd}]", AppSettings.AppVersion, AppSettings.AppVersionDate));
        }

        /// <summary>
        /// Returns "null" for a null value, "Yes" for true and "No" for false.
        /// </summary>
        public static string NullableValueString(bool? variable)
        {
            if (variable == null)
                return "null";
            else if (variable.HasValue)
                return (variable.Value ? "Yes" : "No");
            return "undefined";
        }
    }
}
