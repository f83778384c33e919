/*
 * Asynchronously fetches an OAuth response object or an HTTP Authorization header value; the
 * response type must be a class with a parameterless constructor.
 */
using System.Threading;
using System.Threading.Tasks;

namespace GALLANIX.RALDEZO.Common.Security.OAuth
{
    public interface IOAuthAuthenticationProvider<TOAuthResponse> 
        where TOAuthResponse : class, new()
    {
        Task<TOAuthResponse> GetOAuthResponseAsync(CancellationToken cancellationToken = default(CancellationToken));

        Task<string> GetHttpAuthorizationHeaderValueAsync(CancellationToken cancellationToken = default(CancellationToken));
    }
}
