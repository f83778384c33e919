using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace GALLANIX.RALDEZO.Common.Http
{
    /// <summary>
    /// One-off HTTP requests that keep no session state between calls.
    /// </summary>
    public static class HttpStateless
    {
        private static readonly HttpClient Client = new HttpClient(new HttpClientHandler { UseCookies = false }) { Timeout = Timeout.InfiniteTimeSpan };

        /// <summary>
        /// Posts body with the given content type and headers and returns the response text, or
        /// null on a failure status, a timeout (ms, 0 for none) or a network error: the JSON trace
        /// writer posts and forgets, and LogManager ends the process on an unobserved failed task.
        /// </summary>
        public static async Task<string> HttpPostAsync(Uri target, string contentType, string body, Dictionary<string, string> headers = null,
            NetworkCredential credentials = null, int timeout = 100000, bool fakeAgent = false)
        {
            using (var request = new HttpRequestMessage(HttpMethod.Post, target) { Content = new StringContent(body ?? string.Empty, Encoding.UTF8) })
            using (var cancel = timeout > 0 ? new CancellationTokenSource(timeout) : new CancellationTokenSource())
            {
                request.Content.Headers.ContentType = System.Net.Http.Headers.MediaTypeHeaderValue.Parse(contentType);
                if (headers != null)
                {
                    foreach (var header in headers)
                    {
                        request.Headers.TryAddWithoutValidation(header.Key, header.Value);
                    }
                }

                if (credentials != null)
                {
                    request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Basic",
                        Convert.ToBase64String(Encoding.UTF8.GetBytes(credentials.UserName + ":" + credentials.Password)));
                }

                if (fakeAgent)
                {
                    request.Headers.TryAddWithoutValidation("User-Agent", HttpSession.BrowserUserAgent);
                }

                try
                {
                    using (var response = await Client.SendAsync(request, cancel.Token).ConfigureAwait(false))
                    {
                        response.EnsureSuccessStatusCode();
                        return await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    }
                }
                catch (Exception ex) when (ex is HttpRequestException || ex is OperationCanceledException)
                {
                    return null;
                }
            }
        }
    }
}
