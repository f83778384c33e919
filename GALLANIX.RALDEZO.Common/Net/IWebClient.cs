/*
 * Sends a request to a URL, or uploads bytes or a string to it, and returns a WebClientResponse;
 * an optional callback receives the HttpWebRequest so the caller can adjust it.
 */
using System.Net;
using System.Threading.Tasks;

namespace GALLANIX.RALDEZO.Common.Net
{
    public interface IWebClient
    {
        Task<WebClientResponse> MakeHttpRequestAsync(string url, System.Action<HttpWebRequest> modifyWebRequest = null);
        Task<WebClientResponse> UploadAsync(string url, byte[] bytes, System.Action<HttpWebRequest> modifyWebRequest = null);
        Task<WebClientResponse> UploadAsync(string url, string data, System.Action<HttpWebRequest> modifyWebRequest = null);
    }
}
