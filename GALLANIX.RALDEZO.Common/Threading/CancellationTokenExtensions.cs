/*
 * Adds two token helpers: one cancels a source and throws at once, and one returns a task that
 * completes when a token is cancelled.
 */
using System.Threading;
using System.Threading.Tasks;

namespace GALLANIX.RALDEZO.Common.Threading
{
    public static class CancellationTokenExtensions
    {
        private static readonly Task CompletedTask = Task.FromResult(true);
        private static readonly Task NeverEndingTask = new Task(() => { });

        /// <summary>
        /// Cancels the source and throws the OperationCanceledException of its token.
        /// </summary>
        public static void CancelAndThrow(this CancellationTokenSource source)
        {
            source.Cancel();
            source.Token.ThrowIfCancellationRequested();
        }

        /// <summary>
        /// A token that can never be cancelled gets a task that is never started, so it never
        /// completes. An already cancelled token gets a shared completed task. The re-check after
        /// Register covers cancellation that arrives between the first check and the registration.
        /// </summary>
        public static Task WhenCanceled(this CancellationToken cancellationToken)
        {
            if (!cancellationToken.CanBeCanceled)
            {
                return NeverEndingTask;
            }

            if (cancellationToken.IsCancellationRequested)
            {
                return CompletedTask;
            }

            var tcs = new TaskCompletionSource<bool>();
            var registration = cancellationToken.Register(s => ((TaskCompletionSource<bool>)s).SetResult(true), tcs);
	        if (cancellationToken.IsCancellationRequested)
	        {
		        registration.Dispose();
		        return CompletedTask;
	        }
	        return tcs.Task;
        }
    }
}
