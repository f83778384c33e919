/*
 * Creates IHttpClient instances with no arguments, from an HttpMessageHandler, from a username and
 * password, or from a Uri.
 */
using System;
using System.Net.Http;

namespace GALLANIX.RALDEZO.Common.Net
{
    public interface IHttpClientFactory
    {
        IHttpClient Create();
        IHttpClient Create(HttpMessageHandler httpMessageHandler);
        IHttpClient Create(string username, string password);
        IHttpClient Create(Uri uri);
    }
}
