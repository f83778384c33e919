/*
 * Turns a WebException into a readable message chosen only by its Status value, using a fixed
 * English sentence for each known status in place of the exception's own text. ProtocolError
 * instead reports the HTTP status code and name taken from the attached response. A status not
 * named falls back to the status name followed by the original message in brackets. The single
 * static method keeps no state.
 */
using System.Net;

namespace GALLANIX.RALDEZO.Common.Net
{
    public class ExceptionTranslator
    {
        /// <summary>
        /// wex must be non-null, since its Message and Status are read before any check. The
        /// initial Message value is replaced in every case of the switch shown.
        /// </summary>
        public static string WebException(WebException wex)
        {
            string message = wex.Message;

            switch (wex.Status)
            {
                case WebExceptionStatus.ConnectFailure:
                    message = "The underlying connection was closed: Unable to connect to the remote server";
                    break;
                case WebExceptionStatus.ConnectionClosed:
                    message = "The underlying connection was closed: The connection was closed unexpectedly";
                    break;
                case WebExceptionStatus.KeepAliveFailure:
                    message = "The underlying connection was closed: A connection that was expected to be kept alive was closed by the server";
                    break;
                case WebExceptionStatus.NameResolutionFailure:
                    message = "The remote name could not be resolved";
                    break;
                case WebExceptionStatus.PipelineFailure:
                    message = "The underlying connection was closed: A pipeline failure occurred";
                    break;
                case WebExceptionStatus.ProxyNameResolutionFailure:
                    message = "The proxy name could not be resolved";
                    break;
                case WebExceptionStatus.ReceiveFailure:
                    message = "The underlying connection was closed: An unexpected error occurred on a receive";
                    break;
                case WebExceptionStatus.RequestCanceled:
                    message = "The underlying connection was closed: The request was canceled";
                    break;
                case WebExceptionStatus.RequestProhibitedByCachePolicy:
                    message = "The request was aborted: The request cache-only policy does not allow a network request and the response is not found in cache";
                    break;
                case WebExceptionStatus.SecureChannelFailure:
                    message = "The request was aborted: Could not create SSL/TLS secure channel";
                    break;
                case WebExceptionStatus.SendFailure:
                    message = "The underlying connection was closed: An unexpected error occurred on a send";
                    break;
                case WebExceptionStatus.ServerProtocolViolation:
                    message = "Error: The server committed a protocol violation";
                    break;
                case WebExceptionStatus.TrustFailure:
                    message = "The underlying connection was closed: Could not establish trust relationship for the SSL/TLS secure channel";
                    break;
                case WebExceptionStatus.Timeout:
                    message = "The operation has timed out";
                    break;
                case WebExceptionStatus.ProtocolError:
                    // Replaced a few lines later by the formatted status; for example a 404
                    // response gives "Protocol Error: (404) NotFound". This relies on wex.Response
                    // being an HttpWebResponse, because StatusCode is read from the cast result.
                    message = "Protocol Error";

                    var httpWebResponse = wex.Response as HttpWebResponse;

                    message = string.Format("Protocol Error: ({0}) {1}", (int)httpWebResponse.StatusCode, httpWebResponse.StatusCode);

                    break;
                // The remaining listed statuses return short labels rather than sentences.
                case WebExceptionStatus.CacheEntryNotFound:
                    message = "CacheEntryNotFound";
                    break;
                case WebExceptionStatus.MessageLengthLimitExceeded:
                    message = "MessageLengthLimitExceeded";
                    break;
                case WebExceptionStatus.Pending:
                    message = "Pending";
                    break;
                case WebExceptionStatus.RequestProhibitedByProxy:
                    message = "RequestProhibitedByProxy";
                    break;
                case WebExceptionStatus.UnknownError:
                    message = "Unknown Error";
                    break;
                case WebExceptionStatus.Success:
                    message = "Success";
                    break;
                default:
                    // Reached only by status values not named above. It keeps both the status name
                    // and the original text, as "Status [Message]".
                    message = string.Format("{0} [{1}]", wex.Status, wex.Message);
                    break;
            }

            return message;
        }

    }
}
