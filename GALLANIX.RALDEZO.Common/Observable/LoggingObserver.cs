/*
 * Observer whose callbacks only write log entries; each of the three is virtual so a subclass can
 * replace or extend it.
 */
using System;
using GALLANIX.RALDEZO.Common.Logging;

namespace GALLANIX.RALDEZO.Common.Observable
{
    public class LoggingObserver<T> : IObserver<T>
    {
        /// <summary>
        /// Static in a generic class, so each closed type such as LoggingObserver&lt;int&gt; runs
        /// this initializer separately.
        /// </summary>
        protected static readonly ILogger Log = LogManager.GetInstance<LoggingObserver<T>>();

        public virtual void OnCompleted()
        {
            Log.Stop("Completed!");
        }

        public virtual void OnError(Exception error)
        {
            Log.Error("Error: {0}", error.Message);
        }

        public virtual void OnNext(T value)
        {
            // Only the type name of T is logged, never the value.
            Log.Info("Received value of type: {0}", typeof(T).Name);
        }
    }
}
