using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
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

                var response = AutodiscoverJob.Parse(body, httpCode, uri.ToString());
                var account = response.XMLDoc?.Descendants().FirstOrDefault(e => e.Name.LocalName == "Account");
                if (account == null)
                {
                    // Not XML, or an answer without an Account (an error).
                    log?.AppendLine(response.ResponseException.Message);
                    return response;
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
                return response;
            }

            return new AutodiscoverResponse(ResponseTypeEnum.Other, new Exception("Too many autodiscover redirects"), string.Empty);
        }

        private string Post(Uri uri, string email, int timeout, out int httpCode, out string location)
        {
            var userAgent = string.Format("Microsoft Office/{0} (Windows NT; Microsoft Outlook {0})", _outlookVersion);
            using (var response = AutodiscoverJob.Post(uri, email, new NetworkCredential(_userName, _password), timeout, userAgent, false))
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
    }
}
