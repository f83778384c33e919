using System;
using System.Collections.Generic;
using System.Runtime.Remoting.Messaging;
using System.Threading;
using Ninject.Parameters;
using Ninject.Syntax;

namespace Ninject
{
    /// <summary>
    /// Class providing awareness of current kernel to static getter/setter.
    /// </summary>
    public static class NinjectContextKernel
    {
        /// <summary>
        /// Get or set the <see cref="IKernel"/> for the current context.
        /// </summary>
        /// <remarks>
        /// The value stored in the CallContext is actually the kernel instance id, and the context uses that to track
        /// the kernel instance.  If we were tracking the kernel directly, it would prevent the kernel from being
        /// removed from the context - meaning the kernel would not be garbage collected.
        /// </remarks>
        public static IKernel Current
        {
            get
            {
                // Only the integer id travels with the logical call context; the kernel itself
                // lives in the static dictionary, so each flow sees only the kernel registered
                // under its own id.
                int? kernelId = CurrentKernelInstanceId;

                if (!kernelId.HasValue)
                {
                    return null;
                }

                _lock.EnterReadLock();

                try
                {
                    // Returns null if the id is still in the call context but its
                    // entry was removed by a flow sharing the same id.
                    IKernel kernel;
                    return _kernels.TryGetValue(kernelId.Value, out kernel) ? kernel : null;
                }
                finally
                {
                    _lock.ExitReadLock();
                }
            }
            set
            {
                int? kernelId = CurrentKernelInstanceId;

                // Assigning null both drops the dictionary entry and clears the call context slot,
                // which is the only way a tracked kernel leaves the dictionary.
                if (value == null)
                {
                    if (kernelId.HasValue)
                    {
                        // Remove kernel instance from tracking dictionary
                        _lock.EnterWriteLock();

                        try
                        {
                            _kernels.Remove(kernelId.Value);
                        }
                        finally
                        {
                            _lock.ExitWriteLock();
                        }
                    }

                    // Remove kernel ID from logical CallContext
                    CurrentKernelInstanceId = null;
                }
                else
                {
                    // Get the next kernel ID to use. Every kernel set takes a new one, so a flow
                    // that inherited its parent's id never overwrites the parent's entry.
                    kernelId = Interlocked.Increment(ref _counter);

                    // Set the logical call context to use our kernel instance
                    CurrentKernelInstanceId = kernelId;

                    // Track our kernel instance
                    _lock.EnterWriteLock();

                    try
                    {
                        _kernels[kernelId.Value] = value;
                    }
                    finally
                    {
                        _lock.ExitWriteLock();
                    }
                }
            }
        }

        /// <summary>
        /// Tries to get an instance using the current kernel.  If no kernel has been initialized,
        /// then the default value of type <typeparamref name="T"/> is returned.
        /// </summary>
        /// <typeparam name="T">The type to resolve.</typeparam>
        /// <param name="parameters">The constructor arguments to pass to the instantiated object.</param>
        /// <returns>The default value of type <typeparamref name="T"/> if no value can be resolved, otherwise
        /// the instance of the resolved object.</returns>
        public static T TryGet<T>(params IParameter[] parameters)
        {
            IKernel kernel = Current;

            if (kernel != null)
            {
                // Ninject's TryGet returns null or default when nothing can be resolved, so
                // callers must handle default(T) in either case.
                return kernel.TryGet<T>(parameters);
            }

            return default(T);
        }

        /// <summary>
        /// Tries to get a named instance using the current kernel.  If no kernel has been initialized,
        /// then the default value of type <typeparamref name="T"/> is returned.
        /// </summary>
        /// <typeparam name="T">The type to resolve.</typeparam>
        /// <param name="name">The name of the instance to resolve.</param>
        /// <param name="parameters">The constructor arguments to pass to the instantiated object.</param>
        /// <returns>The default value of type <typeparamref name="T"/> if no value can be resolved,
        /// otherwise the instance of the resolved object.</returns>
        public static T TryGet<T>(string name, params IParameter[] parameters)
        {
            IKernel kernel = Current;

            if (kernel != null)
            {
                return kernel.TryGet<T>(name, parameters);
            }

            return default(T);
        }

        /// <summary>
        /// Runs an action after setting the current context to a kernel.
        /// </summary>
        /// <param name="kernel">The kernel that should be contained in the context the action is performed in.</param>
        /// <param name="action">The action to be performed with a bound kernel.</param>
        public static void Run(IKernel kernel, Action action)
        {
            // The previous kernel id is captured before the swap so that nested Run calls unwind to
            // the outer kernel in the finally block.
            int? origKernelId = CurrentKernelInstanceId;

            Current = kernel;

            try
            {
                action();
            }
            finally
            {
                // Removes this run's own entry, then puts back the id the flow had before.
                Current = null;
                CurrentKernelInstanceId = origKernelId;
            }
        }

        /// <summary>
        /// The synchronization object to keep the tracking dictionary thread safe.
        /// </summary>
        private static readonly ReaderWriterLockSlim _lock = new ReaderWriterLockSlim();

        /// <summary>
        /// The dictionary of active kernel instances associated with the current context.
        /// </summary>
        private static readonly Dictionary<Int32, IKernel> _kernels = new Dictionary<int, IKernel>();

        /// <summary>
        /// The next available key for unique kernel instance IDs.
        /// </summary>
        private static int _counter;

        /// <summary>
        /// The logical call context identifier name for storing the kernel instance ID.
        /// </summary>
        private const string ContextPropertyName = "NinjectKernelId";

        /// <summary>
        /// Gets the current kernel ID from the logical call context.
        /// </summary>
        /// <value>
        /// Returns the current kernel ID, or <see langword="null"/> if no instance ID could be found.
        /// </value>
        private static int? CurrentKernelInstanceId
        {
            get
            {
                var kernelId = CallContext.LogicalGetData(ContextPropertyName);

                if (kernelId != null)
                {
                    // The slot only ever holds a boxed int written by the setter below, so the
                    // unboxing cast matches.
                    return (int)kernelId;
                }

                return null;
            }
            set
            {
                if (value != null)
                {
                    // LogicalSetData flows to child threads and async continuations, unlike
                    // SetData.
                    CallContext.LogicalSetData(ContextPropertyName, value.Value);
                }
                else
                {
                    CallContext.FreeNamedDataSlot(ContextPropertyName);
                }
            }
        }
    }
}
