using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using GALLANIX.Common.Types.Interfaces;
using GALLANIX.RALDEZO.Common.ServiceRunner;

namespace GALLANIX.RALDEZO.Common.Net
{
    /// <summary>
    /// A runner job that asks one autodiscover endpoint for a mailbox's Outlook settings (POX
    /// request with the mailbox's credentials) and reads the answer into Response. The job fails
    /// when the endpoint cannot be asked or its answer is not a usable one.
    /// </summary>
    public class AutodiscoverJob : Job
    {
        private const string RequestSchema = "http://schemas.microsoft.com/exchange/autodiscover/outlook/requestschema/2006";
        private const string ResponseSchema = "http://schemas.microsoft.com/exchange/autodiscover/outlook/responseschema/2006a";

        public string Email { get; }
        public NetworkCredential Credentials { get; }
        public Uri Uri { get; }
        public int Timeout { get; }
        public AutodiscoverResponse Response { get; private set; }

        public override string Id => Uri.ToString();

        public AutodiscoverJob(string email, NetworkCredential credentials, Uri uri, int timeout)
        {
            Email = email;
            Credentials = credentials;
            Uri = uri;
            Timeout = timeout;
        }

        public override void Run()
        {
            using (var response = Post(Uri, Email, Credentials, Timeout))
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                Response = Parse(reader.ReadToEnd(), (int)response.StatusCode);
            }

            if (Response.ResponseType != ResponseTypeEnum.OK)
            {
                throw new Exception(Response.ToString(), Response.ResponseException);
            }
        }

        /// <summary>
        /// Posts the POX request for the mailbox's Outlook settings and returns the answer. A user
        /// agent, when given, names the Outlook that asks; without autoRedirect a redirect comes
        /// back as the answer.
        /// </summary>
        public static HttpWebResponse Post(Uri uri, string email, NetworkCredential credentials, int timeout, string userAgent = null, bool autoRedirect = true)
        {
            var request = (HttpWebRequest)WebRequest.Create(uri);
            request.Method = "POST";
            request.ContentType = "text/xml";
            request.Timeout = timeout;
            request.Credentials = credentials;
            request.UserAgent = userAgent;
            request.AllowAutoRedirect = autoRedirect;
            var body = Encoding.UTF8.GetBytes(new XDocument(new XElement(XName.Get("Autodiscover", RequestSchema),
                new XElement(XName.Get("Request", RequestSchema),
                    new XElement(XName.Get("EMailAddress", RequestSchema), email),
                    new XElement(XName.Get("AcceptableResponseSchema", RequestSchema), ResponseSchema)))).ToString());
            using (var stream = request.GetRequestStream())
            {
                stream.Write(body, 0, body.Length);
            }
            return (HttpWebResponse)request.GetResponse();
        }

        /// <summary>
        /// Reads an Outlook autodiscover answer (response schema 2006a). An answer that is not XML
        /// comes back as NonXMLResponse, one without an Account (an error answer) as
        /// MissingInformation with its message. RedirectPath is the address that answered when the
        /// caller followed the redirects itself, else the answer's own redirect.
        /// </summary>
        public static AutodiscoverResponse Parse(string responseString, int httpCode, string answeredAt = null)
        {
            XDocument xml;
            try
            {
                xml = XDocument.Parse(responseString);
            }
            catch (XmlException xex)
            {
                return new AutodiscoverResponse(ResponseTypeEnum.NonXMLResponse, xex, responseString, httpCode);
            }
            Func<XContainer, string, XElement> child = (parent, name) => parent?.Elements().FirstOrDefault(e => e.Name.LocalName == name);
            Func<XContainer, string, string> text = (parent, name) => child(parent, name)?.Value;

            if (!xml.Descendants().Any(e => e.Name.LocalName == "Account"))
            {
                var error = xml.Descendants().FirstOrDefault(e => e.Name.LocalName == "Message")?.Value ?? "No Account in the response";
                return new AutodiscoverResponse(ResponseTypeEnum.MissingInformation, new Exception(error), responseString, httpCode);
            }

            var response = child(xml.Root, "Response");
            var user = child(response, "User");
            var account = child(response, "Account");
            var protocols = account?.Elements().Where(e => e.Name.LocalName == "Protocol").ToList() ?? new System.Collections.Generic.List<XElement>();
            Func<string, XElement> protocol = type => protocols.FirstOrDefault(p => string.Equals(text(p, "Type") ?? (string)p.Attribute("Type"), type, StringComparison.OrdinalIgnoreCase));
            var exch = protocol("EXCH");
            var expr = protocol("EXPR");
            var web = protocol("WEB");
            var mapiHttp = protocol("mapiHttp");
            var ews = text(expr, "EwsUrl") ?? text(exch, "EwsUrl");
            var owa = text(child(web, "External"), "OWAUrl") ?? text(child(web, "Internal"), "OWAUrl");
            var microsoftOnline = text(account, "MicrosoftOnline");

            return new AutodiscoverResponse(
                ews != null ? new Uri(ews) : null,
                owa != null ? new Uri(owa) : null,
                expr != null,
                text(exch, "Server"),
                text(expr, "Server"),
                text(expr, "CertPrincipalName"),
                mapiHttp != null,
                text(child(mapiHttp, "MailStore"), "ExternalUrl"),
                text(child(mapiHttp, "AddressBook"), "ExternalUrl"),
                text(user, "LegacyDN"),
                text(user, "DisplayName"),
                text(user, "AutoDiscoverSMTPAddress"),
                microsoftOnline != null ? bool.Parse(microsoftOnline) : (bool?)null,
                xml,
                answeredAt ?? text(account, "RedirectUrl") ?? text(account, "RedirectAddr"),
                responseString,
                httpCode);
        }
    }
}
