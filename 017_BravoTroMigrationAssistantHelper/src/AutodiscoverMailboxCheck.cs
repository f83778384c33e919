using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using GALLANIX.Common.Types.Interfaces;
using GALLANIX.RALDEZO.Common.Net;

namespace BravoTro.MigrationAssistant.Helpers
{
    /// <summary>
    /// Asks one autodiscover address for a mailbox's Outlook settings (the POX request Outlook
    /// sends), signing in with the given user and password, and reads the answer into an
    /// AutodiscoverResponse.
    /// </summary>
    public class AutodiscoverMailboxCheck
    {
        private const string RequestSchema = "http://schemas.microsoft.com/exchange/autodiscover/outlook/requestschema/2006";
        private const string ResponseSchema = "http://schemas.microsoft.com/exchange/autodiscover/outlook/responseschema/2006a";
        private const int MaxRedirects = 10;

        private readonly string _emailAddress;
        private readonly string _userName;
        private readonly string _password;
        private readonly Uri _autodiscoverUri;
        private readonly string _outlookVersion;

        /// <summary>
        /// A bare host gets the standard /autodiscover/autodiscover.xml path.
        /// </summary>
        public AutodiscoverMailboxCheck(string emailAddress, string userName, string password, Uri autodiscoverUri, string outlookVersion)
        {
            _emailAddress = emailAddress;
            _userName = userName;
            _password = password;
            _autodiscoverUri = autodiscoverUri.AbsolutePath == "/" ? new Uri(autodiscoverUri, "/autodiscover/autodiscover.xml") : autodiscoverUri;
            _outlookVersion = outlookVersion;
        }

        /// <summary>
        /// Follows redirects (HTTP and redirectUrl/redirectAddr answers) up to ten times. Timeouts,
        /// 408 and 503 come back as Retry, 401 as AuthenticationException; each step is noted in
        /// log when one is given.
        /// </summary>
        public AutodiscoverResponse GetAutodiscoverResponse(int timeout, StringBuilder log = null)
        {
            var uri = _autodiscoverUri;
            var email = _emailAddress;
            for (int hop = 0; hop <= MaxRedirects; hop++)
            {
                log?.AppendLine(string.Format("POST {0} for {1}", uri, email));
                string body;
                int httpCode;
                string location;
                try
                {
                    body = Post(uri, email, timeout, out httpCode, out location);
                }
                catch (WebException wex)
                {
                    var code = (int?)(wex.Response as HttpWebResponse)?.StatusCode ?? 0;
                    log?.AppendLine(string.Format("{0} ({1}): {2}", wex.Status, code, wex.Message));
                    var type = code == 401 ? ResponseTypeEnum.AuthenticationException
                        : (wex.Status == WebExceptionStatus.Timeout || code == 408 || code == 503) ? ResponseTypeEnum.Retry
                        : ResponseTypeEnum.WebException;
                    return new AutodiscoverResponse(type, wex, ReadBody(wex.Response), code);
                }

                if (location != null)
                {
                    uri = new Uri(uri, location);
                    continue;
                }

                XDocument xml;
                try
                {
                    xml = XDocument.Parse(body);
                }
                catch (XmlException xex)
                {
                    log?.AppendLine("Not XML: " + xex.Message);
                    return new AutodiscoverResponse(ResponseTypeEnum.NonXMLResponse, xex, body, httpCode);
                }

                var account = xml.Descendants().FirstOrDefault(e => e.Name.LocalName == "Account");
                if (account == null)
                {
                    var error = xml.Descendants().FirstOrDefault(e => e.Name.LocalName == "Message")?.Value ?? "No Account in the response";
                    log?.AppendLine(error);
                    return new AutodiscoverResponse(ResponseTypeEnum.MissingInformation, new Exception(error), body, httpCode);
                }

                var action = Value(account, "Action");
                if (action == "redirectUrl")
                {
                    uri = new Uri(Value(account, "RedirectUrl"));
                    continue;
                }
                if (action == "redirectAddr")
                {
                    email = Value(account, "RedirectAddr");
                    continue;
                }
                return Read(xml, account, uri, body, httpCode);
            }

            return new AutodiscoverResponse(ResponseTypeEnum.Other, new Exception("Too many autodiscover redirects"), string.Empty);
        }

        private string Post(Uri uri, string email, int timeout, out int httpCode, out string location)
        {
            var request = (HttpWebRequest)WebRequest.Create(uri);
            request.Method = "POST";
            request.ContentType = "text/xml; charset=utf-8";
            request.UserAgent = string.Format("Microsoft Office/{0} (Windows NT; Microsoft Outlook {0})", _outlookVersion);
            request.Credentials = new NetworkCredential(_userName, _password);
            request.AllowAutoRedirect = false;
            request.Timeout = timeout;

            var content = new XDocument(new XElement(XName.Get("Autodiscover", RequestSchema),
                new XElement(XName.Get("Request", RequestSchema),
                    new XElement(XName.Get("EMailAddress", RequestSchema), email),
                    new XElement(XName.Get("AcceptableResponseSchema", RequestSchema), ResponseSchema))));
            var bytes = Encoding.UTF8.GetBytes(content.ToString());
            using (var stream = request.GetRequestStream())
            {
                stream.Write(bytes, 0, bytes.Length);
            }

            using (var response = (HttpWebResponse)request.GetResponse())
            {
                httpCode = (int)response.StatusCode;
                location = httpCode >= 300 && httpCode < 400 ? response.Headers[HttpResponseHeader.Location] : null;
                return ReadBody(response);
            }
        }

        private static string ReadBody(WebResponse response)
        {
            if (response == null)
            {
                return string.Empty;
            }
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                return reader.ReadToEnd();
            }
        }

        private static string Value(XElement parent, string name)
        {
            return parent?.Elements().FirstOrDefault(e => e.Name.LocalName == name)?.Value;
        }

        private static XElement Protocol(XElement account, string type)
        {
            return account.Elements().Where(e => e.Name.LocalName == "Protocol")
                .FirstOrDefault(p => string.Equals(Value(p, "Type") ?? (string)p.Attribute("Type"), type, StringComparison.OrdinalIgnoreCase));
        }

        private static Uri ToUri(string value)
        {
            Uri uri;
            return Uri.TryCreate(value, UriKind.Absolute, out uri) ? uri : null;
        }

        private static AutodiscoverResponse Read(XDocument xml, XElement account, Uri uri, string body, int httpCode)
        {
            var user = xml.Descendants().FirstOrDefault(e => e.Name.LocalName == "User");
            var exch = Protocol(account, "EXCH");
            var expr = Protocol(account, "EXPR");
            var web = Protocol(account, "WEB");
            var mapiHttp = Protocol(account, "mapiHttp");
            var mailStore = mapiHttp?.Elements().FirstOrDefault(e => e.Name.LocalName == "MailStore");
            var addressBook = mapiHttp?.Elements().FirstOrDefault(e => e.Name.LocalName == "AddressBook");
            bool online;
            var microsoftOnline = bool.TryParse(Value(account, "MicrosoftOnline"), out online) ? online : (bool?)null;
            var owa = web?.Descendants().FirstOrDefault(e => e.Name.LocalName == "OWAUrl")?.Value ?? Value(expr, "OWAUrl");

            return new AutodiscoverResponse(
                ToUri(Value(exch, "EwsUrl") ?? Value(expr, "EwsUrl")),
                ToUri(owa),
                expr != null,
                Value(exch, "Server") ?? Value(expr, "Server"),
                Value(expr, "Server"),
                Value(expr, "CertPrincipalName") ?? Value(exch, "CertPrincipalName"),
                mapiHttp != null,
                Value(mailStore, "ExternalUrl"),
                Value(addressBook, "ExternalUrl"),
                Value(user, "LegacyDN"),
                Value(user, "DisplayName"),
                Value(user, "AutoDiscoverSMTPAddress"),
                microsoftOnline,
                xml,
                uri.ToString(),
                body,
                httpCode);
        }
    }
}
