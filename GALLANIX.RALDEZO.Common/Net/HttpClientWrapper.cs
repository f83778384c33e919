/*
 * Wraps one HttpClient behind IHttpClient and sends every request through ExecuteWithRetries,
 * which repeats it on a non-success status when AutoRetry is set. Because a request may go out
 * several times, each operation builds its content inside the delegate. Caller-supplied content is
 * instead buffered once and copied for each attempt. BaseAddress, DefaultRequestHeaders and
 * Timeout pass straight through to the wrapped client, and Dispose disposes it.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace GALLANIX.RALDEZO.Common.Net
{
    public class HttpClientWrapper : IHttpClient, IDisposable
    {
        private readonly HttpClient _httpClient;
        /// <summary>
        /// Off by default, so a new wrapper sends each request once and returns whatever status
        /// came back.
        /// </summary>
        public bool AutoRetry { get; set; }

        public HttpClientWrapper(HttpClient httpClient)
        {
            _httpClient = httpClient;
        }

        public Uri BaseAddress
        {
            get { return _httpClient.BaseAddress; }
            set { _httpClient.BaseAddress = value; }
        }

        public HttpRequestHeaders DefaultRequestHeaders
        {
            get { return _httpClient.DefaultRequestHeaders; }
        }

        public TimeSpan Timeout
        {
            get { return _httpClient.Timeout;  }
            set { _httpClient.Timeout = value;  }
        }

        /// <summary>
        /// Retries only on a non-success status code; an exception thrown by func propagates at
        /// once with no retry. After all attempts fail, the last failed response is returned, not
        /// thrown. Cancelling the token ends the send or the delay with an exception.
        /// </summary>
        private async Task<HttpResponseMessage> ExecuteWithRetries(Func<Task<HttpResponseMessage>> func, CancellationToken cancellationToken)
        {
            var httpResponseMessage = await func();

            if (httpResponseMessage.IsSuccessStatusCode || !AutoRetry)
                return httpResponseMessage;

            // attempts starts at 1 for the call already made. The post-increment test passes for
            // values 1 to 5, so there are at most five retries and six calls in all. Each retry
            // waits 10 seconds first, 50 seconds of waiting in the worst case.
            var attempts = 1;
            var maxAttempts = 6;
            var delay = TimeSpan.FromSeconds(10);
            while (attempts++ < maxAttempts)
            {
                await Task.Delay(delay, cancellationToken);

                httpResponseMessage = await func();
                if (httpResponseMessage.IsSuccessStatusCode)
                    return httpResponseMessage;
            }

            return httpResponseMessage;
        }

        public Task<HttpResponseMessage> PostAsJsonAsync(string requestUri, object value, CancellationToken cancellationToken)
        {
            // The lambda serializes value on every call, so each retry sends fresh content instead
            // of reusing content already sent.
            return ExecuteWithRetries(() => _httpClient.PostAsync(requestUri, value.ToJsonContent(), cancellationToken), cancellationToken);
        }

        public async Task<HttpResponseMessage> PostAsAsync(string requestUri, HttpContent content, CancellationToken cancellationToken)
        {
            // Without retries, or with no body, the caller's content is sent once as it is.
            if (content == null || !AutoRetry)
                return await ExecuteWithRetries(() => _httpClient.PostAsync(requestUri, content, cancellationToken), cancellationToken);
            // The body is read into memory once and its headers kept, so each attempt can post a
            // new ByteArrayContent with the same bytes and the same headers, such as Content-Type.
            var bytes = await content.ReadAsByteArrayAsync();
            var headers = content.Headers;
            return await ExecuteWithRetries(() => _httpClient.PostAsync(requestUri, CopyContent(bytes, headers), cancellationToken), cancellationToken);
        }

        private static HttpContent CopyContent(byte[] bytes, HttpContentHeaders headers)
        {
            var copy = new ByteArrayContent(bytes);
            foreach (var header in headers)
                copy.Headers.TryAddWithoutValidation(header.Key, header.Value);
            return copy;
        }

        public Task<HttpResponseMessage> PutAsJsonAsync(string requestUri, object value, CancellationToken cancellationToken)
        {
            return ExecuteWithRetries(() => _httpClient.PutAsync(requestUri, value.ToJsonContent(), cancellationToken), cancellationToken);
        }

        public Task<HttpResponseMessage> GetAsync(string requestUri, CancellationToken cancellationToken)
        {
            return ExecuteWithRetries(() => _httpClient.GetAsync(requestUri, cancellationToken), cancellationToken);
        }

        public void Dispose()
        {
            // The wrapper owns the client passed to its constructor, so disposing the wrapper
            // disposes that client.
            _httpClient?.Dispose();
        }

        public Task<HttpResponseMessage> DeleteAsync(string requestUri, CancellationToken cancellationToken)
        {
            return ExecuteWithRetries(() => _httpClient.DeleteAsync(requestUri, cancellationToken), cancellationToken);
        }
    }
}
