using System;

#if !NETSTANDARD1_6
using System.Diagnostics;

namespace GALLANIX.RALDEZO.Common.Logging
{
    /// <summary>
    /// TraceLogger provides the implementation of the Write method to log messages to trace.
    /// Note: To write to Trace, the build should be flagged with TRACE.
    /// Note: To write to textFile, the app.config should have a textWriterTraceListener defined and its trace switch should be configured.
    /// </summary>
    public class TraceLogger : BaseLogger
    {
        public TraceLogger(string executingAssembly, string executingClass) : base(executingAssembly, executingClass)
        {
        }

        /// <summary> Writes messages to trace. </summary>
        public override void Write(System.Collections.Specialized.NameValueCollection methodContext, string message, TraceEventType severity)
        {
            try 
            {
                Trace.WriteLine(CreateLogMessage(methodContext, message, severity));
            }
            catch (Exception) 
            {
            }
        }

        /// <summary> The entry written for a message: the message with every context of the logger, the thread and the call. </summary>
        protected LogMessage CreateLogMessage(System.Collections.Specialized.NameValueCollection methodContext, string message, TraceEventType severity)
        {
            return new LogMessage
            {
                Assembly = Assembly, 
                Class = Class, 
                Message = message, 
                Severity = severity, 
                Prefix = LogManager.LogPrefix, 
                Context = LogManager.LogContext, 
                ServerName = Environment.MachineName, 
                ThreadId = System.Threading.Thread.CurrentThread.ManagedThreadId, 
                FlowContext = Log.Context(), 
                ApplicationContext = LogManager.ContextVariables, 
                ThreadContext = LogManager.ThreadLocalContext.IsValueCreated ? LogManager.ThreadLocalContext.Value : null, 
                CallContext = LogManager.CallContextVariables, 
                ClassContext = ClassContext,
                MethodContext = methodContext
            };
        }

        /// <summary> Flushes the trace log. </summary>
        public override void Flush()
        {
            try
            {
                Trace.Flush(); //Flush the trace log.
            }
            catch
            {
            }
        }
    }    
}
#endif
