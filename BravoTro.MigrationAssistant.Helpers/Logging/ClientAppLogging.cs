using System;
using System.Diagnostics;

namespace BravoTro.MigrationAssistant.Helpers.Logging
{
    /// <summary>
    /// Wrappers that swallow every exception from LoggingHelper, so a logging failure never reaches
    /// the caller.
    /// </summary>
    public class ClientAppLogging
    {
        /// <remarks>Logging is secondary, should not throw an exception, breaking the normal application workflow.</remarks>
        public static void Log(string message, TraceEventType eventType = TraceEventType.Verbose, int eventId = 0)
        {
            try
            {
                LoggingHelper.Log(message, eventType, eventId);
            }
            catch (Exception)
            {
                // do nothing, deliberately no operation
            }

        }

        /// <remarks>Logging is secondary, should not throw an exception, breaking the normal application workflow.</remarks>
        public static void Log(string message, Exception ex, TraceEventType eventType = TraceEventType.Error, int eventId = 0)
        {
            try
            {
                // A null ex throws inside the try, so the message is dropped without trace.
                LoggingHelper.Log(message + " " + ex.Message, eventType, eventId);
            }
            catch (Exception)
            {
                // do nothing, deliberately no operation

            }
        }

        /// <summary>
        /// The event id given by name, as the migration engine passes it.
        /// </summary>
        public static void Log(string message, Exception ex, int logEventId)
        {
            Log(message, ex, TraceEventType.Error, logEventId);
        }

        /// <summary>
        /// The event id as a member of an event id enum; its number is logged.
        /// </summary>
        public static void Log(string message, TraceEventType eventType, Enum logEventId)
        {
            Log(message, eventType, Convert.ToInt32(logEventId));
        }

        /// <summary>
        /// The event id as a member of an event id enum; its number is logged.
        /// </summary>
        public static void Log(string message, Exception ex, TraceEventType eventType, Enum logEventId)
        {
            Log(message, ex, eventType, Convert.ToInt32(logEventId));
        }

        /// <remarks>Logging is secondary, should not throw an exception, breaking the normal application workflow.</remarks>
        public static void LogExceptionStack(string message, Exception ex, TraceEventType eventType = TraceEventType.Error, int eventId = 0)
        {
            try
            {
                LoggingHelper.LogExceptionStack(message, ex, eventType, eventId);
            }
            catch (Exception)
            {
                // do nothing, deliberately no operation

            }
        }

        /// <summary>
        /// Reads only one level of inner exception. ex must not be null, because this method has no
        /// try.
        /// </summary>
        public static string InnerExceptionString(Exception ex)
        {
            string msg;

            if (ex.InnerException == null)
                msg = "No Inner Exception";
            else
                msg = "Inner Exception: " + ex.InnerException.Message;

            return msg;
        }


    }
}
