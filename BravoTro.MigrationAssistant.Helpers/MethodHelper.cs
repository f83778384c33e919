/*
 * Runs a delegate on a new thread, either without waiting or with a time limit in milliseconds.
 * Each Execute overload calls its matching TryExecute, which starts the thread, joins it for the
 * timeout and aborts it if it is still running. Execute returns the result only when the thread
 * finished, and throws otherwise. Exceptions from the delegate are caught on the worker thread and
 * rethrown, wrapped, on the calling thread after a successful join.
 */
using System;
using System.Threading;

namespace BravoTro.MigrationAssistant.Helpers
{
    public class MethodHelper
    {
        /// <summary>
        /// Starts func on a new thread and returns at once without waiting, so no result reaches
        /// the caller.
        /// </summary>
        public static void ExecuteAsync<T>(Func<T> func)
        {
            try
            {
                T result = default(T);
                Thread thread = 
                    new Thread(delegate()
                    { 
                        result = func();
                    });

                thread.Start();
                
            }
            catch (Exception ex)
            {
                // Only failures while creating or starting the thread reach this catch, and they
                // are rethrown with func's method name.
                throw new Exception(string.Format("{0} failed to run.", func.Method.Name), ex);
            }
        }

        // Executes a method, Func<T>, with timeout (milliseconds) period.
        public static T Execute<T>(Func<T> func, int timeout)
        {
            bool completed = false;

            try
            {
                // With timeout 500 and a func that finishes in 200 ms, completed is true and the
                // result is returned; at 800 ms completed is false and control falls through to
                // the final throw.
                T result = TryExecute<T>(func, timeout, out completed);

                if (completed)
                    return result;
            }
            catch (Exception ex)
            {
                // This also wraps TryExecute's "threw an exception" error, so a func that failed
                // within the time is still reported under a timeout message, with the original
                // error as the inner exception.
                throw new Exception(string.Format("{0} failed to complete within {1} milliseconds.", func.Method.Name, timeout), ex);
            }
            
            throw new Exception(string.Format("{0} failed to complete within {1} milliseconds", func.Method.Name, timeout));
        }

        /// <summary>
        /// On timeout this returns default(T) with completed set to false, so callers must check
        /// completed before using the result.
        /// </summary>
        public static T TryExecute<T>(Func<T> func, int timeout, out bool completed)
        {
            T result = default(T);

            // The worker thread sets this and it is read here after Join, which carries the
            // delegate's exception back to the calling thread.
            Exception error = null;
            Thread thread = new Thread(delegate()
            {
                try
                {
                    result = func();
                }
                catch (Exception ex)
                {
                    error = ex;
                }
            });
            thread.Start();

            // Join returns false if the thread is still running after timeout milliseconds;
            // Timeout.Infinite (-1) waits with no limit.
            completed = thread.Join(timeout);

            if (!completed)
                thread.Abort();

            // An error is rethrown only when the thread finished; after an abort any stored error
            // is ignored.
            if (completed && error != null)
                throw new Exception(string.Format("{0} threw an exception.", func.Method.Name), error);

            return result;
        }

        // Executes a method, Func<object, TResult>, with timeout (milliseconds) period.
        public static TResult Execute<TResult>(Func<object, TResult> func, object paramA, int timeout)
        {
            bool completed = false;

            try
            {
                TResult result = TryExecute<TResult>(func, paramA, timeout, out completed);

                if (completed)
                    return result;
            }
            catch (Exception ex)
            {
                throw new Exception(string.Format("{0} failed to complete within {1} milliseconds.", func.Method.Name, timeout), ex);
            }

            throw new Exception(string.Format("{0} failed to complete within {1} milliseconds", func.Method.Name, timeout));
        }

        public static TResult TryExecute<TResult>(Func<object, TResult> func, object paramA, int timeout, out bool completed)
        {
            TResult result = default(TResult);

            Exception error = null;
            // Uses the same pattern as the parameterless overload, with paramA captured and passed
            // to func on the worker thread.
            Thread thread = new Thread(delegate() { try { result = func(paramA); } catch (Exception ex) { error = ex; } });
            thread.Start();

            completed = thread.Join(timeout);

            if (!completed)
                thread.Abort();

            if (completed && error != null)
                throw new Exception(string.Format("{0} threw an exception.", func.Method.Name), error);

            return result;
        }

        // Executes a method, Func<object, object, TResult>, with timeout (milliseconds) period.
        public static TResult Execute<TResult>(Func<object, object, TResult> func, object paramA, object paramB, int timeout)
        {
            bool completed = false;

            try
            {
                TResult result = TryExecute<TResult>(func, paramA, paramB, timeout, out completed);

                if (completed)
                    return result;
            }
            catch (Exception ex)
            {
                throw new Exception(string.Format("{0} failed to complete within {1} milliseconds.", func.Method.Name, timeout), ex);
            }

            throw new Exception(string.Format("{0} failed to complete within {1} milliseconds", func.Method.Name, timeout));
        }

        public static TResult TryExecute<TResult>(Func<object, object, TResult> func, object paramA, object paramB, int timeout, out bool completed)
        {
            TResult result = default(TResult);

            Exception error = null;
            Thread thread = new Thread(delegate() { try { result = func(paramA, paramB); } catch (Exception ex) { error = ex; } });
            thread.Start();

            completed = thread.Join(timeout);

            if (!completed)
                thread.Abort();

            if (completed && error != null)
                throw new Exception(string.Format("{0} threw an exception.", func.Method.Name), error);

            return result;
        }
    }
}
