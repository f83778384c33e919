/*
 * Adapts the IObserver callbacks to .NET events. Each OnNext, OnError or OnCompleted call raises
 * the matching event only when a handler is attached, and wraps the payload in an ObserverEvent.
 */
using System;
using System.Collections.Concurrent;

namespace GALLANIX.RALDEZO.Common.Observable
{
    public class ObserverEvent<T> : EventArgs
    {
        public readonly T Value;
        public ObserverEvent() { }
        public ObserverEvent(T value) { Value = value; }
    }

    public class EventObserver<T> : IObserver<T>
    {
        public event EventHandler<ObserverEvent<T>> Completed;
        public event EventHandler<ObserverEvent<T>> Next;
        public event EventHandler<ObserverEvent<Exception>> Error;

        public void OnCompleted()
        {
            if (Completed != null)
            {
                // Completion has no payload, so the parameterless constructor is used and Value
                // stays at default(T).
                Completed(this, new ObserverEvent<T>());
            }
        }

        public void OnError(Exception error)
        {
            if (Error != null)
            {
                Error(this, new ObserverEvent<Exception>(error));
            }
        }

        public void OnNext(T value)
        {
            if (Next != null)
            {
                Next(this, new ObserverEvent<T>(value));
            }
        }
    }
}
