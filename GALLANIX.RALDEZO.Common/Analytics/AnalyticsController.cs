using System;
using System.Diagnostics;
using System.Threading.Tasks;

namespace GALLANIX.RALDEZO.Common.Analytics
{
    /// <summary>
    /// Wraps calls with timing and exception counting, tagging every event with the feature given
    /// at construction.
    /// </summary>
    public class AnalyticsController
    {
        /// <summary>
        /// Each controller owns its own Analytics instance; all of them share the single
        /// EventSender behind it.
        /// </summary>
        private IAnalytics Analytics { get; } = new Analytics();
        private readonly AnalyticsEvent.EventFeature _feature;

        public AnalyticsController(AnalyticsEvent.EventFeature feature)
        {
            _feature = feature;
        }

        /// <summary>
        /// Times the action and writes its duration to analytics.
        /// </summary>
        /// <param name="methodName">name of the method being timed</param>
        /// <param name="action">action being timed</param>
        /// <param name="subcategory">optional subcategory for filtering</param>
        public void Time(string methodName, Action action, string subcategory = null)
        {
            // The action is wrapped as a Func returning a dummy string so the generic path does
            // the timing.
            Time(() => { action(); return default(string); }, "Timing", subcategory, null, methodName);
        }

        public T Time<T>(string methodName, Func<T> action, string subcategory = null)
        {
            return Time(action, "Timing", subcategory, null, methodName);
        }

        /// <summary>
        /// Passing the task factory through the generic Time makes the result a Task, so the
        /// duration is recorded when the task finishes, not when it is returned.
        /// </summary>
        public Task<T> TimeAsync<T>(string methodName, Func<Task<T>> action, string subcategory = null)
        {
            return Time(action, "Timing", subcategory, null, methodName);
        }

        public void Time(Action action, string category, string subcategory, string stringValue, string methodName)
        {
            Time(() => { action(); return default(string); }, category, subcategory, stringValue, methodName);
        }

        /// <summary>
        /// Records a Duration event on success and an Exception event (value 1) when the action
        /// throws, then rethrows the original exception.
        /// </summary>
        public T Time<T>(Func<T> action, string category, string subcategory, string stringValue, string methodName)
        {
            var sw = new Stopwatch();
            try
            {
                sw.Start();
                var result = action();

                // If we're running the function async, then keep the stopwatch running (with continuation) and then write the duration after the task is complete
                if (result is Task asTask)
                {
                    // The continuation runs whether the task succeeds, faults or is cancelled, so
                    // a failed async call still reports its duration but never an Exception event.
                    asTask.ContinueWith((t) =>
                    {
                        sw.Stop();
                        // Analytics failures must never surface to the caller or to the task
                        // continuation.
                        SwallowException(() => WriteDuration(category, subcategory, stringValue, methodName, sw.Elapsed.TotalMilliseconds));
                    });
                }
                else
                {
                    sw.Stop();
                    SwallowException(() => WriteDuration(category, subcategory, stringValue, methodName, sw.Elapsed.TotalMilliseconds));
                }
                return result;
            }
            catch
            {
                // Writing the exception event is guarded so it cannot replace the exception being
                // rethrown.
                try
                {
                    WriteException(methodName);
                }
                catch { } // do nothing if Analytics PCL throws

                throw;
            }
        }

        public void WriteException(string methodName)
        {
            WriteAnalytics(AnalyticsEvent.EventGroup.Exception, "Exception", null, null, methodName, 1);
        }

        public void WriteDuration(string category, string subcategory, string stringValue, string methodName, double milliseconds)
        {
            WriteAnalytics(AnalyticsEvent.EventGroup.Duration, category, subcategory, stringValue, methodName, milliseconds);
        }

        public void WriteAnalytics(AnalyticsEvent.EventGroup group, string category, string methodName, double number)
        {
            WriteAnalytics(group, category, null, null, methodName, number);
        }

        public void WriteCount(string category, string subcategory, string methodName, int count, int extra = 0)
        {
            // The extra count travels in the StringValue column as text, for example 0 becomes
            // "0".
            WriteAnalytics(AnalyticsEvent.EventGroup.Count, category, subcategory, extra.ToString(), methodName, count);
        }

        /// <summary>
        /// Runs on a new task so the caller never waits on settings lookup or the send lock.
        /// </summary>
        private void WriteAnalytics(AnalyticsEvent.EventGroup group, string category, string subcategory, string stringValue, string methodName, double number)
        {
            // fire and forget
            var t = new Task(() => Analytics.SendEvent(new AnalyticsEvent(_feature, group, category, subcategory, stringValue, methodName, number)));
            t.Start();
        }

        /// <summary>
        /// Perform an action where exceptions should be ignored.
        /// </summary>
        /// <param name="action"></param>
        /// <param name="processException"></param>
        private static void SwallowException(Action action, Action<Exception> processException = null)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                if (null != processException)
                {
                    try
                    {
                        processException(e);
                    }
                    catch (Exception)
                    {
                        // ignored
                    }
                }
            }
        }
    }
}
