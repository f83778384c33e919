/*
 * Chains methods so that every item one method returns becomes the input of the next, and items
 * from the last method are gathered into Results. Each invocation, whether inline or as a task,
 * adds to a CountdownEvent before it starts and signals it when done. Start removes the initial
 * count and waits until the count reaches zero or Stop cancels. Each stage drops items it has
 * already passed on, so a value reaching a stage twice is followed only once.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GALLANIX.RALDEZO.Common.Logging;

namespace GALLANIX.RALDEZO.Common.Threading
{
    public class AsyncDaisyChain : IDisposable
    {
        private static readonly ILogger Log = LogManager.GetInstance(typeof(AsyncDaisyChain).Assembly.GetName().Name, typeof(AsyncDaisyChain).Name);

        /// <summary>
        /// This is a struct, but Reducer and ReducerLock are references, so the copies taken in
        /// DoStuff share the same set and lock for their stage.
        /// </summary>
        private struct MethodDefinition
        {
            public Delegate Method;
            public bool Async;
            public HashSet<object> Reducer;
            public object ReducerLock;

            public MethodDefinition(Delegate method, bool async)
            {
                Method = method;
                Async = async;
                Reducer = new HashSet<object>();
                ReducerLock = new object();
            }
        }

        public AsyncDaisyChain()
            : this(TaskScheduler.Default)
        { }

        List<MethodDefinition> _methodSigs = new List<MethodDefinition>();
        CountdownEvent _countdown = new CountdownEvent(1);
        protected TaskScheduler TaskScheduler;
        CancellationTokenSource _cancelSource = new CancellationTokenSource();
        protected ConcurrentBag<object> Results = new ConcurrentBag<object>();

        public AsyncDaisyChain(TaskScheduler scheduler)
        {
            this.TaskScheduler = scheduler;
        }

        /// <summary>
        /// The previous method's return type must be IEnumerable of exactly TIn. After a
        /// Func&lt;string, IEnumerable&lt;Uri&gt;&gt;, only a method taking Uri is accepted; a base
        /// type or interface of Uri is rejected.
        /// </summary>
        public void AddMethod<TIn, TOut>(Func<TIn, IEnumerable<TOut>> method, bool runAsync)
            where TOut : class
        {
            if (_methodSigs.Count == 0)
            {
                _methodSigs.Add(new MethodDefinition(method, runAsync));
                return;
            }

            else if (_methodSigs[_methodSigs.Count-1].Method.Method.ReturnType.GetGenericArguments()[0] == typeof(TIn))
            {
                _methodSigs.Add(new MethodDefinition(method, runAsync));
                return;
            }
            else throw new ArgumentException("Method signatures are not aligned");
        }

        /// <summary>
        /// On cancellation the wait ends early and the partial Results are returned, in no set
        /// order. With no methods added, indexing the first stage throws.
        /// </summary>
        public object[] Start(object param)
        {
            DoStuff(param, 0);
            _countdown.Signal();

            try
            {
                _countdown.Wait(_cancelSource.Token);
                return Results.ToArray();
            }
            catch (OperationCanceledException)
            { }

            return Results.ToArray();
        }

        public void Stop()
        {
            _cancelSource.Cancel();
        }

        void DoStuff(object param, int methodDepth)
        {
            var methodDef = _methodSigs[methodDepth];

            Action a = new Action(() =>
            {
                try
                {
                    if (_cancelSource.IsCancellationRequested) _cancelSource.CancelAndThrow();
                    // DynamicInvoke wraps an exception thrown by the method in
                    // TargetInvocationException, so it is logged by the general catch rather than
                    // treated as a cancellation.
                    IEnumerable results = (IEnumerable)methodDef.Method.DynamicInvoke(param);

                    if (results != null)
                    {
                        foreach (object item in results)
                        {
                            lock (methodDef.ReducerLock)
                            {
                                if (!methodDef.Reducer.Add(item)) continue;
                            }

                            if ((methodDepth + 1) < _methodSigs.Count) DoStuff(item, methodDepth + 1);
                            else Results.Add(item);
                        }
                    }
                }
                catch (OperationCanceledException)
                { }
                catch (ThreadAbortException)
                { }
                catch (Exception ex)
                {
                    Log.Warning("Chained method {0} threw exception: {1}", methodDef.Method.Method.Name, ex.WalkEx());
                }
                finally
                {
                    _countdown.Signal();
                }
            });

            // Counting before the action runs or is scheduled keeps the countdown above zero until
            // every child stage has added its own count.
            _countdown.AddCount();

            if (methodDef.Async)
            {
                Task.Factory.StartNew
                (
                    a,
                    _cancelSource.Token,
                    TaskCreationOptions.PreferFairness,
                    TaskScheduler
                )
                .HandleExceptionsAsync();
            }
            else a();
        }

        public void Dispose()
        {
            _cancelSource.Dispose();
        }
    }
}
