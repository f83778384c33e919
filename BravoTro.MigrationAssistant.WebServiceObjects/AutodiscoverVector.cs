using GALLANIX.Common.Types.Autodiscover;
using GALLANIX.Common.Types.Constants;
using GALLANIX.Common.Types.Interfaces;
using System;
using System.Collections.Generic;

namespace BravoTro.MigrationAssistant.WebServiceObjects
{
    /// <summary>
    /// The AutodiscoverVector is the union of a confirmed server and a method for us to autodiscovery to that server.
    /// These get_key() members here are overrides and extend's the functionality offered in an IAutodiscoverResponse.
    /// </summary>
    public class AutodiscoverVector : AutodiscoverRequestBase, IAutodiscoverVectorResponse
    {
        #region Empty Top-Level Members

        private IAutodiscoverResponse _discoverResponse;
        private AutodiscoverOrigin _autodiscoverType;
        #endregion Empty Top-Level Members

        #region Flags

        /// <summary>
        /// Whether the attempted host query should be repeated
        /// </summary>
        public bool Retry { get; set; }

        /// <summary>
        /// Gets or sets the name of the responding server discovered during query.
        /// </summary>
        public string ResponseServer { get; set; }

        /// <summary>
        /// Gets or sets the name of the responding proxy discovered during query.
        /// </summary>
        public string ResponseProxy { get; set; }

        /// <summary>
        /// Both derived values are recomputed from ResponseServer on every read, so they follow any
        /// later change to the server name.
        /// </summary>
        public string ResponseGuid
        {
            get
            {
                return ExtractGuid(ResponseServer);
            }
        }

        public string ResponseDomain
        {
            get
            {
                return ExtractDomain(ResponseServer);
            }
        }

        /// <summary>
        /// Gets or sets the Response result.
        /// </summary>
        public IAutodiscoverResponse DiscoverResponse
        {
            get
            {
                return _discoverResponse;
            }
            set
            {
                // Setting the response also overwrites ResponseServer and ResponseProxy; assigning
                // null clears both through the null-conditional access.
                _discoverResponse = value;
                ResponseServer = _discoverResponse?.Server;
                ResponseProxy = _discoverResponse?.Proxy;
            }
        }

        /// <summary>
        /// Gets or sets the issue of access level timespan es
        /// </summary>
        public Exception HttpReceivedException { get; set; }

        /// <summary>
        /// Gets or sets the raw HttpResult.
        /// </summary>
        public string HttpResultReason { get; set; }

        /// <summary>
        /// Gets or sets the HttpResponse actual code
        /// </summary>
        public int ActualHttpCode { get; set; }

        /// <summary>
        /// Status lines from the profile, useful for understanding partial failures.
        /// </summary>
        public IList<string> Statuses { get; set; }

        /// <summary>
        /// Gets or sets the context of authorization, based upon scp [altAuth].
        /// </summary>
        public IList<string> SCPUrls { get; set; }

        /// <summary>
        /// Gets or sets the name of the resolved host, derived from profile AS url or the srv lookup (mail.domain.com)
        /// </summary>
        public IList<string> Hosts { get; set; }

        /// <summary>
        /// Gets or sets the issue during operational exception
        /// </summary>
        public Exception OperationsException { get; set; }

        /// <summary>
        /// Gets a value indicating whether a general error message generator logged.
        /// </summary>
        public bool HasOperationException { get { return OperationsException != null; } }

        /// <summary>
        /// Gets a value indicating whether the Http code at issue is above 200.
        /// </summary>
        public bool IsHttpCodeNetworkError
        {
            // Any code above 200 counts as an error here, including 3xx redirects and 401.
            get
            {
                return ActualHttpCode > 200; // 200 is OK, 401 is authentication, => 400s and 500s are issues to be resolved - destDomain is bad etc.
            }
        }

        /// <summary>
        /// Gets a value indicating whether [true if the Http code at issue is 200, ok or authentication, false otherwise].
        /// </summary>
        public bool IsHttpCodeSuccess
        {
            // Only exactly 200 counts as success; 204 or 401, for example, do not.
            get
            {
                return ActualHttpCode == 200; // 200 is OK, 401 is authentication, => 400s and 500s are issues to be resolved - destDomain is bad etc.
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether is verified bad only to said state User is determined to be in the dark as to the existence of errors.
        /// </summary>
        public bool IsInvalidCredentialsSuspected { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether is profile password error code flagged as true.
        /// </summary>
        public bool IsPasswordReportedAsOk { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether [true only if one or more urls fits the giant regular expression of what we consider office 365.
        /// </summary>
        public bool HasNonOffice365Urls { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether [true only if the autodiscover supplied guid(url) differs from the expected one for that client.
        /// </summary>
        public bool AreSCPChangesRequired { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether is a value which indicates whether the supplied server is on AD.
        /// </summary>
        public bool IsADMember { get; set; }

        /// <summary>
        /// Gets a value indicating whether onMicrosoftAccountDiscovered is true whenever the server disc contains onMicrosoft.com in the destDomain name.
        /// </summary>
        public bool IsOnMicrosoftAccountDiscovered
        {
            get
            {
                // Case-insensitive substring match; a null domain yields false rather than
                // throwing.
                return ResponseDomain?.ToLower().Contains("onmicrosoft") ?? false;
            }
        }

        /// <summary>
        /// Gets a value indicating whether the response server and proxy both have strings in their identifier.
        /// </summary>
        public bool HasResponseServerAndProxy
        {
            get
            {
                return !(string.IsNullOrEmpty(this.ResponseServer) || string.IsNullOrEmpty(this.ResponseProxy));
            }
        }

        /// <summary>
        /// Gets a value indicating whether the operation does not have a response server and proxy both or guid or host destDomain are ok.
        /// </summary>
        public bool HasServerOrProxyErrorsDueToGuidOrServerChanges
        {
            get
            {
                // True when either server or proxy is missing; otherwise true only if the GUID or
                // domain differs from what was expected, or an onmicrosoft domain was found.
                return !HasResponseServerAndProxy || (HasResponseServerAndProxy && (HasGuidChanged || HasServerDomainChanged || IsOnMicrosoftAccountDiscovered));
            }
        }

        /// <summary>
        /// Gets a value indicating whether the guid for uri in the response server we discovered is different from the expected guid.
        /// </summary>
        public bool HasGuidChanged
        {
            get
            {
                // Plain string comparison, so any difference in case or formatting counts as a
                // change; a null ResponseGuid differs from any non-null expected value.
                return ResponseGuid != ExpectedServerGuid; ;
            }
        }

        /// <summary>
        /// Gets a value indicating whether the expected server destDomain, which we know after the 1st discovery, differs from the current destDomain.
        /// </summary>
        public bool HasServerDomainChanged
        {
            get
            {
                return ResponseDomain != ExpectedServerDomain;
            }
        }

        #endregion Flags

        #region Other Members
        /// <summary>
        /// Gets a value indicating whether is alternative success for auto discovery
        /// </summary>
        public bool IsAlternativeSuccess { get; }

        /// <summary>
        /// Gets a value indicating whether is alternative failure for auto discovery
        /// </summary>
        public bool IsAlternativeFailure { get; }

        /// <summary>
        /// Gets a value indicating whether is alternative other for auto discovery
        /// </summary>
        public bool IsAlternativeOther { get; }

        /// <summary>
        /// Gets a value indicating whether is any DNS failure for auto discovery
        /// </summary>
        public bool IsAnyDnsFailure { get; }

        /// <summary>
        /// Gets a value indicating whether is any scp or srv failure for auto discovery
        /// </summary>
        public bool IsAnyScpOrSrvFailure { get; }

        /// <summary>
        /// Explicit interface member backed by the public Hosts property.
        /// </summary>
        List<string> IAutodiscoverVectorResponse.Hosts
        {
            get { return Hosts as List<string> ?? (Hosts != null ? new List<string>(Hosts) : null); }
            set { Hosts = value; }
        }
        public AutodiscoverOrigin AutodiscoverType { get { return _autodiscoverType; } set { _autodiscoverType = value; } }


        /// <summary>
        /// Statuses starts empty so callers can append without a null check; SCPUrls and Hosts are
        /// left null.
        /// </summary>
        public AutodiscoverVector()
        {
            Statuses = new List<string>();
        }
        #endregion Other Members
    }
}
