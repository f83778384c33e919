/*
 * Hands out IHttpClient instances, each wrapping a new HttpClient that the returned wrapper then
 * owns and disposes. The overloads differ only in how that client is prepared: as is, on a
 * supplied message handler, with a Basic Authorization header, or with a base address.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;

namespace GALLANIX.RALDEZO.Common.Net
{
    /// <summary>
    /// This exists to make the HttpClient more testable
    /// </summary>
    public class HttpClientFactory : IHttpClientFactory
    {
        public IHttpClient Create()
        {
            return new HttpClientWrapper(new HttpClient());
        }

        public IHttpClient Create(HttpMessageHandler httpMessageHandler)
        {
            return new HttpClientWrapper(new HttpClient(httpMessageHandler));
        }

        public IHttpClient Create(string username, string password)
        {
            var httpClient = new HttpClient();

            // Credentials are joined as "user:password" and Base64-encoded; for example "u" and
            // "p" give "dTpw". Encoding.ASCII turns any non-ASCII character into '?' before
            // encoding.
            var authData = Encoding.ASCII.GetBytes(username + ":" + password);

            httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue(
                "Basic",
                (System.Convert.ToBase64String(authData)));

            return new HttpClientWrapper(httpClient);
        }

        public IHttpClient Create(System.Uri uri)
        {
            var httpClient = new HttpClient();
            httpClient.BaseAddress = uri;

            return new HttpClientWrapper(httpClient);
        }
    }
}
