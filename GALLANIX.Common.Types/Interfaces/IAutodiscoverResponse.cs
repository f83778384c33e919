namespace GALLANIX.Common.Types.Interfaces
{
    using System;
    using System.Net;

    /// <summary>
    /// Describes a response from an autodiscovery
    /// document.
    /// </summary>
    public interface IAutodiscoverResponse
    {
        #region Public Properties

        /// <summary>
        /// Gets the url of the Exchange server that replied to
        /// the request for autodiscover information
        /// </summary>
        string Server { get; }

        /// <summary>
        /// Gets a value indicating if the Exchange server is self contained
        /// or relies on a proxy server
        /// </summary>
        string Proxy { get; }

        /// <summary>
        /// Gets a value indicating what ResponseType occured
        /// </summary>
        ResponseTypeEnum ResponseType { get; }

        /// <summary>
        /// Gets the exception that may arise during processing the request
        /// </summary>
        Exception ResponseException { get; }

        /// <summary>
        /// Gets the response string.
        /// </summary>
        string ResponseString { get; }

        /// <summary>
        /// Gets the http status code we received from the server
        /// </summary>
        int ActualHttpCode { get; }

        /// <summary>
        /// Gets the http status code from the actual http code
        /// </summary>
        HttpStatusCode GetHttpStatusCode();
        #endregion
    }
}
