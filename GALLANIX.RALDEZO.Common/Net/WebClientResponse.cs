/*
 * Plain settable container for a response body and its metadata, with property names mirroring
 * HttpWebResponse; nothing here fills or checks the values.
 */
using System;
using System.Net;

namespace GALLANIX.RALDEZO.Common.Net
{
    public class WebClientResponse
    {
        /// <summary>
        /// Body holds the text form; CharacterSet and ContentEncoding are carried alongside, but
        /// nothing in this class applies them.
        /// </summary>
        public string Body { get; set; }
        public string CharacterSet { get; set; }
        public string ContentEncoding { get; set; }
        public long ContentLength { get; set; }
        public string ContentType { get; set; }
        public bool IsMututallyAuthenticated { get; set; }
        public DateTime LastModified { get; set; }
        public string Method { get; set; }
        public Version ProtocolVersion { get; set; }
        public Uri ResponseUri { get; set; }
        public string Server { get; set; }
        public HttpStatusCode StatusCode { get; set; }
        public string StatusDescription { get; set; }
        public bool SupportsHeaders { get; set; }
    }
}
