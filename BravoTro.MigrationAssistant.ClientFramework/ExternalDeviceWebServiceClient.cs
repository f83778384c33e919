/*
 * Posts request objects to three endpoints of an external device web service. Each public method
 * only pairs its request with its URL and goes through one shared call routine. That routine keeps
 * a static failure count shared by all endpoints, which limits how often errors are logged and is
 * reset on the next success. An error described in the response body is returned to the caller. A
 * thrown exception is logged, subject to the same limit, and then rethrown.
 */
using System;
using System.Diagnostics;
using BravoTro.MigrationAssistant.Common.Constants;
using BravoTro.MigrationAssistant.ExternalDeviceWebServiceObjects;
using BravoTro.MigrationAssistant.Helpers;
using BravoTro.MigrationAssistant.Helpers.Logging;
using BravoTro.MigrationAssistant.WebServiceObjects;

namespace BravoTro.MigrationAssistant.ClientFramework
{
	public class ExternalDeviceWebServiceClient
	{
		/// <summary>
		/// These URLs are built once, when the type is initialised, so a later change to the root
		/// setting does not alter them.
		/// </summary>
		public static string WebServiceBaseUrl = AppSettings.ExternalDeviceWebServiceRoot + @"ExternalDeviceEventsHandler.svc/";
		public static string PostExternalDeviceEventUrl = WebServiceBaseUrl + @"PostExternalDeviceEvent";
		public static string ExternalDeviceAuthorizationUrl = WebServiceBaseUrl + @"ExternalDeviceAuthorization";
		public static string GetExternalDeviceIoTTokenUrl = WebServiceBaseUrl + @"GetExternalDeviceIoTToken";

		/// <summary>
		/// Counts failures across all endpoints since the last successful call, including error
		/// responses as well as exceptions.
		/// </summary>
		private static volatile int failedWebServiceCalls = 0;
		/// <summary>
		/// Holds the description of the last error response that was logged, so that a changed
		/// description is logged at once.
		/// </summary>
		private static string lastWebServiceFailureMessage = "";

		public static ExternalDeviceWebServiceReturn PostExternalDeviceEvent(ExternalDeviceEventRequest EventRequest)
		{
			return CallWebService(EventRequest, PostExternalDeviceEventUrl);
		}

		public static ExternalDeviceWebServiceReturn PostExternalDeviceAuthorizationRequest(ExternalDeviceAuthorizationRequest AuthorizationRequest)
		{
			return CallWebService(AuthorizationRequest, ExternalDeviceAuthorizationUrl);
		}

		public static ExternalDeviceWebServiceReturn GetExternalDeviceIoTToken(ExternalDeviceIoTTokenRequest externalDeviceIoTTokenRequest)
		{
			return CallWebService(externalDeviceIoTTokenRequest, GetExternalDeviceIoTTokenUrl);
		}

		private static ExternalDeviceWebServiceReturn CallWebService(RequestMessage request, string WebServiceEndPoint)
		{
			ExternalDeviceWebServiceReturn result;
			DateTime start = DateTime.UtcNow;
			// This placeholder is thrown only if the loop never runs. Otherwise each pass either
			// returns or replaces it with the caught exception.
			Exception returnException = new Exception(@"Unknown External Device Web Service Exception");
			// With a single attempt the loop runs once. A higher limit would retry only after
			// exceptions, because any response returns immediately.
			int maxAttemptCount = 1;
			for (int attemptCount = 0; attemptCount < maxAttemptCount; attemptCount++)
			{
				try
				{
					var result2 = (ExternalDeviceWebServiceReturn)WCFRESTHelper.ReturnPostMethodObject(request, WebServiceEndPoint, typeof(ExternalDeviceWebServiceReturn));
					if (result2.ErrorMessage != null)
					{
						failedWebServiceCalls++;
						// The error is logged on failures 1, 31, 61 and so on, or whenever the
						// description differs from the last one logged. For example, the 5th
						// failure with a new description is logged.
						if ((failedWebServiceCalls % 30 == 1) || (result2.ErrorMessage.Description != lastWebServiceFailureMessage))
						{
							ClientAppLogging.Log(String.Format("The External Device Web Service at {0} returned error code: {1}. {2} (Failed calls: {3})", WebServiceEndPoint, result2.ErrorMessage.ErrorCode, result2.ErrorMessage.Description, failedWebServiceCalls), TraceEventType.Error, (int)MessageIDs.EXT_DEVICE_WS_RETURN_ERROR);
							lastWebServiceFailureMessage = result2.ErrorMessage.Description;
						}
					}
					else
					{
						//No error...
						if (failedWebServiceCalls > 0)
						{
							//If we were failing before, log this.
							ClientAppLogging.Log(String.Format("The External Device Web Service at {0} succeeded after previous {1} failures", WebServiceEndPoint, failedWebServiceCalls), TraceEventType.Verbose, (int)MessageIDs.UNKNOWN);
							failedWebServiceCalls = 0;
						}
					}
					// A response that carries an error message is still returned, not thrown, so
					// callers must check it.
					result = result2;
					return result;
				}
				catch (Exception e)
				{
					string failureReason = @"An exception " + e.Message;
					failedWebServiceCalls++;
					TimeSpan serviceTime = DateTime.UtcNow.Subtract(start);
					// Exceptions are limited by the count alone; a new message does not force a
					// log entry.
					if (failedWebServiceCalls % 30 == 1)
					{
						// The checks run against the full text of the exception, including inner
						// exceptions. The first match wins, and the chosen phrase completes the
						// log sentence after "because the". If nothing matches, the message stays
						// as "An exception" followed by the exception's message.
						if (e.ToString().Contains(@"forcibly closed"))
						{
							failureReason = @"connection was forcibly closed.";
						}
						else if (e.ToString().Contains(@"closed unexpectedly"))
						{
							failureReason = @"connection was closed unexpectedly.";
						}
						else if (e.ToString().Contains(@"underlying connection was closed"))
						{
							failureReason = @"underlying connection was closed.";
						}
						else if (e.ToString().Contains(@"failed to respond"))
						{
							failureReason = @"server failed to respond.";
						}
						else if (e.ToString().Contains(@"remote name could not be resolved"))
						{
							failureReason = @"address could not be resolved.";
						}
						else if (e.ToString().Contains(@"timed out"))
						{
							failureReason = @"connection timed out.";
						}
						else if (e.ToString().Contains(@"(503)") || e.ToString().Contains(@"Server Unavailable"))
						{
							failureReason = @"server is unavailable (503).";
						}
						// The elapsed time is shown in seconds with three decimals, so 1234 ms
						// prints as 1.234.
						ClientAppLogging.Log( string.Format("External Device Web Service Request to {0} has failed after {1:0.000} seconds because the {2}. (Failed calls: {3})", WebServiceEndPoint, serviceTime.TotalMilliseconds / 1000d, failureReason, failedWebServiceCalls), TraceEventType.Error, (int)MessageIDs.EXT_DEVICE_WEB_SERVICE_ERR);
					}
					returnException = e;

				}
			}
			throw returnException;
		}
	}
}
