using BravoTro.MigrationAssistant.Common.Constants;

namespace BravoTro.MigrationAssistant.Common.Enums
{
    /// <summary>
    /// The client actions that hold polling back: once one of them has run, the client fetches no
    /// further actions in that polling pass.
    /// </summary>
    public enum ClientActionTypes
    {
        /// <summary>
        /// Delay polling until a given time.
        /// </summary>
        delayBeforeActioning = WebServiceConstants.Actions.DelayPolling.ID,

        /// <summary>
        /// No action the client performs has this ID yet; the next one after the known actions.
        /// </summary>
        postponeAndDelayX5 = WebServiceConstants.Actions.GetIoTToken.ID + 1,

        /// <summary>
        /// Sign the user out.
        /// </summary>
        logoff = WebServiceConstants.Actions.SignOutUser.ID
    }
}
