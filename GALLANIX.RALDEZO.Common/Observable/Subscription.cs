using System;

namespace GALLANIX.RALDEZO.Common.Observable
{
    /// <summary>
    /// An observer's subscription: active until disposed.
    /// </summary>
    public class Subscription<T> : ISubscription
    {
        public Subscription(IObserver<T> subscriber)
        {
            Guard.ArgumentNotNull(subscriber, nameof(subscriber));
            Subscriber = subscriber;
            IsActive = true;
        }

        public IObserver<T> Subscriber { get; }

        public bool IsActive { get; private set; }

        public void Dispose()
        {
            IsActive = false;
        }
    }
}
