using System;
using System.Collections.Specialized;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.Remoting.Messaging;
using System.Reflection;
using System.Xml.Serialization;
namespace GALLANIX.RALDEZO.Common.Logging
{
	/// <summary>
	/// Manager class for logging.  Manages creation of ILogger instances and provides access to values to be included in the log (prefix, context, and context variables).
	/// Also provides access to thread-local variables and call variables.
	/// </summary>
	public class LogManager
	{

		#region Hooks
		/// <summary>
		/// Read and set only while holding the Interlocked guard. After the first IoT warning,
		/// later ones are dropped for the life of the process.
		/// </summary>
		private static bool _unobservedLogged = false; // Provide some very basic locking around unobserved task exceptionsg
		private static int _unobservedLock = 0; // Provide some very basic locking around unobserved task exceptions

		/// <summary>
		/// Static field initializers run before this body, so Log already exists when the hooks
		/// fire. Hooks are installed once per AppDomain on first use of LogManager.
		/// </summary>
		static LogManager()
		{
			// Add a first change exception handler
			AppDomain.CurrentDomain.FirstChanceException += (sender, eventArgs) =>
			{
				((Exception)(eventArgs.Exception)).AttachRelevantInfo();
			};

			// Hook into AppDomain unhandled exception to track crashes
			AppDomain.CurrentDomain.UnhandledException += (sender, eventArgs) =>
			{
				Exception ex = (Exception)eventArgs.ExceptionObject;
				Log.Critical(ex, "An unhandled exception occured in the app.");
			};

			// Specfically handle IoT unobserved exceptions
			TaskScheduler.UnobservedTaskException += (sender, eventArgs) =>
			{
				if (eventArgs.Exception != null)
				{ // Check if there's an actual exception in what was presented (i.e. we're not a false-positive due to an awaited task)
					// Every predicate returns true, so Handle never rethrows from inside this
					// event handler.
					eventArgs.Exception.Handle((ex) =>  // And also stop it from reraising an unobserved task exception
					{
						// Matched by substring of Source. Exceptions with a null Source always
						// take the Critical branch.
						if (ex.Source != null && ex.Source.Contains("Microsoft.Azure.Devices.Client")) // Handle Microsoft IoT allocation timeout exceptions
						{
							// A thread that finds the guard taken skips logging instead of
							// waiting.
							if (Interlocked.Exchange(ref _unobservedLock, 1) == 0) // Ensure we only write one log message from this exception
							{ // Stop something that will just goof up our logs... In this case Microsoft IoT I'm looking at you
								if (!_unobservedLogged)
								{
									// Logs the whole aggregate, not the single inner exception
									// being examined.
									Log.Warning(eventArgs.Exception, "An IoT exception occured in an unobserved Task.");

									_unobservedLogged = true;
								}

								Interlocked.Exchange(ref _unobservedLock, 0);
							}

							return true;
						}
						else
						{
							// Runs once per non-IoT inner exception, so an aggregate with three
							// inner exceptions logs the full aggregate three times.
							Log.Critical(eventArgs.Exception, "An exception occured in an unobserved Task.");
							return true;
						}
					});
				}
			};
		}
		#endregion

		const string MicrosoftIoTLibrary = "Microsoft.Azure.Devices.Client"; // Microsoft IoT library for exception filtering

		/// <summary>
		/// Optional string prefix passed to log context
		/// </summary>
		public static string LogPrefix;

		/// <summary>
		/// Optional string context passed to log context
		/// </summary>
		public static string LogContext;

		/// <summary>
		/// Optional name-value collection passed to log context for all thread contexts (use ThreadLocalContext for thead-specific access)
		/// </summary>
		public static NameValueCollection ContextVariables = new NameValueCollection();

		/// <summary>
		/// Flag for enabling debugging mode, writing logs to debug output
		/// </summary>
		public static volatile bool Debugging = false; // Flag for enabling debugging mode -> All ILoggers tht are produced will write to debug output instead of trace

		/// <summary>
		/// Optional name-value collection passed to log context for the current thread. Allows different contexts to be applied to different threads
		/// </summary>
		public static ThreadLocal<NameValueCollection> ThreadLocalContext = new ThreadLocal<NameValueCollection>(() => {
			// Each thread gets its own collection on first access.
			return new NameValueCollection();
		});

		/// <summary>
		/// Logger used by the manager's own exception hooks
		/// </summary>
		private static ILogger Log = GetInstance<LogManager>();

		/// <summary>
		/// Optional name-value collection for defining variables for the currently executing call-site (such has HTTP 'session', 'post', headers)
		/// </summary>
		public static NameValueCollection CallContextVariables
		{
			// Created lazily and stored in the logical call context, so later reads in the same
			// flow get the same instance.
			get
			{
				try
				{
					// Get the possibly existing object
					NameValueCollection value = (NameValueCollection)(CallContext.LogicalGetData("LogManagerCallContextVariables"));

					// If it doesn't exist, create it
					if (value == null)
					{
						value = new NameValueCollection();
						CallContext.LogicalSetData("LogManagerCallContextVariables", value);
					}

					// Return its value
					return value;
				}
				catch
				{
					// If anything goes wrong create a new collection, but don't set it (it may be the case where the root thread has died and the call context is about to fail)
					return new NameValueCollection();
				}
			}
			// Failures are swallowed, so a failed set leaves the previous value in place.
			set
			{
				try
				{
					CallContext.LogicalSetData("LogManagerCallContextVariables", value);
				}
				catch
				{
					// Do nothing
				}
			}
		}

		/// <summary>
		/// Get an ILogger from a type.  Will translate the assembly of the type to determine assembly name.
		/// </summary>
		/// <typeparam name="T"></typeparam>
		/// <returns></returns>
		public static ILogger GetInstance<T>()
		{
			// Uses the assembly's simple name and the type's short name, without namespace.
			return GetInstance(typeof(T).Assembly.GetName().Name, typeof(T).Name);
		}
		
		/// <summary>
		/// Get an ILogger from an actual type
		/// </summary>
		/// <param name="type"></param>
		/// <returns></returns>
		public static ILogger GetInstance(Type type)
		{
			return GetInstance(type.Assembly.GetName().Name, type.Name);
		}
		
		/// <summary>
		/// Get logger based on the executing assembly and class
		/// </summary>
		/// <param name="executingAssembly"></param>
		/// <param name="executingClass"></param>
		/// <returns></returns>
		public static ILogger GetInstance(string executingAssembly, string executingClass)
		{
			// Check for null values, replace them with empty strings
			if (string.IsNullOrEmpty(LogPrefix)) LogPrefix = string.Empty;
			// Debugging is read only at creation, so loggers made before it is toggled keep their
			// original kind.
			if (string.IsNullOrEmpty(LogContext)) LogContext = string.Empty;

			// Check for debug mode, if we're in debug mode return the debug logger
			if (Debugging) return new DebugLogger(executingAssembly, executingClass);
			else return new TraceLogger(executingAssembly, executingClass);
		}
		
		/// <summary>
		/// Get logger based on the executing assembly and class, overriding context variables
		/// </summary>
		/// <param name="executingAssembly"></param>
		/// <param name="executingClass"></param>
		/// <param name="contextVariables"></param>
		/// <returns></returns>
		public static ILogger GetInstance(string executingAssembly, string executingClass, NameValueCollection contextVariables)
		{
			// Check for null values, replace them with empty strings
			if (string.IsNullOrEmpty(LogPrefix)) LogPrefix = string.Empty;
			if (string.IsNullOrEmpty(LogContext)) LogContext = string.Empty;
			// Replaces the static ContextVariables for every logger, not just this one. Null keeps
			// the current collection.
			if (contextVariables != null) ContextVariables = contextVariables;

			// Initialize the multiLogger
			MultiLogger retVal = new MultiLogger(executingAssembly, executingClass);

			// Check for debug mode, if we're in debug mode return the debug logger
			if (Debugging) retVal.Loggers.Add(new DebugLogger(executingAssembly, executingClass));
			else retVal.Loggers.Add(new TraceLogger(executingAssembly, executingClass));

			// Always a MultiLogger holding exactly one inner logger.
			return retVal;
		}
		
		/// <summary>
		/// GetDebugInstance gets a logger guaranteed to go to debug output
		/// </summary>
		/// <param name="executingAssembly"></param>
		/// <param name="executingClass"></param>
		/// <returns></returns>
		public static ILogger GetDebugInstance(string executingAssembly, string executingClass)
		{
			// Check for null values, replace them with empty strings
			if (string.IsNullOrEmpty(LogPrefix)) LogPrefix = string.Empty;
			if (string.IsNullOrEmpty(LogContext)) LogContext = string.Empty;
			// Ignores the Debugging flag.
			return new DebugLogger(executingAssembly, executingClass);
		}
	}
}
