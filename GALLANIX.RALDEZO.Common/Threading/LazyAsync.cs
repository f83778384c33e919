/*
 * Runs taskFunc once, on the first Value read, and exposes its unwrapped inner task.
 */
using System;
using System.Threading.Tasks;

namespace GALLANIX.RALDEZO.Common.Threading
{
    public class LazyAsync<T> : Lazy<Task<T>>
    {
        public LazyAsync(Func<Task<T>> taskFunc)
            : base(() => Task.Factory.StartNew(taskFunc).Unwrap())
        {
        }
    }
}
