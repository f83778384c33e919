using System.Diagnostics;

namespace GALLANIX.RALDEZO.Common.Logging
{
	/// <summary>
	/// Overridden TextTraceListener implementation that supports writing LogMessage objects to output
	/// </summary>
	public class TextTraceListener : System.Diagnostics.TextWriterTraceListener
	{
		/// <summary>
		/// Simple passthrough constructor for TextWriterTraceListener.
		/// </summary>
		/// <param name="fileName"></param>
		public TextTraceListener(string fileName) : base(fileName){}

		/// <summary>
		/// Intercept overridden WriteLine calls and check for LogMessage types.  If found, use the LogMessage overload 
		/// of WriteLine to preserve the entity's structural integrity when logging.  Written for convenience when working
		/// with other libraries that use a TextWriterTraceListener.
		/// </summary>
		/// <param name="o"></param>
		public override void WriteLine(object o)
		{
			// Only LogMessage gets special handling. Everything else, including null, goes to the
			// base.
			LogMessage message = o as LogMessage;
			if (message != null) WriteLine(message);
			else base.WriteLine(o);
		}

		/// <summary>
		/// TextWriterTraceListener .WriteLine overload that will perform a standard ToString() and write the message to output.
		/// </summary>
		/// <param name="message"></param>
		public void WriteLine(LogMessage message)
		{
			// Writes the semicolon-separated ToString form, not JSON. A null message passed
			// directly throws NullReferenceException.
			base.WriteLine(message.ToString());
		}
	}
}
