/*
 * Reads an HttpResponseMessage body as a string asynchronously, taking a cancellation token.
 */
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace GALLANIX.RALDEZO.Common.Net
{
    public interface IHttpMessageResponseWrapper
    {
        Task<string> ReadContentAsStringAsync(HttpResponseMessage response, CancellationToken cancellationToken);
    }
}
