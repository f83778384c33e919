/*
 * Sends request objects to the web service. Each public static method pairs its request with one
 * endpoint constant and hands both to CallWebService, which posts through WCFRESTHelper and
 * returns the CVWebServiceReturn. Two static fields are shared by every call from every thread: a
 * failure counter and the last logged error text, which keep repeated failures from flooding the
 * log. Only issue reports are retried; every other endpoint gets one attempt, and the exception
 * from the last failed attempt is rethrown to the caller. A reply that carries an ErrorMessage is
 * still returned, not thrown.
 */
namespace BravoTro.MigrationAssistant.ClientFramework
{
    using System;
    using System.Diagnostics;
    using System.Threading;

    using BravoTro.MigrationAssistant.Common.Constants;
    using BravoTro.MigrationAssistant.Helpers;
    using BravoTro.MigrationAssistant.Helpers.Logging;
    using BravoTro.MigrationAssistant.WebServiceObjects;

    public class WebServiceClient
    {
        /// <summary>
        /// Counts failures across all endpoints since the last clean reply. Both error replies and
        /// exceptions add to it, and a reply without an ErrorMessage sets it back to zero.
        /// </summary>
        private static volatile int failedWebServiceCalls = 0;
        /// <summary>
        /// Holds the description of the last logged error reply; an error reply with a different
        /// description is logged at once, even between throttled counts.
        /// </summary>
        private static string lastWebServiceFailureMessage = "";

        public static CVWebServiceReturn VerifyCommunication(CommunicationRequest CommunicationRequest)
        {
            return CallWebService(CommunicationRequest, ApplicationConstants.WebServiceEndPoints.VerifyCommunication);
        }

        public static CVWebServiceReturn RegisterUser(UserRegistrationRequest RegistrationRequest)
        {
            return CallWebService(RegistrationRequest, ApplicationConstants.WebServiceEndPoints.RegisterUser);
        }

        public static CVWebServiceReturn PostProfileAndStore(PostProfileAndStoreRequest PostProfileAndStoreRequest)
        {
            return CallWebService(PostProfileAndStoreRequest, ApplicationConstants.WebServiceEndPoints.PostProfileAndStore);
        }

        public static CVWebServiceReturn PostComputerInventory(InventoryRequest InventoryRequest)
        {
            return CallWebService(InventoryRequest, ApplicationConstants.WebServiceEndPoints.PostInventory);
        }

        public static CVWebServiceReturn PostMeasurement(MeasurementReportRequest MeasurementReportRequest)
        {
            return CallWebService(MeasurementReportRequest, ApplicationConstants.WebServiceEndPoints.PostMeasurementReport);
        }

        public static CVWebServiceReturn PostMigrationUpdate(MigrationUpdateRequest MigrationUpdateRequest)
        {
            return CallWebService(MigrationUpdateRequest, ApplicationConstants.WebServiceEndPoints.PostMigrationUpdate);
        }

        /// <summary>
        /// This is the only endpoint that CallWebService tries more than once.
        /// </summary>
        public static CVWebServiceReturn PostIssueReport(IssueReportRequest IssueReportRequest)
        {
            return CallWebService(IssueReportRequest, ApplicationConstants.WebServiceEndPoints.PostIssueReport);
        }

        public static CVWebServiceReturn PostBusinessRules(BusinessRulesRequest BusinessRulesRequest)
        {
            return CallWebService(BusinessRulesRequest, ApplicationConstants.WebServiceEndPoints.PostBusinessRules);
        }

        public static CVWebServiceReturn GetClientActions(GetClientActionsRequest ClientActionsRequest)
        {
            return CallWebService(ClientActionsRequest, ApplicationConstants.WebServiceEndPoints.GetClientActions);
        }

        public static CVWebServiceReturn GetServiceActions(GetServiceActionsRequest ServiceActionsRequest)
        {
            return CallWebService(ServiceActionsRequest, ApplicationConstants.WebServiceEndPoints.GetServiceActions);
        }

        public static CVWebServiceReturn GetIoTToken(IoTTokenRequest IoTTokenRequest)
        {
            return CallWebService(IoTTokenRequest, ApplicationConstants.WebServiceEndPoints.GetIoTToken);
        }

        public static CVWebServiceReturn ReportAction(ReportActionRequest ReportRequest)
        {
            return CallWebService(ReportRequest, ApplicationConstants.WebServiceEndPoints.ReportAction);
        }

        private static CVWebServiceReturn CallWebService(RequestMessage request, string WebServiceEndPoint)
        {
            // Taken once before the loop, so the elapsed time in a failure log includes earlier
            // attempts and sleeps. For example, a second issue-report failure shows at least 15
            // seconds.
            var DateSent = DateTime.UtcNow;
            // if its the issue report, retry before giving up
            Exception lastException = null;
            // Three attempts for issue reports, one for every other endpoint.
            var tries = (WebServiceEndPoint == ApplicationConstants.WebServiceEndPoints.PostIssueReport) ? 3 : 1;
            for (int i = 0; i < tries; i++)
            {
                try
                {
                    var WebServiceReturn = (CVWebServiceReturn)WCFRESTHelper.ReturnPostMethodObject(request, WebServiceEndPoint, typeof(CVWebServiceReturn));

                    if (WebServiceReturn.ErrorMessage != null)
                    {
                        failedWebServiceCalls++;
                        // Logs the 1st, 31st, 61st and later failures at that step (count mod 30
                        // equals 1), plus any failure whose description differs from the last
                        // logged one.
                        if (failedWebServiceCalls % 30 == 1 || WebServiceReturn.ErrorMessage.Description != lastWebServiceFailureMessage)
                        {
                            ClientAppLogging.Log(string.Format("The web service at {0} returned error code: {1}. {2} (Failed calls: {3})", WebServiceEndPoint, WebServiceReturn.ErrorMessage.ErrorCode, WebServiceReturn.ErrorMessage.Description, failedWebServiceCalls),
                                TraceEventType.Error,
                                1000502);
                            lastWebServiceFailureMessage = WebServiceReturn.ErrorMessage.Description;
                        }
                    }
                    else if (failedWebServiceCalls > 0)
                    {
                        // A clean reply after failures logs the failure count once and then resets
                        // it.
                        ClientAppLogging.Log(string.Format("The web service at {0} succeeded after previous {1} failures", WebServiceEndPoint, failedWebServiceCalls),
                                    TraceEventType.Verbose,
                                    0);
                        failedWebServiceCalls = 0;
                    }

                    // i above zero means an earlier attempt failed. The log shows i + 1, so
                    // success on the second attempt reads as 2.
                    if (i >= 1)
                    {
                        ClientAppLogging.Log(string.Format("Succeeded in executing {0} in {1} retry", WebServiceEndPoint, (i + 1)),
                                    TraceEventType.Verbose,
                                    0);
                    }

                    return WebServiceReturn;
                }
                catch (Exception ex)
                {
                    // Starts from the exception's own message. A matching phrase below replaces
                    // it, and only the first match in this order counts.
                    var explanation = "An exception " + ex.Message;

                    failedWebServiceCalls++;

                    var elapsedTime = DateTime.UtcNow.Subtract(DateSent);
                    // Exceptions are throttled by count alone, so a changed message is not logged
                    // until the next 1-in-30 point.
                    if (failedWebServiceCalls % 30 == 1)
                    {
                        // ex.ToString() also includes inner exceptions and the stack trace, so
                        // text from a wrapped exception can match.
                        if (ex.ToString().Contains("forcibly closed"))
                        {
                            explanation = "connection was forcibly closed.";
                        }
                        else if (ex.ToString().Contains("closed unexpectedly"))
                        {
                            explanation = "connection was closed unexpectedly.";
                        }
                        else if (ex.ToString().Contains("underlying connection was closed"))
                        {
                            explanation = "underlying connection was closed.";
                        }
                        else if (ex.ToString().Contains("failed to respond"))
                        {
                            explanation = "server failed to respond.";
                        }
                        else if (ex.ToString().Contains("remote name could not be resolved"))
                        {
                            explanation = "address could not be resolved.";
                        }
                        else if (ex.ToString().Contains("timed out"))
                        {
                            explanation = "connection timed out.";
                        }
                        else if (ex.ToString().Contains("(503)") || ex.ToString().Contains("Server Unavailable"))
                        {
                            explanation = "server is unavailable (503).";
                        }

                        // Divides milliseconds by 1000 and shows three decimals, so 2345 ms is
                        // shown as 2.345 seconds.
                        ClientAppLogging.Log(string.Format("Web Service Request to {0} has failed after {1:0.000} seconds because the {2}. (Failed calls: {3})", WebServiceEndPoint, elapsedTime.TotalMilliseconds / 1000, explanation, failedWebServiceCalls),
                                    TraceEventType.Error,
                                    1000501);
                    }

                    lastException = ex;

                    // allow some time to have the service restarted
                    if (tries > 1)
                    {
                        // Only retried calls sleep: 15 seconds after the first failure and 120
                        // seconds after each later one, including the last. Three failures
                        // therefore block the calling thread for at least 255 seconds before the
                        // throw.
                        Thread.Sleep(i == 0 ? 15000 : 120000);
                    }

                    continue;
                }
            }

            // Reached only when every attempt threw, so lastException holds the last exception and
            // earlier ones are dropped.
            throw lastException;
        }

        public WebServiceClient()
        {
        }
    }
}
