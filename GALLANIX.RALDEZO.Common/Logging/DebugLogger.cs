using System;
using System.Collections.Specialized;
using System.Diagnostics;

namespace GALLANIX.RALDEZO.Common.Logging
{
    /// <summary>
    /// The logger of debugging mode (LogManager.Debugging): writes the same entries as TraceLogger,
    /// debug and verbose ones too, to the debug output instead of trace.
    /// </summary>
    public class DebugLogger : TraceLogger
    {
        public DebugLogger(string executingAssembly, string executingClass) : base(executingAssembly, executingClass)
        {
        }

        public override void Write(NameValueCollection methodContext, string message, TraceEventType severity)
        {
            Debugger.Log(0, severity.ToString(), CreateLogMessage(methodContext, message, severity) + Environment.NewLine);
        }

        public override void Debug(NameValueCollection methodContext, string format, params object[] args)
        {
            Write(methodContext, args == null || args.Length == 0 ? format : string.Format(format, args), TraceEventType.Verbose);
        }

        public override void Verbose(NameValueCollection methodContext, string format, params object[] args)
        {
            Debug(methodContext, format, args);
        }

        public override void Flush()
        {
        }
    }
}
