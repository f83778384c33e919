/*
 * Runs Autodiscover against a list of candidate addresses and collects one response object per
 * address. The constructor normalizes the addresses from acquireAddresses. In test mode it starts
 * DetermineViabilities on a background task; otherwise it runs the caller's nonTestAction
 * synchronously. Both paths go through CheckErrorsSetWorkDone, which turns an escaping exception
 * into a failure entry and sets WorkDone last, so callers must check WorkDone before reading
 * Responses. In test mode each address gets its own mailbox check, and an exception for one
 * address becomes a FailureOther result for that address.
 */
using GALLANIX.Common.Types;
using GALLANIX.Common.Types.Autodiscover;
using GALLANIX.Common.Types.Constants;
using GALLANIX.Common.Types.Interfaces;
using GALLANIX.RALDEZO.Common.Net;
using GALLANIX.RALDEZO.EventManagement;
using BravoTro.MigrationAssistant.Helpers.Logging;
using CYDATIA.Client.Events;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace BravoTro.MigrationAssistant.Helpers
{
    public class ExploreAlternativeAutodiscoverPaths
    {
        public IAutodiscoverVectorRequest Request { get; set; }
        /// <summary>
        /// acquireAddresses is called once, synchronously, in both modes. In non-test mode with no
        /// nonTestAction, Responses ends as null and WorkDone is still set.
        /// </summary>
        public ExploreAlternativeAutodiscoverPaths(
            AutodiscoverOrigin target,
            IAutodiscoverVectorRequest request,
            bool testAutodiscover,
            Func<List<string>> acquireAddresses,
            Func<List<string>, List<IAutodiscoverVectorResponse>> nonTestAction = null)
        {
            AutodiscoverType = target;
            Request = request;
            TestAutodiscover = testAutodiscover;
            Addresses = NormalizedIncomingAddresses(acquireAddresses());

            // The task is neither stored nor awaited. The constructor returns before the work
            // ends, so WorkDone is the only completion signal and Responses may still be null at
            // that point.
            if (testAutodiscover) { Task.Factory.StartNew(DetermineViabilities); }
            else
            {
                CheckErrorsSetWorkDone(() =>
                {
                    Responses = nonTestAction != null ? nonTestAction(Addresses) : null;
                });
            }
        }

        public static List<string> NormalizedIncomingAddresses(IList<string> addresses)
        {
            return addresses.Where(address => !String.IsNullOrWhiteSpace(address))
                .Select(address => address.ToLower().StartsWith("http") ? address : "https://" + address).ToList();
        }

        public void DetermineViabilities()
        {
            CheckErrorsSetWorkDone(() =>
            {
                // Addresses are tried one after another in list order. ToList forces the lazy
                // Select, so every network call runs inside the error wrapper. Responses is
                // assigned only after all addresses finish.
                Responses = Addresses.Select(address =>
                {
                    IAutodiscoverVectorResponse autodiscoverResult;

                    try
                    {
                        autodiscoverResult = GetAutodiscoverResultFromAddress(Request, address);
                        // The cast below relies on GetAutodiscoverResultFromAddress returning an
                        // AutodiscoverResultBase. The expected values are copied on before the
                        // final result is set.
                        autodiscoverResult.ExpectedServer = Request.ExpectedServer;
                        autodiscoverResult.ExpectedProxy = Request.ExpectedProxy;
                        ((AutodiscoverResultBase)autodiscoverResult).SetAutodiscoverFinalResult();

                        LoggingHelper.Log(String.Format("Target Url {0} Expected server {1} and Proxy {2} Response server {3} proxy {4} Final Result {5}", address,
                          Request.ExpectedServer, Request.ExpectedProxy, autodiscoverResult.ResponseServer, autodiscoverResult.ResponseProxy, ((AutodiscoverResultBase)autodiscoverResult).AutodiscoverFinalResult));
                    }
                    catch (Exception exc)
                    {
                        // A failure here affects only this address. It becomes a FailureOther
                        // entry carrying the exception, and the remaining addresses are still
                        // tried.
                        LoggingHelper.Log("Exception in DetermineViabilities: " + exc.Message, TraceEventType.Verbose);
                        autodiscoverResult = new AutodiscoverResultBase
                        {
                            TargetUrl = address,
                            AutodiscoverFinalResult = AutodiscoverResult.FailureOther,
                            ExpectedProxy = Request.ExpectedProxy,
                            ExpectedServer = Request.ExpectedServer,
                            AutodiscoverType = AutodiscoverType,
                            OperationsException = exc,
                            Statuses = { string.Format("Exception caught on {0} on {1} for {2}.", "DetermineViabilities", AutodiscoverType, address) }
                        };
                    }
                    return autodiscoverResult;
                }).ToList();
            });
        }

        public bool WorkDone { get; set; }
        public bool TestAutodiscover { get; set; }
        public List<string> Addresses { get; set; }
        public List<IAutodiscoverVectorResponse> Responses { get; set; }
        public AutodiscoverOrigin AutodiscoverType { get; set; }

        /// <summary>
        /// Exceptions from work are not rethrown. A general failure entry is appended instead, and
        /// the list is created if work never assigned one. If the Select throws, the previous
        /// Responses is left as it was. finally sets WorkDone whether work succeeded or failed.
        /// </summary>
        private void CheckErrorsSetWorkDone(Action work)
        {
            try
            {
                work();
            }
            catch (Exception ex)
            {
                if (Responses == null) { Responses = new List<IAutodiscoverVectorResponse>(); }
                Responses.Add(new AutodiscoverResultBase
                {
                    AutodiscoverType = AutodiscoverType,
                    OperationsException = ex,
                    Statuses = { string.Format("General Exception failure caught on {0} on {1}", "DetermineViabilities", AutodiscoverType) }
                });
            }
            finally { WorkDone = true; }
        }

        /// <summary>
        /// Makes one mailbox Autodiscover call with the request's credentials. The Outlook version
        /// falls back to 15.0.4535 when none is given, and the timeout is in milliseconds. A
        /// malformed address makes new Uri throw, which the per-address catch handles. A null
        /// response is only logged.
        /// </summary>
        private IAutodiscoverVectorResponse GetAutodiscoverResultFromAddress(IAutodiscoverVectorRequest vector, string autodiscoverAddress, int timeout = 60000)
        {
            AutodiscoverResultBase autodiscoverResult = new AutodiscoverResultBase(vector);
            autodiscoverResult.AutodiscoverType = AutodiscoverType;
            autodiscoverResult.TargetUrl = autodiscoverAddress;

            LoggingHelper.Log("Autodiscover server for " + vector.UserName + " targeting " + autodiscoverAddress + ".", TraceEventType.Verbose);
            AutodiscoverMailboxCheck mailbox = new AutodiscoverMailboxCheck(vector.EmailAddress, vector.UserName, vector.UserPassword, new Uri(autodiscoverAddress), vector.OutlookVersion ?? "15.0.4535");
            autodiscoverResult.DiscoverResponse = mailbox.GetAutodiscoverResponse(timeout); // 60000

            if (autodiscoverResult.DiscoverResponse != null)
            {
                if (autodiscoverResult.DiscoverResponse.ResponseType == ResponseTypeEnum.OK)
                {
                    var statusMessage = "User name and password succeeded for " + vector.UserName + " targeting " + autodiscoverAddress + " and returned server '" + autodiscoverResult.DiscoverResponse.Server + "'.";
                    autodiscoverResult.Statuses.Add(statusMessage);
                    LoggingHelper.Log(statusMessage, TraceEventType.Information, 2000209);
                }
                else
                {
                    // For a non-OK response, the exception, text and HTTP code are copied from the
                    // response onto the result.
                    var statusMessage = String.Format("GetAutodiscoverResponse failed for '{0}' targeting '{1}' ResponseType: '{2}' ActualHttpCode: '{3}'", vector.UserName, autodiscoverAddress, autodiscoverResult.DiscoverResponse.ResponseType, autodiscoverResult.ActualHttpCode);

                    if (autodiscoverResult.DiscoverResponse.ResponseException != null)
                        statusMessage += " ResponseException is " + autodiscoverResult.DiscoverResponse.ResponseException.Message;

                    
                    LoggingHelper.Log(statusMessage, TraceEventType.Information);
                    autodiscoverResult.OperationsException = autodiscoverResult.DiscoverResponse.ResponseException;

                    autodiscoverResult.Statuses.Add(string.Format("{0}",autodiscoverResult.DiscoverResponse));

                    autodiscoverResult.HttpResultReason = autodiscoverResult.DiscoverResponse.ToString();
                    autodiscoverResult.ActualHttpCode = autodiscoverResult.DiscoverResponse.ActualHttpCode;
                    // Retry is true only for HTTP 408 (request timeout); every other non-OK code
                    // leaves it false.
                    autodiscoverResult.Retry = (autodiscoverResult.ActualHttpCode == 408);
                }
            }
            else
            {
                LoggingHelper.Log(String.Format("User name and password succeeded for '{0}' targeting '{1}' has null DiscoverResponse. ActualHttpCode: '{2}'", vector.UserName, autodiscoverAddress, autodiscoverResult.ActualHttpCode), TraceEventType.Information);
            }
            return autodiscoverResult;
        }
    }

}
