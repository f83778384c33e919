/*
 * Times method calls and keeps a rolling average. ExecuteMethod wraps an action or function in a
 * Stopwatch and records the elapsed milliseconds. Samples from MethodPerformanceSample can also be
 * recorded directly. The total call count grows without limit, while the average covers only the
 * most recent 1000 recorded times. Both are updated under one lock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace GALLANIX.RALDEZO.Common.Performance
{
    /// <summary>
    /// See namespace documentation
    /// </summary>
	public class MethodPerformanceTracker : IPerformanceTracker<MethodPerformanceSample>
    {
        /// <summary>
        /// Size of the rolling window. After 1001 calls, TotalNumCalls is 1001, but the oldest time
        /// has been dropped and the average covers the latest 1000.
        /// </summary>
        private const int _avgStorageLength = 1000;

        public string Name { get; private set; }

        public string MethodName { get; private set; }

        public int TotalNumCalls { get; private set; }

        public double AvgExecutionTime
        {
            get
            {
                double result;
                // Returns -1 before any call is recorded, which avoids calling Average on an empty
                // queue (that would throw).
                if (TotalNumCalls > 0)
                {
                    lock (_calcLock)
                    {
                        result = _executionTimeMS.Average();
                    }

                    return result;
                }

                return -1;
            }
        }

        private object _calcLock = new object();
        private Queue<long> _executionTimeMS = new Queue<long>(_avgStorageLength);

        public MethodPerformanceTracker(string methodName)
        {
            Name = typeof(MethodPerformanceTracker).Name;
            MethodName = methodName;
        }

        #region Methods
        /// <summary>
        /// If the wrapped method throws, the exception propagates and no time is recorded for that
        /// call. Elapsed time is truncated to whole milliseconds.
        /// </summary>
        public void ExecuteMethod(Action method)
        {
            Stopwatch sw = new Stopwatch();
            sw.Start();
            method();
            sw.Stop();

            AddSingleCallExecutionTime(sw.ElapsedMilliseconds);
        }

        public TResult ExecuteMethod<TResult>(Func<TResult> method)
        {
            Stopwatch sw = new Stopwatch();
            sw.Start();

            TResult result = method();

            sw.Stop();

            AddSingleCallExecutionTime(sw.ElapsedMilliseconds);

            return result;
        }

        public void AddSingleCallExecutionTime(MethodPerformanceSample timeInMs)
        {
            AddSingleCallExecutionTime(timeInMs.ResponseTimeMS);
        }

        /// <summary>
        /// The request type is not used; every call returns a new, empty sample.
        /// </summary>
        public MethodPerformanceSample GetNewSampleInstance(RequestType requestType)
        {
            return new MethodPerformanceSample();
        }

        /// <summary>
        /// The count increment, the enqueue and the trimming happen under the same lock that
        /// AvgExecutionTime uses, so a reader never averages a queue that is being changed.
        /// </summary>
        public void AddSingleCallExecutionTime(long timeInMs)
        {
            lock (_calcLock)
            {
                TotalNumCalls++;
                _executionTimeMS.Enqueue(timeInMs);

                // Trims from the oldest end, so the queue never holds more than _avgStorageLength
                // entries once the lock is released.
                while (_executionTimeMS.Count > _avgStorageLength)
                {
                    _executionTimeMS.Dequeue();
                }
            }

        }

        #endregion

        public string Print()
        {
            // Produces output such as "(Method/NumCalls/Avg): Save/3/12.5", or "/0/-1" at the end
            // when nothing has been recorded yet.
            return $"(Method/NumCalls/Avg): {MethodName}/{TotalNumCalls}/{AvgExecutionTime}";
        }
        
    }
}
