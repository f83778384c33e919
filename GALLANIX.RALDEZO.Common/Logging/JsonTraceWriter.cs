/*
 * Posts each log message as JSON over HTTP to one target URI. A single process-wide instance holds
 * the extra JSON fields and headers, and every caller shares them.
 */
using GALLANIX.RALDEZO.Common.Http;
using System;
using System.Collections.Generic;


namespace GALLANIX.RALDEZO.Common.Logging
{
    public sealed class JsonTraceWriter : ITraceWriter
    {
        private static volatile JsonTraceWriter _instance;
        private static readonly object _sLock = new Object();

        public readonly Uri PostTarget;
        public readonly Dictionary<String, String> AdditionalJsonFields = new Dictionary<String, String>();
        public readonly Dictionary<String, String> AdditionalHttpHeaders = new Dictionary<String, String>();
        
        private JsonTraceWriter(Uri postTarget)
        {
            PostTarget = postTarget;
        }

        /// <summary>
        /// Returns null until the Uri overload has created the instance.
        /// </summary>
        public static JsonTraceWriter GetInstance()
        {
            return _instance;
        }

        public static JsonTraceWriter GetInstance(Uri postTarget)
        {
            if (_instance == null)
            {
                lock (_sLock)
                {
                    if (_instance == null)
                    {
                        // Only the first postTarget takes effect, and later ones are ignored.
                        _instance = new JsonTraceWriter(postTarget);                        
                    }
                }
            }
            return _instance;
        }

        public void WriteLine(LogMessage message)
        {
            if (message != null)
            {
                // Null messages are skipped. The body merges the message with AdditionalJsonFields
                // and is sent with a timeout argument of 120000.
                HttpStateless.HttpPostAsync(PostTarget, "application/json", message.ToJson(AdditionalJsonFields), AdditionalHttpHeaders, null, 120000, false);
            }
        }

    }    
}
