/*
 * Collects message fragments for sorting errors into retry groups. Two lists are lowercased as the
 * class initialises, each paired with its own retry count: one for errors retried as they are, one
 * for errors needing a re-image. The non-retryable CRM list keeps its original case, and the two
 * message constants also appear verbatim in it.
 */
using System;
using System.Linq;

namespace GALLANIX.Common.Types.Constants
{
    public class ErrorConstants
    {
        public ErrorConstants() { }

        /// <summary>
        /// Both texts are also written out as literals in NonRetryableCrmExceptions, so a change
        /// here does not reach that list.
        /// </summary>
        public const string DuplicateRecordExceptionMessage = "Duplicate Record Found for Entity";
        public const string CannotInsertDuplicateExceptionMessage = "Cannot insert duplicate key";

        /// <summary>
        /// The count is a separate value; nothing here ties it to the list below.
        /// </summary>
        public static readonly int StupidMicrosoftErrorsRetries = 10;
        /// <summary>
        /// Every entry is lowercased as the static fields initialise, so text compared against them
        /// by case-sensitive containment must be lowercased first to match. The entries are
        /// fragments, mostly cut mid-sentence so they can match inside longer messages; two contain
        /// full service URLs and match only when those appear in the text.
        /// </summary>
        public static readonly string[] StupidMicrosoftErrors = new string[]
        { "request is too frequent".ToLower(),
          "Please wait for few minutes and retry again".ToLower(),
          "generic sql error".ToLower(),
          "has exceeded the budget to create runspace".ToLower(),
          "Fail to create a runspace because you have exceeded the maximum number of connections allowed".ToLower(),
          "Fail to create runspace because you have exceeded your budget to create runspace".ToLower(),
          "State of runspace is not valid for this operation".ToLower(),
          "the server has reached the maximum number of connections allowed for organization".ToLower(),
          "winrm client received an http status code of 555".ToLower(),
          "service has encountered an error processing your request. please try again. error code 40143".ToLower(),
          "FailureCategory=LiveID-LiveServerUnreachable".ToLower(),
          "The WinRM client cannot process the request because the server name cannot be resolved".ToLower(),
          "An error caused a change in the current set of domain controllers".ToLower(),
          "firewall exception for the WinRM service is enabled and allows access from this computer".ToLower(),
          "The SSL connection cannot be established. Verify that the service on the remote host is properly configured to listen for HTTPS requests".ToLower(),
          "is not available for use at the moment. Please try again".ToLower(),
          "For more information, see the about_Remote_Troubleshooting Help topic".ToLower(),
          "The I/O operation has been aborted because of either a thread exit or an application request".ToLower(),
          "error code indicates a transient error".ToLower(),
          "The token provider was unable to provide a security token while accessing".ToLower(),
          "Close existing shells or raise the quota".ToLower(),
          "this might be caused by a premature session shutdown".ToLower(),
          "If the problem persists, please contact your Service Bus administrator".ToLower(),
          "50002: Provider Internal Error.TrackingId".ToLower(),
          "No DNS entries exist for host queuehost.servicebus.example".ToLower(),
          "Service bus poller timed out after".ToLower(),
          $"The token provider was unable to provide a security token while accessing".ToLower(),
          "A connection attempt failed because the connected party did not properly respond after a period of time".ToLower(),
          "System.Data.SqlClient.SqlException: Microsoft Dynamics CRM has experienced an error".ToLower(),
          "The number of maximum allowed connections have been reached or exceeded".ToLower(),
          "There was no endpoint listening at".ToLower(),
          "Please use a new BrokeredMessage instance for the operation".ToLower(),
          "The request channel timed out while waiting for a reply after".ToLower(),
          "The request channel timed out attempting to send after".ToLower(),
          "The server was unable to process the request; please retry the operation".ToLower(),
          "operation did not complete within the allotted timeout".ToLower(),
          "The timeout period elapsed during the post-login phase".ToLower(),
          "Error during communication with Service Bus".ToLower(),
          "This could be due to the service endpoint binding not using the HTTP protocol".ToLower(),
          "be due to an HTTP request context being aborted by the server".ToLower(),
          "Active Directory is unavailable. Try again later".ToLower(),
          "Unable to complete this action. Try again later".ToLower(),
          "The server cannot service this request right now. Try again later".ToLower(),
          "Unable to authenticate your credentials. Make sure that your user name is in the format".ToLower(),
          "The remote name could not be resolved".ToLower(),
          "The session limit for the database is".ToLower(),
          "Uri: https://outlook.office365.com/EWS/Exchange.asmx; There are no public folder servers available".ToLower(),
          "Uri: https://outlook.office.de/EWS/Exchange.asmx; There are no public folder servers available".ToLower(),
        };

        /// <summary>
        /// Retry count paired with the re-image list, kept separate from the general count above.
        /// </summary>
        public static readonly int StupidMicrosoftErrorsNeedingReImageRetries = 3;
        /// <summary>
        /// Lowercased at initialisation, like the general list.
        /// </summary>
        public static readonly string[] StupidMicrosoftErrorsNeedingReImage = new string[]
        {   "no valid module file was found in any module directory".ToLower(),
            "Private key is missing from the specified keystore for thumbprint".ToLower(),
            "The certificate that was used has a trust chain that cannot be verified".ToLower(),
        };

        /// <summary>
        /// Not lowercased, so these fragments keep their mixed case. " Does Not Exist" includes a
        /// leading space, so it does not match when those words open the message.
        /// </summary>
        public static readonly string[] NonRetryableCrmExceptions = new string[] {
            "contains one or more invalid characters",
            "Cannot insert duplicate key", "Duplicate Record Found for Entity", 
            "cannot be updated because it is read-only", " Does Not Exist", "Cannot update Closed or Cancelled",
            "Creating Entity with an invalid parent", "Could not load file or assembly",
            "entity doesn't contain attribute with Name", "Unexpected payload type", "Expected non-empty Guid",
            "Workflow must be in Published state", "The entity cannot be closed because it is not in the correct state",
            "No object matched the query"
        };
    }
}
