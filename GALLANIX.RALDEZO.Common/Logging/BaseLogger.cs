using System;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Linq;

namespace GALLANIX.RALDEZO.Common.Logging
{
    /// <summary>
    /// Sets up the logging base used in all loggers
    /// </summary>
    public abstract class BaseLogger : ILogger
    {
        /// <summary>
        /// The assembly name
        /// </summary>
        /// <value>The assemblyname</value>
        public string Assembly { get; set; }
        /// <summary>
        /// The class name
        /// </summary>
        /// <value>The classname</value>
        public string Class { get; set; }
        /// <summary>
        /// The class context for this class
        /// </summary>
        /// <value>The class context.</value>
        public NameValueCollection ClassContext { get; private set; }
        /// <summary>
        /// Initializes a new instance of the <see cref="BaseLogger"/> class using the executing assembly and class as the value of Assembly and Class.
        /// </summary>
        protected BaseLogger(string executingAssembly, string executingClass)
        {
            Assembly = executingAssembly;
            Class = executingClass;
            // Each logger starts with its own empty class context. The setter is private and the
            // shown code never replaces the collection.
            ClassContext = new NameValueCollection();
        }

        /// <summary>
        /// Writes to the log using the target source in the class.
        /// </summary> 
        /// <param name="message">The message to write</param> 
        /// <param name="severity">The severity of the message</param> 
        public void Write(string message, TraceEventType severity)
        {
            // A null method context means the concrete Write receives only the message and
            // severity.
            Write(null, message, severity);
        }

        /// <summary>
        /// Writes to the log using the target source in the class.
        /// </summary>
        /// <param name="methodContext">Additional information about the executing environment at the point the log entry was written. This does NOT reset the context. For that use methodContext.Reset()</param>
        /// <param name="message">The message to write</param>
        /// <param name="severity">The severity of the message</param>
        public abstract void Write(NameValueCollection methodContext, string message, TraceEventType severity);

        /// <summary>
        /// Writes a debug message
        /// </summary>
        /// <param name="format">The format of the string</param>
        /// <param name="args">The objects to write to the log</param>
        public virtual void Debug(NameValueCollection methodContext, string format, params object[] args)
        {
        }

        /// <summary>
        /// Writes a debug message.
        /// </summary>
        /// <param name="format">The format.</param>
        /// <param name="args">The arguments.</param>
        public void Debug(string format, params object[] args)
        {
            // Debug output is dropped unless a derived logger overrides the context overload,
            // because its base body is empty.
            Debug(null, format, args);
        }

        /// <summary>
        /// Writes a verbose message
        /// </summary>
        /// <param name="format">The format of the string</param>
        /// <param name="args">The objects to write to the log</param>
        public virtual void Verbose(NameValueCollection methodContext, string format, params object[] args)
        {
        }

        /// <summary>
        /// Writes a verbose message.
        /// </summary>
        /// <param name="format">The format.</param>
        /// <param name="args">The arguments.</param>
        public void Verbose(string format, params object[] args)
        {
            // Like Debug, nothing is written unless the context overload is overridden.
            Verbose(null, format, args);
        }

        /// <summary>
        /// Writes a info message
        /// </summary>
        /// <param name="format">The format of the string</param>
        /// <param name="args">The objects to write to the log</param>
        public virtual void Info(NameValueCollection methodContext, string format, params object[] args)
        {
            // With no args the format is written verbatim, so a message containing braces such as
            // "{id}" never goes through string.Format and cannot throw FormatException. args is
            // null only when a caller passes null explicitly.
            if (args == null || args.Count() == 0)
            {
                Write(methodContext, format, TraceEventType.Information);
                return;
            }
            // With args, a placeholder index past the end of args throws FormatException to the
            // caller. For example, "{1}" with one argument throws.
            Write(methodContext, string.Format(format, args), TraceEventType.Information);
        }

        /// <summary>
        /// Writes the info.
        /// </summary>
        /// <param name="format">The format.</param>
        /// <param name="args">The arguments.</param>
        public void Info(string format, params object[] args)
        {
            Info(null, format, args);
        }

        /// <summary>
        /// Writes a warning message
        /// </summary>
        /// <param name="format">The format of the string</param>
        /// <param name="args">The objects to write to the log</param>
        public virtual void Warning(NameValueCollection methodContext, string format, params object[] args)
        {
            // Same rule as Info. Without args the text is written verbatim, and with args
            // string.Format may throw.
            if (args == null || args.Count() == 0)
            {
                Write(methodContext, format, TraceEventType.Warning);
                return;
            }
            Write(methodContext, string.Format(format, args), TraceEventType.Warning);
        }

        /// <summary>
        /// Writes a warning message.
        /// </summary>
        /// <param name="format">The format.</param>
        /// <param name="args">The arguments.</param>
        public void Warning(string format, params object[] args)
        {
            Warning(null, format, args);
        }

        /// <summary>
        /// Writes a error message
        /// </summary>
        /// <param name="format">The format of the string</param>
        /// <param name="args">The objects to write to the log</param>
        public virtual void Error(NameValueCollection methodContext, string format, params object[] args)
        {
            // Same rule as Info. Without args the text is written verbatim, and with args
            // string.Format may throw.
            if (args == null || args.Count() == 0)
            {
                Write(methodContext, format, TraceEventType.Error);
                return;
            }
            Write(methodContext, string.Format(format, args), TraceEventType.Error);
        }

        /// <summary>
        /// Writes an error message.
        /// </summary>
        /// <param name="format">The format.</param>
        /// <param name="args">The arguments.</param>
        public void Error(string format, params object[] args)
        {
            Error(null, format, args);
        }
        /// <summary>
        /// Error the specified message and exception.
        /// </summary>
        /// <param name="message">Message.</param>
        /// <param name="ex">Ex.</param>
        public void Error(string message, Exception ex)
        {
            // The joined text goes through the params overload with no args, so braces in the
            // message or exception text are never parsed as placeholders. The current context is
            // passed as data to exclude, so exception Data entries that repeat it are not printed
            // twice. ex must not be null.
            Error(string.Join(Environment.NewLine, message, ex.ToStringWithAllInfo(Log.Context())));
        }

        /// <summary>
        /// Writes a critical message
        /// </summary>
        /// <param name="format">The format of the string</param>
        /// <param name="args">The objects to write to the log</param>
        public virtual void Critical(NameValueCollection methodContext, string format, params object[] args)
        {
            // Same rule as Info. Without args the text is written verbatim, and with args
            // string.Format may throw.
            if (args == null || args.Count() == 0)
            {
                Write(methodContext, format, TraceEventType.Critical);
                return;
            }
            Write(methodContext, string.Format(format, args), TraceEventType.Critical);
        }

        /// <summary>
        /// Writes a critical message.
        /// </summary>
        /// <param name="format">The format.</param>
        /// <param name="args">The arguments.</param>
        public void Critical(string format, params object[] args)
        {
            Critical(null, format, args);
        }

        /// <summary>
        /// Critical the specified message and exception.
        /// </summary>
        /// <param name="message">Message.</param>
        /// <param name="ex">Ex.</param>
        public void Critical(string message, Exception ex)
        {
            // Same as the Error overload. Braces are never parsed, and Data entries matching the
            // current context are left out.
            Critical(string.Join(Environment.NewLine, message, ex.ToStringWithAllInfo(Log.Context())));
        }

        /// <summary>
        /// Records the start of the method passed in
        /// </summary>
        /// <param name="format">The format of the string</param>
        /// <param name="args">The objects to write to the log</param>
        public virtual void Start(NameValueCollection methodContext, string format, params object[] args)
        {
            // Same rule as Info, logged with the Start event type.
            if (args == null || args.Count() == 0)
            {
                Write(methodContext, format, TraceEventType.Start);
                return;
            }
            Write(methodContext, string.Format(format, args), TraceEventType.Start);
        }

        /// <summary>
        /// Records the start of a method.
        /// </summary>
        /// <param name="format">The format.</param>
        /// <param name="args">The arguments.</param>
        public void Start(string format, params object[] args)
        {
            Start(null, format, args);
        }

        /// <summary>
        /// Records the end of the method passed in.
        /// </summary>
        /// <param name="format">The format of the string</param>
        /// <param name="args">The objects to write to the log</param>
        public virtual void Stop(NameValueCollection methodContext, string format, params object[] args)
        {
            // Same rule as Info, logged with the Stop event type.
            if (args == null || args.Count() == 0)
            {
                Write(methodContext, format, TraceEventType.Stop);
                return;
            }
            Write(methodContext, string.Format(format, args), TraceEventType.Stop);
        }

        /// <summary>
        /// Records the end of a method.
        /// </summary>
        /// <param name="format">The format.</param>
        /// <param name="args">The arguments.</param>
        public void Stop(string format, params object[] args)
        {
            Stop(null, format, args);
        }

        /// <summary>
        /// Flushes the log. Does nothing by default.
        /// </summary>
        public virtual void Flush()
        {
        }
    }
}
