using System;

namespace GALLANIX.RALDEZO.Common.Logging
{
    /// <summary>
    /// Writes each entry as one line to the console.
    /// </summary>
    public sealed class ConsoleTraceWriter : ITraceWriter
    {
        public void WriteLine(LogMessage message)
        {
            if (message != null)
            {
                Console.WriteLine(message.ToString());
            }
        }
    }
}
