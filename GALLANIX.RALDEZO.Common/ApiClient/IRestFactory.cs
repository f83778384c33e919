using RestSharp;

namespace GALLANIX.RALDEZO.Common.ApiClient
{
    /// <summary>
    /// Creates RestSharp clients and requests, with or without a base address or resource path.
    /// </summary>
    public interface IRestFactory
    {
        IRestClient CreateClient();
        IRestClient CreateClient(string baseUri);
        IRestRequest CreateRequest(Method method);
        IRestRequest CreateRequest(string resourcePath, Method method);
    }
}
