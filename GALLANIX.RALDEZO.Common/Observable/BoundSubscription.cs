/*
 * Pairs a client-side subscription with an optional host disposable so they live and end together:
 * activity is read only from the client subscription, and disposal tears down the client first,
 * then the host.
 */
using System;

namespace GALLANIX.RALDEZO.Common.Observable
{
    public class BoundSubscription<TTheirs> : ISubscription where TTheirs : ISubscription
    {
        public readonly TTheirs ClientSubscription;
        public readonly IDisposable HostSubscription;

        public BoundSubscription(TTheirs theirSubscription, IDisposable subscription)
        {
            // Only the client subscription is checked here; the host disposable may be null, and
            // Dispose skips it in that case.
            Guard.ArgumentNotNull(theirSubscription, nameof( theirSubscription ));

            ClientSubscription = theirSubscription;
            HostSubscription = subscription;
        }

        public bool IsActive => ClientSubscription.IsActive;

        public void Dispose()
        {
            ClientSubscription.Dispose();
            if (HostSubscription != null)
            {
                HostSubscription.Dispose();
            }
        }
    }
}
