/*
 * Keeps one device connection to an Azure IoT Hub, receiving cloud-to-device messages and direct
 * method calls and sending queued device messages back. TryConnectAsync creates and opens the
 * DeviceClient, and switches between AMQP and MQTT over WebSockets when that fails.
 * ReceiveMessagesAsync then loops for good: each message raises MessageReceivedEvent, and each
 * pass sends at most one message from the queue that SendDataToCloudAsync also fills. The
 * 'command' direct method raises the same event, and must be registered only after a client
 * exists. Repeated or expired-token authorization failures raise RefreshTokenEvent and end the
 * loop; persistent failures or high memory end the process.
 */
#region

using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Azure.Devices.Client;
using Microsoft.Azure.Devices.Client.Exceptions;
using Microsoft.Azure.Devices.Shared;

using Newtonsoft.Json;
using BravoTro.Common.IoT.Model;
using BravoTro.MigrationAssistant.Helpers.Logging;

#endregion

namespace OutlookAssistantSCM
{
	public class SCMConnector : IDisposable
	{
		#region constants

		public const int DefaultOperationTimeoutSeconds = 120;
		public const int ReceiveTryDelaySeconds = 10;

		#endregion

		private DeviceClient _deviceClient;
		private readonly ConcurrentQueue<DeviceMessage> _deviceMessages = new ConcurrentQueue<DeviceMessage>();
		private TransportType _protocol = TransportType.Amqp_WebSocket_Only;
		/// <summary>
		/// Static, so it is shared by every instance: at most one receive loop runs in the process
		/// at a time. It is 1 while a loop is running and 0 otherwise.
		/// </summary>
		private static int _listenerCounter;
		/// <summary>
		/// Consecutive receive failures at which the process exits. A pass that completes without
		/// an exception resets the count.
		/// </summary>
		private const int MaxFailureAllowed = 100;
		// IoT-SCM documented server transient error retry policy
		private readonly ExponentialBackoff _retryPolicy = new ExponentialBackoff(5,
			TimeSpan.FromMilliseconds(100),
			TimeSpan.FromSeconds(10),
			TimeSpan.FromMilliseconds(100));

		public event EventHandler<string> MessageReceivedEvent;
		public event EventHandler<string> RefreshTokenEvent;

		public async Task<bool> TryConnectAsync(string deviceToken)
		{
			try
			{
				// Kept so the PlatformNotSupportedException handler in the receive loop can
				// reconnect with the other protocol.
				_deviceToken = deviceToken;
				_deviceClient = DeviceClient.CreateFromConnectionString(deviceToken, _protocol);
				_deviceClient.SetRetryPolicy(_retryPolicy);
				await _deviceClient.OpenAsync().ConfigureAwait(false);
				ClientAppLogging.Log("SCM device client (re)created.", TraceEventType.Verbose);
				return true;
			}
			catch (Exception ex)
			{
				ClientAppLogging.Log(
					$"SCM Connection failed with protocol {_protocol} failed due to {ex.Message}",
					TraceEventType.Verbose);
				// After a failure the next attempt uses the other transport. If only OpenAsync
				// threw, _deviceClient keeps the client that did not open.
				SwapProtocol();
				return false;
			}
		}

		protected virtual void OnMessageReceivedEvent(string s)
		{
			ClientAppLogging.Log("OnPollnow event invoked OnMessageReceivedEvent", TraceEventType.Verbose);
			MessageReceivedEvent?.Invoke(this, s);
		}

		protected virtual void OnRefreshToken(string s)
		{
			ClientAppLogging.Log("SCM Token Expired event invoked OnRefreshToken", TraceEventType.Verbose);
			RefreshTokenEvent?.Invoke(this, s);
		}

		public async Task RegisterForCloudMethodNotificationAsync()
		{
			// Allows up to 10 attempts, each 10 seconds apart. The count shown in the log goes
			// down from 10.
			var retry = ReceiveTryDelaySeconds;

			while (retry > 0)
			{
				try
				{
					// Uses _deviceClient, so TryConnectAsync must have created a client first.
					_deviceClient.SetMethodHandlerAsync("command", OnPollnow, null).Wait();
					ClientAppLogging.Log("Successfully Setup SCM Method handler for method name 'command'", TraceEventType.Verbose);
					break;
				}
				catch (Exception ex)
				{
					ClientAppLogging.LogExceptionStack($"Failed to setup Method Handler, going to retry after 10 secs delay, attempt {retry}", ex, TraceEventType.Error);
					await Task.Delay(10000);
				}
				finally
				{
					retry--;
				}
			}
		}

		public async Task ReceiveMessagesAsync(string deviceToken)
		{
			// Only the call that moves the counter from 0 to 1 goes on. The others return here,
			// before the try, so the finally below never decrements on their behalf.
			if (Interlocked.CompareExchange(ref _listenerCounter, 1, 0) != 0)
			{
				return;
			}

			ClientAppLogging.Log("ReceiveMessagesAsync executing...", TraceEventType.Verbose);

			await TryConnectAsync(deviceToken);

			try
			{
				// A token no client can be made from leaves none to receive on: the client is asked
				// for a new token, as for an expired one. A client that did not open is opened again
				// by the calls below.
				if (_deviceClient == null)
				{
					OnRefreshToken("RefreshToken");
					return;
				}

				int failureCountUnauthorized = 0;
				var failureCount = 0;
				var watch = new Stopwatch();
				watch.Start();

				while (true)
				{
					try
					{
						// Forcing a full collection here is costly, so memory is measured only
						// after 30 minutes have passed.
						if (watch.Elapsed > TimeSpan.FromMinutes(30)) // log memory every 30 mins.
						{
							ClientAppLogging.Log(
								$"ReceiveMessagesAsync Capture memory Memory: {GC.GetTotalMemory(true) / 1048576} MB",
								TraceEventType.Verbose);
							watch.Restart();
						}

						using (var receivedMessage =
							await _deviceClient.ReceiveAsync(TimeSpan.FromSeconds(DefaultOperationTimeoutSeconds))
								.ConfigureAwait(false))
						{
							// A null message means nothing arrived within the 120-second timeout;
							// the pass still counts as a success.
							if (receivedMessage != null)
							{
								ClientAppLogging.Log(
									"ReceiveMessagesAsync received.",
									TraceEventType.Verbose);

								var messageData = Encoding.ASCII.GetString(receivedMessage.GetBytes());
								OnMessageReceivedEvent(messageData);

								// Completing only after the event handlers return means a message
								// is acknowledged to the hub only once it has been handed over.
								await _deviceClient.CompleteAsync(receivedMessage).ConfigureAwait(false);

								var reportedProperties = new TwinCollection();
								reportedProperties["DateTimeLastCommandProcessed"] = DateTime.Now;
								await _deviceClient.UpdateReportedPropertiesAsync(reportedProperties).ConfigureAwait(false);
							}
						}

						failureCount = 0;
					}
					catch (TimeoutException)
					{
						failureCount++;
					}
					catch (UnauthorizedException authException)
					{
						failureCount++;
						failureCountUnauthorized++;
						ClientAppLogging.Log(
							$"ReceiveMessagesAsync UnauthorizedException {authException.Message} Failure count: {failureCountUnauthorized}",
							TraceEventType.Verbose);
						// Leaves on the sixth unauthorized failure, or at once when the hub
						// reports an expired token. Returning lets the finally release the loop
						// guard, so the next ReceiveMessagesAsync call can run with a fresh token.
						if (failureCountUnauthorized > 5 || IsTokenExpired(authException))
						{
							OnRefreshToken("RefreshToken");
							return;
						}
					}
					catch (PlatformNotSupportedException)
					{
						SwapProtocol();
						await TryConnectAsync(_deviceToken);
					}
					catch (Exception iotHubException)
					{
						failureCount = await LogAndBackoffAsync(failureCount, iotHubException);
					}

					// The memory limit is 300 * 1024 * 1024 = 314,572,800 bytes, measured after a
					// forced collection.
					if (failureCount >= MaxFailureAllowed || GC.GetTotalMemory(true) > 300 * 1024 * 1024)
					{
						ClientAppLogging.Log(
							$"Exiting due to execptions SCM will be restarted in 2 minutes, Memory: {GC.GetTotalMemory(true) / 1048576} MB",
							TraceEventType.Verbose);
						Environment.Exit(0);
					}

					// Runs after every pass, successful or not, so queued messages drain one per
					// pass at the receive timeout's pace.
					await SendMessageAsync().ConfigureAwait(false);
				}
			}
			catch (Exception ex)
			{
				ClientAppLogging.LogExceptionStack("RegisterToReceiveDataAsync outer err ", ex, TraceEventType.Verbose);
				return;
			}
			finally
			{
				ClientAppLogging.Log("ReceiveMessagesAsync exiting..", TraceEventType.Verbose);
				Interlocked.Decrement(ref _listenerCounter);
			}
		}

		private async Task SendMessageAsync()
		{
			if (_deviceMessages.Count > 0)
			{
				// TryDequeue is still checked because another caller of SendDataToCloudAsync may
				// take the item between the Count test and here.
				if (_deviceMessages.TryDequeue(out var data))
				{
					try
					{
						var serialData = JsonConvert.SerializeObject(data);
						var iotdata = new Message(Encoding.ASCII.GetBytes(serialData));
						if (!string.IsNullOrEmpty(data.MessageType))
						{
							iotdata.Properties.Add("messageType", data.MessageType);
						}

						await _deviceClient.SendEventAsync(iotdata).ConfigureAwait(false);
					}
					catch (Exception ex)
					{
						// A message that failed to send goes back to the end of the queue, behind
						// any newer ones, and is retried on a later pass.
						_deviceMessages.Enqueue(data);
						ClientAppLogging.Log("SendMessageAsync failed to send " + ex.Message, TraceEventType.Verbose);
					}
				}
			}
		}

		private async Task<int> LogAndBackoffAsync(int failureCount, Exception iothubException)
		{
			failureCount++;
			// Only every tenth failure is logged, e.g. at counts 10, 20 and 30.
			if (failureCount % ReceiveTryDelaySeconds == 0)
			{
				ClientAppLogging.Log(
					$"ReceiveMessagesAsync inner err {iothubException.Message} Type {iothubException.GetType()} failure count: {failureCount} Memory: {GC.GetTotalMemory(true) / 1048576} MB",
					TraceEventType.Verbose);
			}

			// Waits 5 seconds per failure, up to 120 seconds: 1 failure waits 5 s, 10 wait 50 s,
			// and 24 or more wait the full 120 s.
			await Task.Delay(Math.Min(DefaultOperationTimeoutSeconds * 1000, failureCount * 5 * 1000));
			return failureCount;
		}

		private bool IsTokenExpired(UnauthorizedException authException)
		{
			return authException?.Message?.Contains("The specified SAS token is expired") == true;
		}

		public async Task SendDataToCloudAsync(DeviceMessage data)
		{
			_deviceMessages.Enqueue(data);
			await SendMessageAsync().ConfigureAwait(false);
		}

		/// <summary>
		/// Sends status 200 with the same body even when an event handler throws; the exception is
		/// only logged.
		/// </summary>
		public Task<MethodResponse> OnPollnow(MethodRequest methodRequest, object userContext)
		{
			var result = "'Poll now initiated'";

			try
			{
				OnMessageReceivedEvent(methodRequest.DataAsJson);
				ClientAppLogging.Log("OnPollnow event received from SCM", TraceEventType.Verbose);
			}
			catch (Exception ex)
			{
				ClientAppLogging.Log(
					$"Failed to update Reported Property commandConfig to SCM {_deviceClient} {ex}",
					TraceEventType.Verbose);

			}

			return Task.FromResult(new MethodResponse(Encoding.UTF8.GetBytes(result), 200));
		}

		private string _deviceToken;

		/// <summary>
		/// Returns null on success, or else the error text.
		/// </summary>
		public async Task<string> SendHeartbeatAsync()
		{
			string error = null;
			try
			{
				var reportedProperties = new TwinCollection();
				reportedProperties["heartbeat"] = DateTime.UtcNow.Ticks;

				// Send the reported properties to IoT Hub.
				await _deviceClient.UpdateReportedPropertiesAsync(reportedProperties).ConfigureAwait(false);
			}
			catch (AggregateException aggEx)
			{
				foreach (var ex in aggEx.InnerExceptions)
				{
					// Each inner message is added on its own line, after a leading space; error
					// starts out null, so the text begins with a line break.
					error += Environment.NewLine + " " + ex.Message;
				}
			}
			catch (Exception ex)
			{
				error = ex.Message;
			}

			return error;
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		private bool _disposed = false;
		/// <summary>
		/// The _disposed flag makes later calls do nothing. The handler is removed before the
		/// client is closed, and both calls block until they finish.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (!_disposed)
			{
				if (disposing)
				{
					_deviceClient?.SetMethodHandlerAsync("command", null, null).Wait();
					_deviceClient?.CloseAsync().Wait();
				}
				_disposed = true;
			}
		}

		/// <summary>
		/// Toggles between MQTT and AMQP over WebSockets; any value other than MQTT becomes MQTT.
		/// </summary>
		private void SwapProtocol()
		{
			if (_protocol == TransportType.Mqtt_WebSocket_Only)
			{
				_protocol = TransportType.Amqp_WebSocket_Only;
				return;
			}

			_protocol = TransportType.Mqtt_WebSocket_Only;
		}
	}
}
