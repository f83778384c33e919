using System;

namespace GALLANIX.RALDEZO.Common.Logging
{
	/// <summary>
	/// Additional logging extensions
	/// </summary>
	public static class LoggerExtensions
	{
		/// <summary>
		/// Provides a special %exception tag in the format string that allows for the exception to properly be rendered to a message
		/// </summary>
		/// <param name="logger"></param>
		/// <param name="ex"></param>
		/// <param name="format"></param>
		/// <param name="args"></param>
		public static void Critical(this ILogger logger, Exception ex, string format, params object[] args)
		{
			// The exception text is appended to format before args are applied by the underlying
			// logger.
			logger.Critical(format + Environment.NewLine + ex.ToStringWithAllInfo(Log.Context()), args);
		}

		/// <summary>
		/// Provides a special %exception tag in the format string that allows for the exception to properly be rendered to a message
		/// </summary>
		/// <param name="logger"></param>
		/// <param name="ex"></param>
		/// <param name="format"></param>
		/// <param name="args"></param>
		public static void Error(this ILogger logger, Exception ex, string format, params object[] args)
		{
			// Same layout as Critical, at Error severity.
			logger.Error(format + Environment.NewLine + ex.ToStringWithAllInfo(Log.Context()), args);
		}

		/// <summary>
		/// Provides a special %exception tag in the format string that allows for the exception to properly be rendered to a message
		/// </summary>
		/// <param name="logger"></param>
		/// <param name="ex"></param>
		/// <param name="format"></param>
		/// <param name="args"></param>
		public static void Warning(this ILogger logger, Exception ex, string format, params object[] args)
		{
			// Same layout as Critical, at Warning severity.
			logger.Warning(format + Environment.NewLine + ex.ToStringWithAllInfo(Log.Context()), args);
		}
	}
}
