using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace GALLANIX.RALDEZO.Common.Net
{
    /// <summary>
    /// Wrapper over an HTTP client, kept behind an interface so calls can be replaced in tests.
    /// Every request method takes a cancellation token and returns the raw HttpResponseMessage. A
    /// response with an error status is still a response, so callers must check the status
    /// themselves. Each returned message is disposable and should be disposed once read.
    /// BaseAddress, DefaultRequestHeaders and Timeout apply to every later request on the same
    /// instance. Set them before the first send instead of changing them between calls from several
    /// threads. A relative requestUri is joined to BaseAddress. PostAsJsonAsync and PutAsJsonAsync
    /// serialize the value for you, while PostAsAsync sends content you have already built.
    /// AutoRetry switches retrying on or off. If it is on, a request that is not idempotent, such
    /// as a POST, may reach the server more than once.
    /// </summary>
    public interface IHttpClient : IDisposable
    {
        /// <summary>
        /// Gets or sets the base address used when sending requests.
        /// </summary>
        Uri BaseAddress { get; set; }
        /// <summary>
        /// Gets the headers that should be sent with each request.
        /// </summary>
        HttpRequestHeaders DefaultRequestHeaders { get; }
        /// <summary>
        /// Gets or sets the time to wait before a request times out.
        /// </summary>
        TimeSpan Timeout { get; set; }
        /// <summary>
        /// Gets or sets whether failed requests are retried.
        /// </summary>
        bool AutoRetry { get; set; }
        /// <summary>
        /// Sends a POST request as an asynchronous operation.
        /// </summary>
        /// <returns>
        /// Returns <see cref="Task{TResult}"/> The task object representing the asynchronous operation.
        /// </returns>
        /// <param name="requestUri">The Request URI the request is sent to.</param>
        /// <param name="value">The HTTP request content sent to the server.</param>
        /// <param name="cancellationToken">The cancellation token to cancel the operation.</param>
        Task<HttpResponseMessage> PostAsJsonAsync(string requestUri, object value, CancellationToken cancellationToken);

        /// <summary>
        /// Sends a POST request as an asynchronous operation to the specified Uri.
        /// </summary>
        /// <returns>
        /// Returns <see cref="Task{TResult}"/> The task object representing the asynchronous operation.
        /// </returns>
        /// <para>
        /// The task object representing the asynchronous operation.
        /// </para>
        /// <param name="requestUri">The URI the request is sent to.</param>
        /// <param name="content">The HTTP request content sent to the server.</param>
        /// <param name="cancellationToken">The cancellation token to cancel the operation.</param>
        Task<HttpResponseMessage> PostAsAsync(string requestUri, HttpContent content, CancellationToken cancellationToken);

        /// <summary>
        /// Sends a PUT request as an asynchronous operation.
        /// </summary>
        /// <returns>
        /// Returns <see cref="Task{TResult}"/> The task object representing the asynchronous operation.
        /// </returns>
        /// <param name="requestUri">The Request URI the request is sent to.</param>
        /// <param name="value">The HTTP request content sent to the server.</param>
        /// <param name="cancellationToken">The cancellation token to cancel the operation.</param>
        Task<HttpResponseMessage> PutAsJsonAsync(string requestUri, object value, CancellationToken cancellationToken);

        /// <summary>
        /// Sends a GET request as an asynchronous operation.
        /// </summary>
        /// <returns>
        /// Returns <see cref="Task{HttpResponseMessage}"/> The task object representing the asynchronous operation.
        /// </returns>
        /// <param name="requestUri">The Request URI the request is sent to.</param>
        /// <param name="cancellationToken">The cancellation token to cancel the operation.</param>
        Task<HttpResponseMessage> GetAsync(string requestUri, CancellationToken cancellationToken);

        /// <summary>
        /// Sends a DELETE request as an asynchronous operation.
        /// </summary>
        /// <returns>
        /// Returns <see cref="Task{HttpResponseMessage}"/> The task object representing the asynchronous operation.
        /// </returns>
        /// <param name="requestUri">The Request URI the request is sent to.</param>
        /// <param name="cancellationToken">The cancellation token to cancel the operation.</param>
        Task<HttpResponseMessage> DeleteAsync(string requestUri, CancellationToken cancellationToken);
    }
}
