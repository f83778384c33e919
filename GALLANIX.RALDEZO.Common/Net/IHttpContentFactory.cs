/*
 * Builds form-URL-encoded HttpContent from an array of string key/value pairs.
 */
using System.Collections.Generic;
using System.Net.Http;

namespace GALLANIX.RALDEZO.Common.Net
{
    public interface IHttpContentFactory
    {
        HttpContent CreateFormUrlEncodedContent(KeyValuePair<string, string>[] content);
    }
}
