namespace GALLANIX.RALDEZO.Common.Logging
{
    /// <summary>
    ///     Represents a single class that can write trace entries
    ///     to a given destination.
    /// </summary>
    public interface ITraceWriter
    {
        /// <summary>
        ///     Creates the log entry write it to the destination
        /// </summary>
        /// <param name="message">The <see cref="LogMessage" /> to write</param>
        void WriteLine(LogMessage message);
    }
}
