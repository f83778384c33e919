using System;
using System.Collections.Generic;
using System.Net;

namespace GALLANIX.RALDEZO.Common.Http
{
    /// <summary>
    /// Requests against one site that share its cookies, like a browser session.
    /// </summary>
    public class HttpSession
    {
        public const string BrowserUserAgent = "Mozilla/5.0 (Windows NT 10.0; Win64; x64) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/120.0 Safari/537.36";

        public Uri BaseUri { get; protected set; }

        /// <summary>
        /// Send a browser's User-Agent instead of none.
        /// </summary>
        public bool FakeAgent { get; protected set; }

        public bool AutoRedirect { get; protected set; }

        public CookieContainer Cookies { get; } = new CookieContainer();

        public HttpSession(Uri baseUri, bool fakeAgent = false, bool autoRedirect = true)
        {
            Guard.ArgumentNotNull(baseUri, nameof(baseUri));
            BaseUri = baseUri;
            FakeAgent = fakeAgent;
            AutoRedirect = autoRedirect;
        }

        /// <summary>
        /// A request for path (relative to BaseUri) carrying the session's cookies and the given
        /// headers; a timeout of 0 keeps the default.
        /// </summary>
        public virtual HttpWebRequest CreateRequest(string path, Dictionary<string, string> headers = null, int timeout = 0)
        {
            var request = (HttpWebRequest)WebRequest.Create(new Uri(BaseUri, path));
            request.CookieContainer = Cookies;
            request.AllowAutoRedirect = AutoRedirect;
            if (FakeAgent)
            {
                request.UserAgent = BrowserUserAgent;
            }

            if (headers != null)
            {
                foreach (var header in headers)
                {
                    request.Headers[header.Key] = header.Value;
                }
            }

            if (timeout > 0)
            {
                request.Timeout = timeout;
            }

            return request;
        }
    }
}
