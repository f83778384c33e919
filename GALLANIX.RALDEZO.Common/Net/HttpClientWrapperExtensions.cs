/*
 * Small internal helpers for HTTP content: serializing any object into a JSON body, wrapping
 * key-value pairs as a form-encoded body, and reading a response body as text.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using System.Net.Http.Headers;
using System.Text;

namespace GALLANIX.RALDEZO.Common.Net
{
    internal static class HttpClientWrapperExtensions
    {
        public static HttpContent ToJsonContent(this object value)
        {
            // Serialized with Newtonsoft's default settings; the body is UTF-8 and labelled
            // application/json with a utf-8 charset.
            return new StringContent(JsonConvert.SerializeObject(value), Encoding.UTF8, "application/json");
        }
    }

    internal class HttpContentFactory : IHttpContentFactory
    {
        public HttpContent CreateFormUrlEncodedContent(KeyValuePair<string, string>[] content)
        {
            return new FormUrlEncodedContent(content);
        }
    }

    internal class HttpMessageResponseWrapper : IHttpMessageResponseWrapper
    {
        public async Task<string> ReadContentAsStringAsync(HttpResponseMessage response, CancellationToken cancellationToken)
        {
            // A null response, or a response without content, yields null rather than an empty
            // string, so callers must handle null.
            var content = response?.Content;
            if (content == null)
            {
                return null;
            }

            return await content.ReadAsStringAsync();
        }
    }
}
