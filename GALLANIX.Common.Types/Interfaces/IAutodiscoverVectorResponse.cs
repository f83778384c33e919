namespace GALLANIX.Common.Types.Interfaces
{
    using System;
    using System.Collections.Generic;

    using GALLANIX.Common.Types.Constants;

    /// <summary>
    /// Interface that expresses the input an autodiscovery vector.
    /// </summary>
    /// <remarks>
    /// Interface that expresses the input an autodiscovery vector.
    /// </remarks>
    public interface IAutodiscoverVectorResponse
    {
        #region Public Properties

        /// <summary>
        /// Gets or sets the target url.
        /// </summary>
        string TargetUrl { get; set; }

        /// <summary>
        /// Gets or sets the user name.
        /// </summary>
        string UserName { get; set; }

        /// <summary>
        /// Gets or sets the autodiscover type.
        /// </summary>
        AutodiscoverOrigin AutodiscoverType { get; set; }

        /// <summary>
        /// Gets or sets the expected server.
        /// </summary>
        string ExpectedServer { get; set; }

        /// <summary>
        /// Gets or sets the expected proxy.
        /// </summary>
        string ExpectedProxy { get; set; }

        /// <summary>
        /// Gets the expected server guid.
        /// </summary>
        string ExpectedServerGuid { get; }

        /// <summary>
        /// Gets the expected server domain.
        /// </summary>
        string ExpectedServerDomain { get; }

        /// <summary>
        /// Gets or sets the ResponseServer.
        /// </summary>
        string ResponseServer { get; set; }

        /// <summary>
        /// Gets or sets the ResponseProxy.
        /// </summary>
        string ResponseProxy { get; set; }

        /// <summary>
        /// Gets the ResponseGuid.  Computed from the
        /// contents the ResponseServer.
        /// </summary>
        string ResponseGuid { get; }

        /// <summary>
        /// Gets the ResponseDomain.  Computed from the
        /// contents the ResponseServer.
        /// </summary>
        string ResponseDomain { get; }

        /// <summary>
        /// Gets or sets a value indicating whether an autodiscovery pattern should
        /// be retried.
        /// </summary>
        bool Retry { get; set; }

        /// <summary>
        /// Gets or sets the autodiscover response.
        /// </summary>
        IAutodiscoverResponse DiscoverResponse { get; set; }

        /// <summary>
        /// Gets or sets HttpResultReason.
        /// </summary>
        string HttpResultReason { get; set; }

        /// <summary>
        /// Gets or sets ActualHttpCode.
        /// </summary>
        int ActualHttpCode { get; set; }

        /// <summary>
        /// Gets the statuses.
        /// </summary>
        IList<string> Statuses { get; }

        /// <summary>
        /// Gets the scp urls.
        /// </summary>
        IList<string> SCPUrls { get; }

        /// <summary>
        /// Gets or sets Hosts.
        /// </summary>
        List<string> Hosts { get; set; }

        /// <summary>
        /// Gets or sets any unresolved operation exception for this vector.
        /// </summary>
        Exception OperationsException { get; set; }

        /// <summary>
        /// Gets a value indicating whether IsHttpCodeNetworkError. 
        /// </summary>
        bool IsHttpCodeNetworkError { get; }

        /// <summary>
        /// Gets a value indicating whether IsHttpCodeSuccess. . 
        /// </summary>
        bool IsHttpCodeSuccess { get; }

        /// <summary>
        /// Gets a value indicating whether IsOnMicrosoftAccountDiscovered.
        /// </summary>
        bool IsOnMicrosoftAccountDiscovered { get; }

        /// <summary>
        /// Gets a value indicating whether IsInvalidCredentialsSuspectedinvalid_cred_suspected_whether 
        /// the Http code indication a record existed but authentication exception ocured.  
        /// Caused by invalid credentials or password or server hosting
        /// domain record doesn't allow access (our apps not whilelist or that this service
        /// isn't running).
        /// </summary>
        bool IsInvalidCredentialsSuspected { get; }

        /// <summary>
        /// Gets or sets IsPasswordReportedAsOk. 
        /// </summary>
        bool IsPasswordReportedAsOk { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether HasNonOffice365Urls.
        /// </summary>
        bool HasNonOffice365Urls { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether AreSCPChangesRequired.
        /// </summary>
        bool AreSCPChangesRequired { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether IsADMember.
        /// </summary>
        bool IsADMember { get; set; }

        /// <summary>
        /// Gets a value indicating whether there were 
        /// response server and proxy found.
        /// </summary>
        bool HasResponseServerAndProxy { get; }

        /// <summary>
        /// Gets a value indicating whether one or both GUID or SERVER information changed.
        /// </summary>
        bool HasServerOrProxyErrorsDueToGuidOrServerChanges { get; }

        /// <summary>
        /// Gets a value indicating whether response server and proxy guids were not the
        /// same as the expected.
        /// </summary>
        bool HasGuidChanged { get; }

        /// <summary>
        /// Gets a value indicating whether the response server and proxy domains were
        /// not the same as the expected.
        /// </summary>
        bool HasServerDomainChanged { get; }

        /// <summary>
        /// Gets a value indicating whether this vector determined the minimum success
        /// criteria for discovering the autodiscover information.  It does not indicate
        /// that the url was the actual ideal, expected or even best one for this action.
        /// </summary>
        bool IsAlternativeSuccess { get; }

        /// <summary>
        /// Gets a value indicating whether IsAlternativeFailure.
        /// </summary>
        bool IsAlternativeFailure { get; }

        /// <summary>
        /// Gets a value indicating whether was non success deemed.
        /// </summary>
        bool IsAlternativeOther { get; }

        /// <summary>
        /// Gets a value indicating whether is alternative failure from any dns endpoint.
        /// </summary>
        bool IsAnyDnsFailure { get; }

        /// <summary>
        /// Gets a value indicating whether is alternative failure from any scp or srv endpoint.
        /// </summary>
        bool IsAnyScpOrSrvFailure { get; }

        #endregion
    }
}
