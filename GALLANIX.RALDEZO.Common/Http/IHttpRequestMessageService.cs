using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;

namespace GALLANIX.RALDEZO.Common.Http
{
	/// <summary>
	/// Exposes request parts through an interface so they can be replaced in tests.
	/// </summary>
	public interface IHttpRequestMessageService
	{
		Uri								GetUri(HttpRequestMessage request);
		HttpContent						GetContent(HttpRequestMessage request);
		HttpRequestHeaders				GetHeaders(HttpRequestMessage request);
		HttpMethod						GetMethod(HttpRequestMessage request);
		IDictionary<string, object>		GetProperties(HttpRequestMessage request);
		Version							GetVersion(HttpRequestMessage request);
	}
}
