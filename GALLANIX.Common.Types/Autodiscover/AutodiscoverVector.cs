/*
 * Models one autodiscover probe and its outcome. A request carries credentials, the mailbox
 * address and the expected server and proxy. A result is built from that request; the caller then
 * fills in ActualHttpCode, DiscoverResponse (which copies the returned server and proxy),
 * OperationsException and the credential flags before calling SetAutodiscoverFinalResult, which
 * sorts the attempt into an AutodiscoverResult. The comparison and report properties are
 * recomputed on every read, so they follow the latest assignment, and ToString turns the result
 * into a multi-line report. Expected and returned servers are compared piece by piece through the
 * base helpers, which split them at '@'.
 */
using GALLANIX.Common.Types.Constants;
using GALLANIX.Common.Types.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Runtime.Serialization;
using System.Text;
using System.Text.RegularExpressions;

namespace GALLANIX.Common.Types.Autodiscover
{
    /// <summary>
    /// Encapsulates the properties required to issue an autodiscover request.
    /// </summary>
    public class AutodiscoverRequestBase : AutodiscoverBase, IAutodiscoverVectorRequest
    {
        #region PROPERTIES

        public string UserPassword  { get; set; }
        public string EmailAddress { get; set; }
        public string ExpectedServer { get; set; }
        public string ExpectedProxy { get; set; }
        public string ExpectedServerGuid => ExtractGuid(ExpectedServer);
        public string ExpectedServerDomain => ExtractDomain(ExpectedServer);
        public string OutlookVersion { get; set; }

        #endregion
    }

    /// <summary>
    /// Base of both request and result, holding the target URL, the user name and the two
    /// '@'-splitting helpers used for every server comparison. The empty namespace makes the data
    /// contract serializer write these members without an XML namespace.
    /// </summary>
    [DataContract(Namespace = "")]
    public class AutodiscoverBase
    {
        /// <summary>
        /// Url we are hitting
        /// </summary>
        [DataMember]
        public string TargetUrl { get; set; }

        /// <summary>
        /// Username we were using against an exchange mailbox
        /// </summary>
        [DataMember]
        public string UserName { get; set; }


        #region HELPERS

        /// <summary>
        /// Returns the text after the first '@' that follows at least one other character, or
        /// string.Empty for null or empty input. A string with no '@' fails the match and yields an
        /// empty group value, and "a@b@c" yields "b@c" because the capture is greedy.
        /// </summary>
        public string ExtractDomain(string addy)
        {
            if (!string.IsNullOrEmpty(addy))
            {
                Match match = Regex.Match(addy, @"[^@]+@(.+)");
                string domain = match?.Groups[1].Value;
                return domain;
            }

            return string.Empty;
        }

        public string ExtractGuid(string addy)
        {
            if (!string.IsNullOrEmpty(addy))
            {
                var guid = Regex.Match(addy, @"^([^@]+)@")?.Groups[1].Value;
                return guid;
            }
            return string.Empty;
        }

        #endregion

    }

    [DataContract(Namespace = "")]
    public class AutodiscoverResultBase : AutodiscoverBase, IAutodiscoverVectorResponse
    {
        #region PROPERTIES

        /// <summary>
        /// Message for QA to watch for to say no DNS setup OR SCP pointed to wrong place
        /// </summary>
        public const string VerifyADError_BadSCPSetting = "Autodiscover Failed due to invalid SCP setting";
        /// <summary>
        /// ToString writes the same wording inline for SCP, SRV and DNS failures, so changing these
        /// texts leaves the report unchanged unless those literals change too.
        /// </summary>
        public const string VerifyADError_BadSRVSetting = "Autodiscover Failed due to invalid SRV setting";
        public const string VerifyADError_BadDNSSetting = "Autodiscover Failed due to invalid DNS setting";

        /// <summary>
        /// Serialized as a public field; every constructor leaves it as a new empty list, because
        /// the other two chain to the parameterless one.
        /// </summary>
        [DataMember]
        public List<string> statuses;

        [DataMember]
        public string ExpectedServer { get; set; }

        [DataMember]
        public string ExpectedProxy { get; set; }

        /// <summary>
        /// Recomputed from ExpectedServer on each read, the same way as on the request.
        /// </summary>
        public string ExpectedServerGuid => ExtractGuid(ExpectedServer);

        public string ExpectedServerDomain => ExtractDomain(ExpectedServer);

        public string OutlookVersion { get; set; }

        /// <summary>
        /// Returned value is usually 'Match' in this right size world. Other values get
        /// created in the VerifyAutodiscover method for the CRM
        /// </summary>
        [DataMember]
        public AutodiscoverOrigin AutodiscoverType { get; set; }

        /// <summary>
        /// Autodiscovery server response were X-MS-DiagInfo is established
        /// </summary>
        [DataMember]
        public string ResponseServer { get; set; }

        /// <summary>
        /// Autodiscovery server response were X-MS-From is established
        /// </summary>
        [DataMember]
        public string ResponseProxy { get; set; }

        [DataMember]
        public string ResponseCertPrinName { get; set; }

        [DataMember]
        public string HttpResultReason { get; set; }

        /// <summary>
        /// HttpCode returned from autodiscover
        /// </summary>
        [DataMember]
        public int ActualHttpCode { get; set; }

        /// <summary>
        /// When no server and proxy came back, SetAutodiscoverFinalResult uses this to choose
        /// Unauthorized401 over FailureOther.
        /// </summary>
        [DataMember]
        public bool IsInvalidCredentialsSuspected { get; set; }

        /// <summary>
        /// Read only by IsAlternativeSuccess, which requires it to be true.
        /// </summary>
        [DataMember]
        public bool IsPasswordReportedAsOk { get; set; }

        [DataMember]
        public bool HasNonOffice365Urls { get; set; }

        [DataMember]
        public bool AreSCPChangesRequired { get; set; }

        [DataMember]
        public bool IsADMember { get; set; }

        /// <summary>
        /// Set by SetAutodiscoverFinalResult, SetFinalResponseForHttpStatus or the status
        /// constructor, and holds the enum's default until then. All the classification flags below
        /// and ToString read it.
        /// </summary>
        [DataMember]
        public AutodiscoverResult AutodiscoverFinalResult { get; set; }

        /// <summary>
        /// Exposes the same list instance as the statuses field, so entries added through either
        /// are seen by both.
        /// </summary>
        public IList<string> Statuses => statuses;

        public IList<string> SCPUrls { get; set; }

        private List<string> _hosts;
        public List<string> Hosts { get => _hosts; set => _hosts = value; }

        /// <summary>
        /// Returned-side counterparts of the expected GUID and domain, recomputed from
        /// ResponseServer on each read.
        /// </summary>
        public String ResponseGuid => ExtractGuid(ResponseServer);

        public string ResponseDomain => ExtractDomain(ResponseServer);

        /// <summary>
        /// flood control
        /// </summary>
        public bool Retry { get; set; }

        private IAutodiscoverResponse _discoverResponse;
        /// <summary>
        /// Assigning a response also overwrites ResponseServer and ResponseProxy with its Server
        /// and Proxy, and assigning null clears both to null. Set it before
        /// SetAutodiscoverFinalResult and before any direct edit of those two properties.
        /// </summary>
        public IAutodiscoverResponse DiscoverResponse
        {
            get { return _discoverResponse; }
            set {
                _discoverResponse = value;
                ResponseServer = _discoverResponse?.Server;
                ResponseProxy = _discoverResponse?.Proxy;
            }
        }

        /// <summary>
        /// A non-null value makes SetAutodiscoverFinalResult report FailureOther, unless the HTTP
        /// code is above 200, in which case the status mapping is used instead.
        /// </summary>
        public Exception OperationsException { get; set; }

        /// <summary>
        /// Donote, we look for positive for fail instead of positive as success.
        /// </summary>
        public bool IsHttpCodeNetworkError => ActualHttpCode > (int)HttpStatusCode.OK;
        /// <summary>
        /// The network-error flag above is true for any code above 200, such as 302 or 404. A code
        /// still at 0 is neither error nor success, so SetAutodiscoverFinalResult goes on to
        /// inspect the exception and the response.
        /// </summary>
        public bool IsHttpCodeSuccess => ActualHttpCode == (int)HttpStatusCode.OK;
        /// <summary>
        /// Case-insensitive substring test on the returned domain, falling back to false if the
        /// domain is null.
        /// </summary>
        public bool IsOnMicrosoftAccountDiscovered => ResponseDomain?.ToLower().Contains("onmicrosoft") ?? false;

        public bool HasResponseServerAndProxy => !string.IsNullOrEmpty(ResponseServer) && !string.IsNullOrEmpty(ResponseProxy);

        /// <summary>
        /// True when either returned field is missing, or when the part before or after '@' differs
        /// from the expected server.
        /// </summary>
        public bool HasServerOrProxyErrorsDueToGuidOrServerChanges => !HasResponseServerAndProxy || HasServerDomainChanged || HasGuidChanged;

        public bool HasGuidChanged => ResponseGuid != ExpectedServerGuid;

        public bool HasServerDomainChanged => ResponseDomain != ExpectedServerDomain;

        /// <summary>
        /// Requires the password flag plus a final result outside both the failure list below and
        /// FailureOther. With the flag set, Match, Forbidden or NoMatch all count as success.
        /// </summary>
        public bool IsAlternativeSuccess => IsPasswordReportedAsOk && !(IsAlternativeFailure || IsAlternativeOther);

        public bool IsAlternativeFailure =>
                AutodiscoverFinalResult == AutodiscoverResult.Unauthorized401
             || AutodiscoverFinalResult == AutodiscoverResult.UnacceptableXML
             || AutodiscoverFinalResult == AutodiscoverResult.MissingServer
             || AutodiscoverFinalResult == AutodiscoverResult.MissingServer
             || AutodiscoverFinalResult == AutodiscoverResult.PasswordResetRequired
             || AutodiscoverFinalResult == AutodiscoverResult.NetworkIssue
             || AutodiscoverFinalResult == AutodiscoverResult.GuidChanged
             || AutodiscoverFinalResult == AutodiscoverResult.DomainChanged;

        public bool IsAnyScpOrSrvFailure
        {
            get
            {
                if (AutodiscoverType == AutodiscoverOrigin.SCP
                    || AutodiscoverType == AutodiscoverOrigin.SRV)
                {
                    if (AutodiscoverFinalResult != AutodiscoverResult.Match)
                    {
                        //
                        // Exclude Office 365 target URLs
                        //
                        return !(string.IsNullOrWhiteSpace(TargetUrl) || (TargetUrl.ToLower().Contains("outlook.com") || TargetUrl.ToLower().Contains("outlook.de")));
                    }
                }

                return false;
            }
        }

        /// <summary>
        /// Only origin NotSet counts as DNS, and only for the four listed results; ToString checks
        /// this only after the SCP/SRV test has failed.
        /// </summary>
        public bool IsAnyDnsFailure =>
            AutodiscoverType == AutodiscoverOrigin.NotSet
             && (AutodiscoverFinalResult == AutodiscoverResult.NetworkIssue
             || AutodiscoverFinalResult == AutodiscoverResult.DomainChanged
             || AutodiscoverFinalResult == AutodiscoverResult.GuidChanged
             || AutodiscoverFinalResult == AutodiscoverResult.MissingServer);

        /// <summary>
        /// Counts GuidChanged and DomainChanged as partial matches; NoMatch, where both parts
        /// differ, is excluded.
        /// </summary>
        public bool IsMatchedOrPartiallyMatched => AutodiscoverFinalResult == AutodiscoverResult.Match
                                            || AutodiscoverFinalResult == AutodiscoverResult.GuidChanged
                                            || AutodiscoverFinalResult == AutodiscoverResult.DomainChanged;

        /// <summary>
        /// FailureOther covers recorded exceptions, missing server data without a credential
        /// suspicion, and any HTTP code that has no case of its own.
        /// </summary>
        public bool IsAlternativeOther => AutodiscoverFinalResult == AutodiscoverResult.FailureOther;

        #endregion

        #region CTOR

        /// <summary>
        /// Copies only the target URL, user name, expected server, expected proxy and Outlook
        /// version from the request; the password and email address are not carried over. A null
        /// request throws when its first property is read.
        /// </summary>
        public AutodiscoverResultBase(IAutodiscoverVectorRequest vector) : this()
        {

            TargetUrl = vector.TargetUrl;
            UserName = vector.UserName;
            ExpectedServer = vector.ExpectedServer;
            ExpectedProxy = vector.ExpectedProxy;
            OutlookVersion = vector.OutlookVersion;
        }

        public AutodiscoverResultBase()
        {
            statuses = new List<string>();
        }

        /// <summary>
        /// Builds a record for an attempt that was not made: the result is NotAttempted, the given
        /// status becomes the first entry, and the origin is recorded.
        /// </summary>
        public AutodiscoverResultBase(string status, AutodiscoverOrigin origin) : this()
        {
            AutodiscoverFinalResult = AutodiscoverResult.NotAttempted;
            statuses.Add(status);
            AutodiscoverType = origin;
        }

        #endregion

        /// <summary>
        /// Always returns an empty string. A call with no arguments binds to this overload, because
        /// C# prefers a candidate that needs no omitted optional parameters, so statuses are
        /// rendered only when a builder or an explicit null is passed.
        /// </summary>
        public string ReportTextualStatus()
        {
            return string.Empty;
        }

        /// <summary>
        /// With a caller's builder it appends each status on its own line and returns string.Empty,
        /// leaving the text in that builder. With null it fills a fresh builder and returns it, so
        /// statuses "a" and "b" give "a" and "b" each followed by a newline.
        /// </summary>
        public string ReportTextualStatus(StringBuilder sb = null)
        {
            bool allocateNeeded = sb == null;

            if (allocateNeeded) { sb = new StringBuilder(); }

            if (Statuses?.Any() ?? false)
            {
                Statuses.ToList().ForEach(ln => sb.AppendLine(ln));
            }

            if (allocateNeeded)
            {
                return sb.ToString();
            }

            return string.Empty;
        }

        /// <summary>
        /// Maps the HTTP code to a final result. 400, 404 and 500 become NetworkIssue; 406 becomes
        /// MissingServer; 409 becomes BadResponse409; the non-standard 456 and 457 become
        /// PasswordResetRequired; 503 becomes AuthorizationServerUnavailable; 401 and 403 get their
        /// own results. Any other code, 200 included, becomes FailureOther.
        /// </summary>
        public void SetFinalResponseForHttpStatus()
        {
            switch (ActualHttpCode)
            {
                case (int)HttpStatusCode.Unauthorized:
                    AutodiscoverFinalResult = AutodiscoverResult.Unauthorized401;
                    break;

                case (int)HttpStatusCode.Forbidden:
                    AutodiscoverFinalResult = AutodiscoverResult.Forbidden;
                    break;

                case (int)HttpStatusCode.NotFound:
                case (int)HttpStatusCode.BadRequest:
                    AutodiscoverFinalResult = AutodiscoverResult.NetworkIssue;
                    break;

                case (int)HttpStatusCode.NotAcceptable:
                    AutodiscoverFinalResult = AutodiscoverResult.MissingServer;
                    break;

                case (int)HttpStatusCode.Conflict:
                    AutodiscoverFinalResult = AutodiscoverResult.BadResponse409;
                    break;

                case 456:
                case 457:
                    AutodiscoverFinalResult = AutodiscoverResult.PasswordResetRequired;
                    break;

                case (int)HttpStatusCode.InternalServerError:
                    AutodiscoverFinalResult = AutodiscoverResult.NetworkIssue;
                    break;

                case (int)HttpStatusCode.ServiceUnavailable:
                    AutodiscoverFinalResult = AutodiscoverResult.AuthorizationServerUnavailable;
                    break;

                default:
                    AutodiscoverFinalResult = AutodiscoverResult.FailureOther;
                    break;
            }
        }

        /// <summary>
        /// This method is to determine the final response to the autodiscover attempt
        /// </summary>
        public void SetAutodiscoverFinalResult()
        {
            // An HTTP failure takes precedence over everything else; returning here stops the
            // exception and response checks from overwriting the status-based result.
            if (IsHttpCodeNetworkError == true)
            {
                SetFinalResponseForHttpStatus();
                return;
            }

            //
            // Exception was never set ... we are setup to match to mailbox still 
            //
            if (OperationsException == null)
            {
                //
                // If I have everything I need to match, no password is an "ok" state
                //
                if (HasResponseServerAndProxy)
                {
                    if (!HasServerDomainChanged
                        && !HasGuidChanged)
                    {
                        AutodiscoverFinalResult = AutodiscoverResult.Match;
                    }
                    else if (HasGuidChanged)
                    {
                        //
                        // If my guid changed and the domain changed also, it is no match
                        //
                        if (HasServerDomainChanged)
                        {
                            AutodiscoverFinalResult = AutodiscoverResult.NoMatch;
                        }
                        else
                        {
                            AutodiscoverFinalResult = AutodiscoverResult.GuidChanged;
                        }
                    }
                    else
                    {
                        AutodiscoverFinalResult = AutodiscoverResult.DomainChanged;
                    }
                }
                else
                {
                    // A missing server or proxy is always a failure; the credential suspicion only
                    // chooses which failure is reported.
                    if (IsInvalidCredentialsSuspected)
                    {
                        AutodiscoverFinalResult = AutodiscoverResult.Unauthorized401;
                    }
                    else
                    {
                        AutodiscoverFinalResult = AutodiscoverResult.FailureOther;
                    }
                }
            }
            else
            {
                // Any recorded exception without an HTTP error is reported as FailureOther.
                AutodiscoverFinalResult = AutodiscoverResult.FailureOther;
            }
        }

        /// <summary>
        /// Builds the report. An SCP/SRV failure is described first, otherwise a DNS failure,
        /// otherwise a per-result sentence that is short for Office 365 origins and names the
        /// origin and URL for all others. Output is a header line, the reason line, then server and
        /// proxy details for some results, and for FailureOther the statuses joined on one line.
        /// </summary>
        public override string ToString()
        {
            var sb = new StringBuilder();
            string messageReason = string.Empty;

            // Only the Autodiscover_Office365 origin counts here; every other origin, NotSet
            // included, gets the longer wording that names the origin and URL.
            bool isO365 = AutodiscoverType == AutodiscoverOrigin.Autodiscover_Office365;

            if (IsAnyScpOrSrvFailure)
            {
                if (AutodiscoverType == AutodiscoverOrigin.SCP)
                {
                    messageReason = $"Autodiscover Failed due to invalid SCP setting | Target Url {TargetUrl} | { AutodiscoverFinalResult}";
                }
                else
                {
                    messageReason = $"Autodiscover Failed due to invalid SRV setting | Target Url {TargetUrl} | { AutodiscoverFinalResult}";
                }
                
            }
            else if (IsAnyDnsFailure)
            {
                messageReason = $"Autodiscover Failed due to invalid DNS setting | Target Url {TargetUrl} | { AutodiscoverFinalResult}";
            }
            else
            {
                switch (AutodiscoverFinalResult)
                {
                    case AutodiscoverResult.Match:
                        messageReason = "Autodiscover succeeded and matched CRM connection point";
                        if (!isO365)
                        {
                            // For example, origin SCP with URL U gives "... which implies SCP:'U'
                            // is pointing to Office 365".
                            messageReason = messageReason + " which implies " + AutodiscoverType.ToString().ToUpper() + ":'" + TargetUrl + "' is pointing to Office 365";
                        }
                        break;

                    case AutodiscoverResult.GuidChanged:
                        messageReason = "Autodiscover succeeded but returned a different autodiscover connection point GUID than expected - returned different mailbox";
                        break;

                    case AutodiscoverResult.DomainChanged:
                        messageReason = "Autodiscover succeeded but returned a different autodiscover connection point domain than expected";
                        break;

                    case AutodiscoverResult.NoMatch:
                        if (isO365)
                        {
                            messageReason = "Received autodiscover.xml response containing a different autodiscover connection point";
                        }
                        else
                        {
                            messageReason = AutodiscoverType.ToString().ToUpper() + ":'" + TargetUrl + "' returned a different connection point, which implies it is pointing to the wrong server";
                        }
                        break;

                    case AutodiscoverResult.OnMicrosoftDetected:
                        messageReason = "Autodiscover succeeded with an autodiscover connection point which contains an OnMicrosoft domain";
                        break;

                    case AutodiscoverResult.NonXMLResponse:
                        if (isO365)
                        {
                            messageReason = "Autodiscover failed (non-XML response)";
                        }
                        else
                        {
                            // A null response or response string leaves the quoted part empty.
                            messageReason = AutodiscoverType.ToString().ToUpper() + ":'" + TargetUrl + "' may not be pointed to a harmful place, but  it returned a non-XML page: '" + DiscoverResponse?.ResponseString + "'";
                        }
                        break;

                    case AutodiscoverResult.BadResponse409:
                        if (isO365)
                        {
                            messageReason = "Autodiscover received an improper response";
                        }
                        else
                        {
                            // Interpolates the response object itself, so the text is whatever its
                            // ToString returns, and empty when no response was set.
                            messageReason = $"{AutodiscoverType.ToString().ToUpper()}:'{TargetUrl}' returned an improper response: '{DiscoverResponse}', but we assume it will not interfere with Office 365 autodiscover";
                        }
                        break;

                    case AutodiscoverResult.MissingServer:
                        if (isO365)
                        {
                            messageReason = "Autodiscover failed (Missing Expected Information)";
                        }
                        else
                        {
                            messageReason = AutodiscoverType.ToString().ToUpper() + ":'" + TargetUrl + "' returned the following XML which is missing expected informatioon: '" + DiscoverResponse?.ResponseString + "'";
                        }
                        break;

                    case AutodiscoverResult.UnacceptableXML:
                        if (isO365)
                        {
                            messageReason = "Autodiscover failed (Unacceptable Autodiscover XML)";
                        }
                        else
                        {
                            messageReason = AutodiscoverType.ToString().ToUpper() + ":'" + TargetUrl + "' returned the following unacceptable XML: '" + DiscoverResponse?.ResponseString + "'";
                        }
                        break;

                    case AutodiscoverResult.Forbidden:
                        messageReason = "Autodiscover failed (forbidden)";
                        if (!isO365)
                        {
                            messageReason += ", but we assume it will not interfere with Office 365 autodiscover";
                        }
                        break;

                    case AutodiscoverResult.AuthorizationServerUnavailable:
                        messageReason = "Autodiscover failed (AuthorizationServerUnavailable)";
                        if (!isO365)
                        {
                            messageReason += ", but we assume it will not interfere with Office 365 autodiscover";
                        }
                        break;

                    case AutodiscoverResult.NetworkIssue:
                        messageReason = "Autodiscover failed (network issue)";
                        if (!isO365)
                        {
                            messageReason += ", but we assume it will not interfere with Office 365 autodiscover";
                        }
                        break;

                    case AutodiscoverResult.NotAttempted:
                        messageReason = "Autodiscover not attempted";
                        break;

                    case AutodiscoverResult.Unauthorized401:
                        if (isO365)
                        {
                            messageReason = "Autodiscover failed, mailbox does not exist or it is invalid password";
                        }
                        else
                        {
                            messageReason = AutodiscoverType.ToString().ToUpper() + ":'" + TargetUrl +  "' responded 'Unauthorized' which implies it is pointing to the wrong server";
                        }
                        break;

                    case AutodiscoverResult.PasswordResetRequired:
                        if (isO365)
                        {
                            messageReason = "Autodiscover failed, because password expired or needs to be changed on first login";
                        }
                        else
                        {
                            messageReason = AutodiscoverType.ToString().ToUpper() + ":'" + TargetUrl + "' responded 'Password needs to be changed' which implies it is pointing to the wrong server";
                        }
                        break;

                    default:
                        messageReason = $"Autodiscover failed (other reason) {DiscoverResponse}";
                        if (!isO365)
                        {
                            messageReason += ", but we will assume it will not interfere with Office 365 autodiscover";
                        }
                        break;
                }
            }

            // The header comes before the reason and uses the upper-cased origin name, e.g. "SRV |
            // Target Url U | NetworkIssue".
            sb.AppendLine($"{AutodiscoverType.ToString().ToUpper()} | Target Url {TargetUrl} | {AutodiscoverFinalResult }");
            sb.AppendLine(messageReason ?? "");

            // NotAttempted results stop at the two lines above; other results may add server and
            // proxy details.
            if (AutodiscoverFinalResult != AutodiscoverResult.NotAttempted)
            {
                if (AutodiscoverFinalResult == AutodiscoverResult.NetworkIssue
                    || AutodiscoverFinalResult == AutodiscoverResult.GuidChanged
                    || AutodiscoverFinalResult == AutodiscoverResult.DomainChanged)
                {
                    // For these results the expected server is printed beside the received one.
                    // The proxy line appears only when the two proxies differ, compared
                    // case-sensitively.
                    sb.AppendLine("\t Server Received: '" + ResponseServer + "' [Expected: " + ExpectedServer + "]");

                    if (ExpectedProxy != ResponseProxy)
                    {
                        sb.AppendLine("\t Proxy Received: '" + ResponseProxy + "' [Expected: " + ExpectedProxy + "]");
                    }
                }
                else if (AutodiscoverFinalResult == AutodiscoverResult.Match)
                {

                    // On Match the received server and proxy are printed without the expected
                    // values.
                    sb.AppendLine("\t Server Received: '" + ResponseServer + "'");
                    sb.AppendLine("\t Proxy Received: '" + ResponseProxy + "'");
                }
            }

            // Unlike ReportTextualStatus, which writes one status per line, this joins them with "
            // | " on a single line.
            if (AutodiscoverFinalResult == AutodiscoverResult.FailureOther)
            {
                if (Statuses?.Any() ?? false)
                {
                    string[] logLines = Statuses.ToArray();
                    sb.AppendLine(string.Join(" | ", logLines));
                }
            }

            return sb.ToString();
        }
    }
}
