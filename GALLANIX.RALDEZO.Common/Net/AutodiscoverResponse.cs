/*
 * Holds the outcome of one Autodiscover lookup. On success it carries the endpoints and connection
 * settings read from the answer; on failure it carries a failure category, its exception, the raw
 * response text and the HTTP code. Three constructors cover these cases, and the richest one
 * checks its own inputs and marks itself Unsupported when required settings are absent.
 * GetHttpStatusCode turns the stored ResponseType, and for network failures the stored exception,
 * into an HttpStatusCode. ToString builds an error summary from that code, the exception message
 * and the actual HTTP code. Every property is set only in the constructors.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Xml.Linq;
using GALLANIX.Common.Types.Interfaces;

namespace GALLANIX.RALDEZO.Common.Net
{
    /// <summary>
    /// Response -> Exception / (EWSURI, OWAURI), and ResposeString, HttpCode.
    /// </summary>
    public class AutodiscoverResponse : IAutodiscoverResponse
    {
        public Uri EWSUri { get; private set; }
        public Uri OWAUri { get; private set; }
        /// <summary>
        /// Nullable and left null by the first two constructors, so null means the answer did not
        /// report it, not false.
        /// </summary>
        public bool? MicrosoftOnline { get; private set; }
        public bool IncludesMAPIHTTP { get; private set; }
        public string MailStoreExternalUrl { get; private set; }
        public string AddressBookExternalUrl { get; private set; }
        public string LegacyDN { get; private set; }
        public string DisplayName { get; private set; }
        public string AutodiscoverSMTPAddress { get; private set; }
        public bool IncludesRPCOverHTTP { get; private set; }
        public string CertPrinName { get; private set; }
        public string Server { get; private set; }
        public string Proxy { get; private set; }
        public XDocument XMLDoc { get; private set; }
        public string RedirectPath { get; private set; }
        public ResponseTypeEnum ResponseType { get; private set; }
        /// <summary>
        /// Null after the second constructor and after a third constructor whose checks all pass;
        /// the first constructor stores whatever the caller passes, including null.
        /// </summary>
        public Exception ResponseException { get; private set; }
        public string ResponseString { get; private set; }
        /// <summary>
        /// Defaults to 0 when the caller gives no code, and ToString then appends " ((0))" to a
        /// failure message.
        /// </summary>
        public int ActualHttpCode { get; private set; }

        /// <summary>
        /// Failure constructor: despite the parameter name, any ResponseTypeEnum value is stored as
        /// given. Every endpoint and setting property keeps its default (null or false), so
        /// consumers must check ResponseType before reading them.
        /// </summary>
        public AutodiscoverResponse(ResponseTypeEnum exceptionType, Exception responseException, string responseString, int httpCode = 0)
        {
            ResponseType = exceptionType;
            ResponseException = responseException;
            ResponseString = responseString;
            ActualHttpCode = httpCode;
        }

        /// <summary>
        /// Success constructor for answers with RPC over HTTP data only. ResponseType is always OK
        /// and no field is checked, so an empty server or proxy is accepted here, unlike in the
        /// full constructor. MAPI/HTTP is marked absent and RPC over HTTP present, the MAPI/HTTP
        /// and identity strings become empty rather than null, and MicrosoftOnline stays null.
        /// </summary>
        public AutodiscoverResponse(Uri ewsUri, Uri owaUri, string exchServer, string exprServer, string certPrinName, XDocument xml, string redirectPath, string responseString, int httpCode = 0)
        {
            EWSUri = ewsUri;
            OWAUri = owaUri;
            IncludesMAPIHTTP = false;
            AddressBookExternalUrl = string.Empty;
            MailStoreExternalUrl = string.Empty;
            DisplayName = string.Empty;
            AutodiscoverSMTPAddress = string.Empty;
            LegacyDN = string.Empty;
            IncludesRPCOverHTTP = true;
            CertPrinName = certPrinName;
            Server = exchServer;
            Proxy = exprServer;
            XMLDoc = xml;
            RedirectPath = redirectPath;
            ResponseType = ResponseTypeEnum.OK;
            ResponseString = responseString;
            ActualHttpCode = httpCode;
        }

        public AutodiscoverResponse(
                Uri ewsUri,
                Uri owaUri,
                bool includesRpcOverHttp,
                string exchServer,
                string exprServer,
                string certPrinName,
                bool includesMapiHttp,
                string mailstoreUrl,
                string addressbookUrl,
                string legacyDN,
                string displayName,
                string autodiscoverSmtpAddress,
                bool? microsoftOnline,
                XDocument xml,
                string redirectPath,
                string responseString,
                int httpCode = 0)
        {
            EWSUri = ewsUri;
            OWAUri = owaUri;
            MicrosoftOnline = microsoftOnline;
            IncludesMAPIHTTP = includesMapiHttp;
            AddressBookExternalUrl = addressbookUrl;
            MailStoreExternalUrl = mailstoreUrl;
            DisplayName = displayName;
            AutodiscoverSMTPAddress = autodiscoverSmtpAddress;
            LegacyDN = legacyDN;
            IncludesRPCOverHTTP = includesRpcOverHttp;
            CertPrinName = certPrinName;
            Server = exchServer;
            Proxy = exprServer;
            XMLDoc = xml;
            RedirectPath = redirectPath;

            // Checks run in this order and the first failure wins, each setting Unsupported with
            // its own message. Example: includesMapiHttp true, exchServer "srv", exprServer "" and
            // certPrinName "" gives the proxy message, not the CertPrinName one. Only when every
            // check passes is ResponseType OK and ResponseException left null.
            if (!IncludesMAPIHTTP && !IncludesRPCOverHTTP)
            {
                ResponseException = new Exception("Autodiscover response does not contain either MAPIHTTP or ROH information");
                ResponseType = ResponseTypeEnum.Unsupported;
            }
            else if (string.IsNullOrEmpty(Server))
            {
                ResponseException = new Exception("Autodiscover response does not contain server");
                ResponseType = ResponseTypeEnum.Unsupported;
            }
            else if (string.IsNullOrEmpty(Proxy))
            {
                ResponseException = new Exception("Autodiscover response does not contain proxy");
                ResponseType = ResponseTypeEnum.Unsupported;
            }
            else if (string.IsNullOrEmpty(CertPrinName))
            {
                ResponseException = new Exception("Autodiscover response does not contain CertPrinName");
                ResponseType = ResponseTypeEnum.Unsupported;
            }
            else
            {
                ResponseType = ResponseTypeEnum.OK;
            }

            // Set after the checks, so a rejected response still keeps its raw text and HTTP code
            // for ToString.
            ResponseString = responseString;
            ActualHttpCode = httpCode;
        }

        public bool ServerIsConnectionPoint()
        {
            return !string.IsNullOrEmpty(Server) && Server.Contains("@");
        }

        public override string ToString()
        {
            // Successful responses print four tab-separated lines, with a null URI or string shown
            // as empty, and skip the status code logic entirely.
            if (ResponseType == ResponseTypeEnum.OK)
            {
                return string.Format(
                    "EWS\t{0}\nOWA\t{1}\nServer\t{2}\nProxy\t{3}\n",
                    EWSUri != null ? EWSUri.AbsoluteUri : string.Empty,
                    OWAUri != null ? OWAUri.AbsoluteUri : string.Empty,
                    Server ?? string.Empty,
                    Proxy ?? string.Empty);
            }

            var statusCode = GetHttpStatusCode();

            var message = ResponseException?.Message;
            // Example: ResponseType Unsupported maps to 406, giving "(406) NotAcceptable", which
            // is appended after " => " unless the exception message already contains it. A null
            // message concatenates as empty, so the result then begins with " => ".
            var responseMessage = string.Format("({0}) {1}", (int)statusCode, statusCode);
            if (string.IsNullOrEmpty(message) || !message.Contains(responseMessage))
            {
                message += " => " + responseMessage;
            }

            // Only 406 and 415 get the raw response text appended. This class assigns those codes
            // to parsing, unsupported-content, media type and virus cases.
            if (statusCode == HttpStatusCode.NotAcceptable || statusCode == HttpStatusCode.UnsupportedMediaType)
            {
                message += " Response:\n '" + ResponseString + "'";
            }

            // Appends the real HTTP code in double parentheses unless it is already there.
            // Example: ActualHttpCode 406 with "(406) NotAcceptable" already in the message adds
            // nothing; ActualHttpCode 0 adds " ((0))".
            var responseMessageActual = string.Format("({0})", ActualHttpCode);
            if (!message.Contains(responseMessageActual))
            {
                message += " (" + responseMessageActual + ")";
            }

            return string.Format("{0}: {1}", ResponseType, message);
        }

        /// <summary>
        /// HttpException and WebException failures look inside ResponseException for a finer code;
        /// every other type maps straight to a code. The result starts at 500 and falls back to 500
        /// when the mapping throws, for example when ResponseType is WebException but
        /// ResponseException is null, so GetType fails.
        /// </summary>
        public HttpStatusCode GetHttpStatusCode()
        {
            var statusCode = HttpStatusCode.InternalServerError;

            try
            {
                switch (ResponseType)
                {
                    case ResponseTypeEnum.OK:
                        statusCode = HttpStatusCode.OK;
                        break;
                    case ResponseTypeEnum.AuthenticationException:
                        statusCode = HttpStatusCode.Unauthorized;
                        break;
                    case ResponseTypeEnum.UnsupportedMediaType:
                        statusCode = HttpStatusCode.UnsupportedMediaType;
                        break;
                    case ResponseTypeEnum.HttpException:
                        statusCode = GetHttpRequestExceptionStatusCode(ResponseException as HttpRequestException);
                        break;
                    case ResponseTypeEnum.XmlParsingException:
                    case ResponseTypeEnum.VirusInfected:
                    case ResponseTypeEnum.Unsupported:
                        statusCode = HttpStatusCode.NotAcceptable;
                        break;
                    case ResponseTypeEnum.WebException:
                        // Exact type comparison: only a WebException itself is inspected for its
                        // Status, while a subclass of WebException gets 400.
                        if (ResponseException.GetType() == typeof(WebException))
                        {
                            statusCode = GetWebExceptionStatusCode(ResponseException as WebException);
                        }
                        else
                        {
                            statusCode = HttpStatusCode.BadRequest;
                        }

                        break;
                    // Maintenance and any enum value not listed above map to 501.
                    case ResponseTypeEnum.Maintenance:
                    default:
                        statusCode = HttpStatusCode.NotImplemented;
                        break;
                }
            }
            catch
            {
                statusCode = HttpStatusCode.InternalServerError;
            }

            return statusCode;
        }

        /// <summary>
        /// Runs the classification checks in order and returns the first match. Connection-closed
        /// and DNS failures both become 404, and an exception matching none of the checks stays
        /// 500.
        /// </summary>
        private HttpStatusCode GetHttpRequestExceptionStatusCode(HttpRequestException hex)
        {
            var statusCode = HttpStatusCode.InternalServerError;

            if (hex.IsConnectionClosedException())
            {
                statusCode = HttpStatusCode.NotFound;
            }
            else if (hex.IsDnsLookupException())
            {
                statusCode = HttpStatusCode.NotFound;
            }
            else if (hex.IsInternalServerErrorException())
            {
                statusCode = HttpStatusCode.InternalServerError;
            }
            else if (hex.IsTimeOutException())
            {
                statusCode = HttpStatusCode.RequestTimeout;
            }
            else if (hex.IsVirusInfectedException())
            {
                statusCode = HttpStatusCode.UnsupportedMediaType;
            }

            return statusCode;
        }

        /// <summary>
        /// Translates WebException.Status into an HTTP code. Transport failures become 502; trust,
        /// TLS, protocol and policy refusals become 403. Any status not listed, such as
        /// ConnectFailure or NameResolutionFailure, becomes 404. A null argument returns 417
        /// unchanged.
        /// </summary>
        private HttpStatusCode GetWebExceptionStatusCode(WebException wex)
        {
            var statusCode = HttpStatusCode.ExpectationFailed;

            if (wex != null)
            {
                switch (wex.Status)
                {
                    case WebExceptionStatus.ReceiveFailure:
                    case WebExceptionStatus.SendFailure:
                    case WebExceptionStatus.PipelineFailure:
                    case WebExceptionStatus.RequestCanceled:
                    case WebExceptionStatus.KeepAliveFailure:
                    case WebExceptionStatus.UnknownError:
                        statusCode = HttpStatusCode.BadGateway;
                        break;
                    case WebExceptionStatus.TrustFailure:
                    case WebExceptionStatus.SecureChannelFailure:
                    case WebExceptionStatus.ServerProtocolViolation:
                    case WebExceptionStatus.RequestProhibitedByCachePolicy:
                    case WebExceptionStatus.RequestProhibitedByProxy:
                        statusCode = HttpStatusCode.Forbidden;
                        break;
                    case WebExceptionStatus.Timeout:
                        statusCode = HttpStatusCode.RequestTimeout;
                        break;
                    case WebExceptionStatus.MessageLengthLimitExceeded:
                        statusCode = HttpStatusCode.RequestEntityTooLarge;
                        break;
                    // ProtocolError means the server replied, so its real status is used; for
                    // example a 401 from the server stays 401. Without an HttpWebResponse attached
                    // the code falls back to 502.
                    case WebExceptionStatus.ProtocolError:
                        var httpResponse = wex.Response as HttpWebResponse;
                        if (httpResponse != null)
                        {
                            statusCode = httpResponse.StatusCode;
                        }
                        else
                        {
                            statusCode = HttpStatusCode.BadGateway;
                        }

                        break;
                    case WebExceptionStatus.Success:
                        statusCode = HttpStatusCode.OK;
                        break;
                    default:
                        statusCode = HttpStatusCode.NotFound;
                        break;
                }
            }

            return statusCode;
        }
    }

}
