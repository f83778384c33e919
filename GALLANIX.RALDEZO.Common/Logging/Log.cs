using System;
using System.Collections.Generic;
using System.Collections.Specialized;

namespace GALLANIX.RALDEZO.Common.Logging
{
    /// <summary>
    /// Thin wrappers over Contextually's Relevant.Info. The parameterless Context reads the current
    /// relevant information, and every other overload builds a NameValueCollection from its
    /// arguments and passes it to Relevant.Info. The IDisposable that Relevant.Info returns goes
    /// back to the caller unchanged. The params overloads cast their array to IEnumerable so the
    /// call binds to the sequence overload instead of back to themselves. Keys and values are not
    /// checked for null or duplicates here.
    /// </summary>
    public static class Log
    {
        /// <summary>
        /// Returns the current relevant information.
        /// </summary>
        /// <returns>The name value collection of current relevant information.</returns>
        public static NameValueCollection Context()
            => Contextually.Relevant.Info();

        /// <summary>
        /// Adds the context to the current relevant information.
        /// </summary>
        /// <param name="context">Context.</param>
        public static IDisposable Context(NameValueCollection context)
            => Contextually.Relevant.Info(context);

        /// <summary>
        /// Adds the context to the current relevant information.
        /// </summary>
        /// <param name="key">Key.</param>
        /// <param name="value">Value.</param>
        public static IDisposable Context(String key, String value)
            => Contextually.Relevant.Info(new NameValueCollection { { key, value } });

        /// <summary>
        /// Adds the context to the current relevant information.
        /// </summary>
        /// <param name="keyValuePair">Key value pair.</param>
        public static IDisposable Context((string key, string value) keyValuePair)
            => Contextually.Relevant.Info(
                new NameValueCollection
                {
                    { keyValuePair.key, keyValuePair.value }
                }
            );

        /// <summary>
        /// Adds the context to the current relevant information.
        /// </summary>
        /// <param name="keyValuePair1">Key value pair1.</param>
        /// <param name="keyValuePair2">Key value pair2.</param>
        public static IDisposable Context((string key, string value) keyValuePair1,
                           (string key, string value) keyValuePair2)
            => Contextually.Relevant.Info(
                new NameValueCollection
                {
                    { keyValuePair1.key, keyValuePair1.value },
                    { keyValuePair2.key, keyValuePair2.value }
                }
            );

        /// <summary>
        /// Adds the context to the current relevant information.
        /// </summary>
        /// <param name="keyValuePair1">Key value pair1.</param>
        /// <param name="keyValuePair2">Key value pair2.</param>
        /// <param name="keyValuePair3">Key value pair3.</param>
        public static IDisposable Context((string key, string value) keyValuePair1,
                           (string key, string value) keyValuePair2,
                           (string key, string value) keyValuePair3)
            => Contextually.Relevant.Info(
                new NameValueCollection
                {
                    { keyValuePair1.key, keyValuePair1.value },
                    { keyValuePair2.key, keyValuePair2.value },
                    { keyValuePair3.key, keyValuePair3.value }
                }
            );

        /// <summary>
        /// Adds the context to the current relevant information.
        /// </summary>
        /// <param name="keyValuePairs">Key value pairs.</param>
        public static IDisposable Context(params (string key, string value)[] keyValuePairs)
            => Context((IEnumerable<(string key, string value)>)keyValuePairs);

        /// <summary>
        /// Adds the context to the current relevant information.
        /// </summary>
        /// <param name="keyValuePairs">Key value pairs.</param>
        public static IDisposable Context(IEnumerable<(string key, string value)> keyValuePairs)
        {
            // Pairs are copied into a new collection before being handed to Relevant.Info. An
            // empty sequence gives an empty collection. A null sequence throws
            // NullReferenceException at the foreach.
            var context = new NameValueCollection();

            foreach (var keyValuePair in keyValuePairs)
            {
                var key = keyValuePair.key;
                var value = keyValuePair.value;

                // NameValueCollection.Add appends rather than replaces, so ("a","1") followed by
                // ("a","2") gives one key a whose value reads "1,2".
                context.Add(key, value);
            }

            // Later changes to the caller's sequence don't reach this collection, since it was
            // filled before the call.
            return Contextually.Relevant.Info(context);
        }


        /// <summary>
        /// Adds the context to the current relevant information.
        /// </summary>
        /// <param name="keyValuePair">Key value pair.</param>
        public static IDisposable Context(KeyValuePair<string, string> keyValuePair)
            => Contextually.Relevant.Info(
                new NameValueCollection
                {
                    { keyValuePair.Key, keyValuePair.Value }
                }
            );

        /// <summary>
        /// Adds the context to the current relevant information.
        /// </summary>
        /// <param name="keyValuePair1">Key value pair1.</param>
        /// <param name="keyValuePair2">Key value pair2.</param>
        public static IDisposable Context(KeyValuePair<string, string> keyValuePair1,
                           KeyValuePair<string, string> keyValuePair2)
            => Contextually.Relevant.Info(
                new NameValueCollection
                {
                    { keyValuePair1.Key, keyValuePair1.Value },
                    { keyValuePair2.Key, keyValuePair2.Value }
                }
             );

        /// <summary>
        /// Adds the context to the current relevant information.
        /// </summary>
        /// <param name="keyValuePair1">Key value pair1.</param>
        /// <param name="keyValuePair2">Key value pair2.</param>
        /// <param name="keyValuePair3">Key value pair3.</param>
        public static IDisposable Context(KeyValuePair<string, string> keyValuePair1,
                           KeyValuePair<string, string> keyValuePair2,
                           KeyValuePair<string, string> keyValuePair3)
            => Contextually.Relevant.Info(
                new NameValueCollection
                {
                    { keyValuePair1.Key, keyValuePair1.Value },
                    { keyValuePair2.Key, keyValuePair2.Value },
                    { keyValuePair3.Key, keyValuePair3.Value }
                }
             );

        /// <summary>
        /// Adds the context to the current relevant information.
        /// </summary>
        /// <param name="keyValuePairs">Key value pairs.</param>
        public static IDisposable Context(params KeyValuePair<string, string>[] keyValuePairs)
            => Context((IEnumerable<KeyValuePair<string, string>>)keyValuePairs);

        /// <summary>
        /// Adds the context to the current relevant information.
        /// </summary>
        /// <param name="keyValuePairs">Key value pairs.</param>
        public static IDisposable Context(IEnumerable<KeyValuePair<string, string>> keyValuePairs)
        {
            // Same copying as the tuple overload. Empty input gives an empty collection, and a
            // null sequence throws at the foreach.
            var context = new NameValueCollection();

            foreach (var keyValuePair in keyValuePairs)
            {
                // A duplicate key is merged the same way, so x=1 and x=2 give x="1,2".
                context.Add(keyValuePair.Key, keyValuePair.Value);
            }

            return Contextually.Relevant.Info(context);
        }
    }
}
