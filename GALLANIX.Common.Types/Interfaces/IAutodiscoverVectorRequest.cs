namespace GALLANIX.Common.Types.Interfaces
{
    /// <summary>
    /// This is the interface for communicating with the autodiscover service.
    /// </summary>
    public interface IAutodiscoverVectorRequest
    {
        #region Public Properties

        /// <summary>
        /// Gets or sets UserName.
        /// </summary>
        string UserName { get; set; }

        /// <summary>
        /// Gets or sets UserPassword.
        /// </summary>
        string UserPassword { get; set; }

        /// <summary>
        /// Gets or sets EmailAddress.
        /// </summary>
        string EmailAddress { get; set; }

        /// <summary>
        /// Gets or sets TargetUrl.
        /// </summary>
        string TargetUrl { get; set; }

        /// <summary>
        /// Gets or sets OutlookVersion.
        /// </summary>
        string OutlookVersion { get; set; }

        /// <summary>
        /// Gets or sets ExpectedServer.
        /// </summary>
        string ExpectedServer { get; set; }

        /// <summary>
        /// Gets or sets ExpectedProxy.
        /// </summary>
        string ExpectedProxy { get; set; }

        /// <summary>
        /// Gets the ExpectedServerGuid.  Computed @ runtime from 
        /// the server property.  Server must be set.  Else this will error.
        /// </summary>
        string ExpectedServerGuid { get; }

        /// <summary>
        /// Gets the expected server domain. Computed @ runtime from 
        /// the server property.  Server must be set.  Else this will error.
        /// </summary>
        string ExpectedServerDomain { get; }

        #endregion
    }
}
