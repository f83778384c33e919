using System;
using System.Net;
using System.Net.Http;

namespace GALLANIX.RALDEZO.Common.Net
{
    /// <summary>
    /// What an HttpRequestException says went wrong, from the WebException inside it or, failing
    /// that, from its messages.
    /// </summary>
    public static class HttpRequestExceptionExtensions
    {
        public static bool IsConnectionClosedException(this HttpRequestException ex)
        {
            return HasStatus(ex, WebExceptionStatus.ConnectionClosed, WebExceptionStatus.ConnectFailure, WebExceptionStatus.ReceiveFailure,
                WebExceptionStatus.SendFailure, WebExceptionStatus.KeepAliveFailure) || Mentions(ex, "connection was closed");
        }

        public static bool IsDnsLookupException(this HttpRequestException ex)
        {
            return HasStatus(ex, WebExceptionStatus.NameResolutionFailure, WebExceptionStatus.ProxyNameResolutionFailure) || Mentions(ex, "could not be resolved");
        }

        public static bool IsInternalServerErrorException(this HttpRequestException ex)
        {
            return Util.IsHttpError(ex, (int)HttpStatusCode.InternalServerError);
        }

        public static bool IsTimeOutException(this HttpRequestException ex)
        {
            return HasStatus(ex, WebExceptionStatus.Timeout) || Mentions(ex, "timed out");
        }

        public static bool IsVirusInfectedException(this HttpRequestException ex)
        {
            return Mentions(ex, "virus");
        }

        private static bool HasStatus(Exception ex, params WebExceptionStatus[] statuses)
        {
            for (var inner = ex; inner != null; inner = inner.InnerException)
            {
                if (inner is WebException web && Array.IndexOf(statuses, web.Status) >= 0)
                {
                    return true;
                }
            }

            return false;
        }

        private static bool Mentions(Exception ex, string text)
        {
            return Util.WalkExMessages(ex).IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
