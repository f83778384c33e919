using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml.Linq;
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
            var request = (HttpWebRequest)WebRequest.Create(Uri);
            request.Method = "POST";
            request.ContentType = "text/xml";
            request.Timeout = Timeout;
            request.Credentials = Credentials;
            var body = Encoding.UTF8.GetBytes(new XDocument(new XElement(XName.Get("Autodiscover", RequestSchema),
                new XElement(XName.Get("Request", RequestSchema),
                    new XElement(XName.Get("EMailAddress", RequestSchema), Email),
                    new XElement(XName.Get("AcceptableResponseSchema", RequestSchema), ResponseSchema)))).ToString());
            using (var stream = request.GetRequestStream())
            {
                stream.Write(body, 0, body.Length);
            }

            using (var response = (HttpWebResponse)request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                Response = Parse(reader.ReadToEnd(), (int)response.StatusCode);
            }

            if (Response.ResponseType != GALLANIX.Common.Types.Interfaces.ResponseTypeEnum.OK)
            {
                throw new Exception(Response.ToString(), Response.ResponseException);
            }
        }

        /// <summary>
        /// Reads an Outlook autodiscover answer (response schema 2006a). An error answer throws.
        /// </summary>
        public static AutodiscoverResponse Parse(string responseString, int httpCode)
        {
            var xml = XDocument.Parse(responseString);
            Func<XContainer, string, XElement> child = (parent, name) => parent?.Elements().FirstOrDefault(e => e.Name.LocalName == name);
            Func<XContainer, string, string> text = (parent, name) => child(parent, name)?.Value;

            var error = xml.Descendants().FirstOrDefault(e => e.Name.LocalName == "Error");
            if (error != null)
            {
                throw new Exception(string.Format("Autodiscover error {0}: {1}", text(error, "ErrorCode"), text(error, "Message")));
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
                text(account, "RedirectUrl") ?? text(account, "RedirectAddr"),
                responseString,
                httpCode);
        }
    }
}
