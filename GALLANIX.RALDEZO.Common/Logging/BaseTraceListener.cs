using System;
using System.Diagnostics;

namespace GALLANIX.RALDEZO.Common.Logging
{
    /// <summary>
    /// A trace listener that hands every entry to its ITraceWriter as a LogMessage: the
    /// LogMessage a TraceLogger writes as it is, any other text wrapped in one. A listener
    /// without a writer writes to the console.
    /// </summary>
    public abstract class BaseTraceListener : TraceListener
    {
        protected abstract ITraceWriter Writer { get; }

        protected BaseTraceListener()
        {
        }

        protected BaseTraceListener(string name)
            : base(name)
        {
        }

        private ITraceWriter WriterOrConsole => Writer ?? new ConsoleTraceWriter();

        public override void Write(string message)
        {
            WriteLine(message);
        }

        public override void WriteLine(string message)
        {
            WriterOrConsole.WriteLine(new LogMessage
            {
                Message = message,
                Severity = TraceEventType.Information,
                ServerName = Environment.MachineName,
                ThreadId = System.Threading.Thread.CurrentThread.ManagedThreadId
            });
        }

        public override void Write(object o)
        {
            WriteLine(o);
        }

        public override void WriteLine(object o)
        {
            var message = o as LogMessage;
            if (message != null)
            {
                WriterOrConsole.WriteLine(message);
            }
            else
            {
                WriteLine(o?.ToString());
            }
        }
    }
}
