/*
 * Holds the result of a registration call: success, exception, service error, the registered user
 * and tokens, optional dates and the new state.
 */
namespace BravoTro.MigrationAssistant.ClientFramework.Domain
{
    using System;

    using BravoTro.MigrationAssistant.Common.Constants;
    using BravoTro.MigrationAssistant.WebServiceObjects;

    public class RegistrationResult
    {
        public bool Successful { get; set; }

        public Exception Exception { get; set; }

        public CVWebServiceError Error { get; set; }

        /// <summary>
        /// Nullable, like RegisteredDateTime, so a result can show that no retry date was set.
        /// </summary>
        public DateTime? RetryUntilDateTime { get; set; }

        public string Information { get; set; }

        public string Username { get; set; }

        public DateTime? RegisteredDateTime { get; set; }

        public string MACAddressCollection { get; set; }

        public Guid PCToken { get; set; }

        public Guid UserToken { get; set; }

        public string IoTDeviceToken { get; set; }

        public ApplicationConstants.CYDATIAStates NewState { get; set; }
    }
}
