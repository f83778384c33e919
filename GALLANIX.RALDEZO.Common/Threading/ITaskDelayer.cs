/*
 * Abstracts an asynchronous delay for a TimeSpan, with an optional cancellation token.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace GALLANIX.RALDEZO.Common.Threading
{
    public interface ITaskDelayer
    {
        Task DelayAsync(TimeSpan timeout, CancellationToken token = default(CancellationToken));
    }
}
