using System.Collections.Generic;
using System.Diagnostics;

namespace GALLANIX.RALDEZO.Common.Logging
{
	/// <summary>
	/// ILogger implementation that multiplexes several underlying ILoggers
	/// </summary>
	public class MultiLogger : BaseLogger
	{
		/// <summary>
		/// Underlying ILoggers to multiplex log events to
		/// </summary>
		public List<ILogger> Loggers
		{
			// Callers add loggers directly. The list is not synchronized.
			get;
			protected set;
		}

		/// <summary>
		/// Constructor takes as a parameter the name of the executing assembly and class
		/// </summary>
		/// <param name="executingAssembly">Name of the executing assembly</param>
		/// <param name="executingClass">Name of the executing class</param>
		public MultiLogger(string executingAssembly, string executingClass) : base(executingAssembly, executingClass)
		{
			Loggers = new List<ILogger>();
		}

		/// <summary>
		/// Write method.  Accepts a context, a message, and a trace event type (severity) to log to trace
		/// </summary>
		/// <param name="context">A collection of name/value pairs that provide context for the message being written</param>
		/// <param name="message">The formatted message to log</param>
		/// <param name="severity">A severity value as defined by TraceEventType</param>
		public override void Write(System.Collections.Specialized.NameValueCollection context, string message, TraceEventType severity)
		{
			// Delivered in list order. An exception from one logger stops delivery to the rest.
			foreach(ILogger l in Loggers)
			{
				l.Write(context, message, severity);
			}
		}

		/// <summary>
		/// Flush all the underlying loggers
		/// </summary>
		public override void Flush()
		{
			// An exception from one flush stops the remaining flushes.
			foreach(ILogger l in Loggers)
			{
				l.Flush();
			}
		}
	}

}
