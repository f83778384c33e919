// Stand-in of the Contextually library (not served): only Relevant.Info() and
// Relevant.Info(NameValueCollection), which GALLANIX.RALDEZO.Common's logging calls. The relevant information flows
// with the logical call (threads and async continuations) and each Info(context) scope adds its
// values until it is disposed.
using System;
using System.Collections.Specialized;
using System.Threading;

namespace Contextually
{
    public static class Relevant
    {
        private static readonly AsyncLocal<NameValueCollection> _current = new AsyncLocal<NameValueCollection>();

        /// <summary>
        /// A copy of the relevant information of the current flow (empty outside any scope).
        /// </summary>
        public static NameValueCollection Info()
        {
            var current = _current.Value;
            return current == null ? new NameValueCollection() : new NameValueCollection(current);
        }

        /// <summary>
        /// Adds the values to the current flow's information until the returned scope is disposed;
        /// a key given again replaces the outer value.
        /// </summary>
        public static IDisposable Info(NameValueCollection info)
        {
            var previous = _current.Value;
            var merged = previous == null ? new NameValueCollection() : new NameValueCollection(previous);
            if (info != null)
            {
                foreach (string key in info)
                {
                    merged[key] = info[key];
                }
            }

            _current.Value = merged;
            return new Scope(previous);
        }

        private sealed class Scope : IDisposable
        {
            private readonly NameValueCollection _previous;

            public Scope(NameValueCollection previous)
            {
                _previous = previous;
            }

            public void Dispose()
            {
                _current.Value = _previous;
            }
        }
    }
}
