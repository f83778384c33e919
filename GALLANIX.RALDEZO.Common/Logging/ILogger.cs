/*
 * Declares the logging contract: each level, from Debug through Critical plus Start and Stop, has
 * a form that takes a format string with params arguments and a form that also takes a
 * NameValueCollection of context pairs. Write takes a finished message with a TraceEventType
 * severity instead. Error and Critical add overloads that carry an exception.
 */
using System.Collections.Specialized;
using System.Diagnostics;

namespace GALLANIX.RALDEZO.Common.Logging
{
    public interface ILogger
    {
        NameValueCollection ClassContext { get; }

        void Write(string message, TraceEventType severity);

        void Write(NameValueCollection context, string message, TraceEventType severity);

        void Debug(string format, params object[] args);

        void Debug(NameValueCollection context, string format, params object[] args);

        void Verbose(string format, params object[] args);

        void Verbose(NameValueCollection context, string format, params object[] args);

        void Info(string format, params object[] args);

        void Info(NameValueCollection context, string format, params object[] args);

        void Warning(string format, params object[] args);

        void Warning(NameValueCollection context, string format, params object[] args);

        void Error(string format, params object[] args);

        void Error(NameValueCollection context, string format, params object[] args);
        /// <summary>
        /// Takes a finished message rather than a format string, together with the exception to
        /// log.
        /// </summary>
        void Error(string message, System.Exception exWalkWithType);
        void Critical(string format, params object[] args);

        void Critical(NameValueCollection context, string format, params object[] args);
        void Critical(string message, System.Exception exWalkWithType);
        void Start(string format, params object[] args);

        void Start(NameValueCollection context, string format, params object[] args);

        void Stop(string format, params object[] args);

        void Stop(NameValueCollection context, string format, params object[] args);

        /// <summary>
        /// Flush is the only member that takes no message.
        /// </summary>
        void Flush();
    }
}
