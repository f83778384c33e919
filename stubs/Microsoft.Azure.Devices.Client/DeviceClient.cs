// Stand-in of the IoT hub device client (Microsoft.Azure.Devices.Client, not served): only the
// members OutlookAssistantSCM calls. The hub is a folder on this machine, named by the HostName of
// the connection string (the device token); the device's part of it is <hub>\<DeviceId>\:
//   events\*.json      one file per sent event: {"properties": {...}, "body": "<body text>"}
//   reported.json      the reported properties, merged on each update
//   inbox\*            each file is a cloud-to-device message whose bytes are the body; received in
//                      name order, deleted once completed (write it elsewhere and move it in)
//   methods\<id>.json  {"name": "<method>", "payload": <json>} invokes the direct method registered
//                      under that name; the answer is written beside it as <id>.response.json,
//                      {"status": <code>, "payload": "<result text>"}, and the request is removed
// The hub folder must exist; the device's folders are made on first use. A token whose
// SharedAccessSignature holds an expiry ("se=", Unix seconds) that has passed is rejected: every
// call then throws UnauthorizedException and direct methods are not delivered.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Azure.Devices.Client.Exceptions;
using Microsoft.Azure.Devices.Shared;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Microsoft.Azure.Devices.Client
{
    public enum TransportType
    {
        Amqp_WebSocket_Only,
        Mqtt_WebSocket_Only
    }

    public delegate Task<MethodResponse> MethodCallback(MethodRequest methodRequest, object userContext);

    public class DeviceClient
    {
        private const int PollMilliseconds = 200;
        private const string ResponseSuffix = ".response.json";
        private static readonly object Sync = new object();

        private readonly string _hubFolder;
        private readonly string _deviceFolder;
        private readonly DateTime? _expiresUtc;
        private readonly Dictionary<string, Tuple<MethodCallback, object>> _methods = new Dictionary<string, Tuple<MethodCallback, object>>();
        // Inbox files handed out by ReceiveAsync and not completed yet.
        private readonly HashSet<string> _locked = new HashSet<string>();
        private ExponentialBackoff _retryPolicy;
        private Timer _methodTimer;

        private DeviceClient(string hubFolder, string deviceId, DateTime? expiresUtc)
        {
            _hubFolder = hubFolder;
            _deviceFolder = Path.Combine(hubFolder, deviceId);
            _expiresUtc = expiresUtc;
        }

        /// <summary>
        /// Reads HostName (the hub folder), DeviceId and the expiry of the SharedAccessSignature, if
        /// any; the transport makes no difference to a folder.
        /// </summary>
        public static DeviceClient CreateFromConnectionString(string connectionString, TransportType transportType)
        {
            var parts = connectionString.Split(';').Select(p => p.Split(new[] { '=' }, 2)).Where(p => p.Length == 2)
                .ToDictionary(p => p[0].Trim(), p => p[1].Trim(), StringComparer.OrdinalIgnoreCase);
            if (!parts.TryGetValue("HostName", out var hub) || !parts.TryGetValue("DeviceId", out var device))
            {
                throw new ArgumentException("The connection string needs a HostName and a DeviceId.", nameof(connectionString));
            }

            DateTime? expiresUtc = null;
            if (parts.TryGetValue("SharedAccessSignature", out var signature))
            {
                var expiry = signature.Split(' ', '&').FirstOrDefault(f => f.StartsWith("se="));
                if (expiry != null)
                {
                    expiresUtc = DateTimeOffset.FromUnixTimeSeconds(long.Parse(expiry.Substring(3))).UtcDateTime;
                }
            }

            return new DeviceClient(hub, device, expiresUtc);
        }

        public void SetRetryPolicy(ExponentialBackoff retryPolicy)
        {
            _retryPolicy = retryPolicy;
        }

        public Task OpenAsync()
        {
            return Task.Run(() => Connect());
        }

        public Task CloseAsync()
        {
            StopMethods();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Registers the handler of a direct method, or removes it when the handler is null. The
        /// methods folder is watched while any handler is registered.
        /// </summary>
        public Task SetMethodHandlerAsync(string methodName, MethodCallback methodHandler, object userContext)
        {
            lock (Sync)
            {
                if (methodHandler == null)
                {
                    _methods.Remove(methodName);
                }
                else
                {
                    _methods[methodName] = Tuple.Create(methodHandler, userContext);
                }

                if (_methods.Count == 0)
                {
                    StopMethods();
                }
                else if (_methodTimer == null)
                {
                    _methodTimer = new Timer(_ => InvokeMethods(), null, 0, Timeout.Infinite);
                }
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Returns the first inbox message not handed out yet, or null when none came within the
        /// timeout.
        /// </summary>
        public async Task<Message> ReceiveAsync(TimeSpan timeout)
        {
            var watch = Stopwatch.StartNew();
            while (true)
            {
                Connect();
                lock (Sync)
                {
                    var file = Directory.GetFiles(Path.Combine(_deviceFolder, "inbox"))
                        .Where(f => !_locked.Contains(f) && !f.EndsWith(".tmp")).OrderBy(f => f, StringComparer.Ordinal).FirstOrDefault();
                    if (file != null)
                    {
                        byte[] body = null;
                        Retry(() => body = File.ReadAllBytes(file));
                        _locked.Add(file);
                        return new Message(body) { LockToken = file };
                    }
                }

                if (watch.Elapsed >= timeout)
                {
                    return null;
                }

                await Task.Delay(PollMilliseconds).ConfigureAwait(false);
            }
        }

        public Task CompleteAsync(Message message)
        {
            return Task.Run(() =>
            {
                Connect();
                lock (Sync)
                {
                    Retry(() => File.Delete(message.LockToken));
                    _locked.Remove(message.LockToken);
                }
            });
        }

        public Task SendEventAsync(Message message)
        {
            return Task.Run(() =>
            {
                Connect();
                var name = DateTime.UtcNow.ToString("yyyyMMddHHmmssfffffff") + "-" + Guid.NewGuid().ToString("N") + ".json";
                Write(Path.Combine(_deviceFolder, "events", name), new JObject
                {
                    ["properties"] = JObject.FromObject(message.Properties),
                    ["body"] = Encoding.UTF8.GetString(message.GetBytes())
                });
            });
        }

        public Task UpdateReportedPropertiesAsync(TwinCollection reportedProperties)
        {
            return Task.Run(() =>
            {
                Connect();
                lock (Sync)
                {
                    var file = Path.Combine(_deviceFolder, "reported.json");
                    var reported = File.Exists(file) ? JObject.Parse(File.ReadAllText(file)) : new JObject();
                    reported.Merge(reportedProperties.Properties);
                    Write(file, reported);
                }
            });
        }

        /// <summary>
        /// What the hub checks on every call: the token and the hub; the device's folders are made
        /// on first use.
        /// </summary>
        private void Connect()
        {
            if (_expiresUtc <= DateTime.UtcNow)
            {
                throw new UnauthorizedException($"The specified SAS token is expired (expiry {_expiresUtc:u}).");
            }

            if (!Directory.Exists(_hubFolder))
            {
                throw new DirectoryNotFoundException("IoT hub folder not found: " + _hubFolder);
            }

            foreach (var folder in new[] { "events", "inbox", "methods" })
            {
                Directory.CreateDirectory(Path.Combine(_deviceFolder, folder));
            }
        }

        private void InvokeMethods()
        {
            try
            {
                Connect();
                var requests = Directory.GetFiles(Path.Combine(_deviceFolder, "methods"), "*.json")
                    .Where(f => !f.EndsWith(ResponseSuffix)).OrderBy(f => f, StringComparer.Ordinal);
                foreach (var file in requests)
                {
                    try
                    {
                        var request = JObject.Parse(File.ReadAllText(file));
                        Tuple<MethodCallback, object> handler;
                        lock (Sync)
                        {
                            _methods.TryGetValue((string)request["name"] ?? string.Empty, out handler);
                        }

                        // A method no handler is registered for is answered 501 (not implemented).
                        var response = handler == null
                            ? new MethodResponse(new byte[0], 501)
                            : handler.Item1(new MethodRequest(request["payload"]?.ToString(Formatting.None)), handler.Item2).Result;
                        Write(file.Substring(0, file.Length - ".json".Length) + ResponseSuffix, new JObject
                        {
                            ["status"] = response.Status,
                            ["payload"] = Encoding.UTF8.GetString(response.Result ?? new byte[0])
                        });
                        File.Delete(file);
                    }
                    catch (Exception ex) when (ex is IOException || ex is JsonException)
                    {
                        // Still being written or unreadable: tried again on the next pass.
                    }
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedException)
            {
                // No link to the hub (no hub folder, or the token expired): nothing is delivered.
            }
            finally
            {
                lock (Sync)
                {
                    _methodTimer?.Change(PollMilliseconds, Timeout.Infinite);
                }
            }
        }

        private void StopMethods()
        {
            lock (Sync)
            {
                _methodTimer?.Dispose();
                _methodTimer = null;
            }
        }

        /// <summary>
        /// Writes the whole file beside its place, then moves it in.
        /// </summary>
        private void Write(string path, JToken content)
        {
            Retry(() =>
            {
                File.WriteAllText(path + ".tmp", content.ToString());
                File.Delete(path);
                File.Move(path + ".tmp", path);
            });
        }

        /// <summary>
        /// Runs a file access on the hub folder, retrying an IOException as the retry policy says.
        /// </summary>
        private void Retry(Action fileAccess)
        {
            for (var attempt = 0; ; attempt++)
            {
                try
                {
                    fileAccess();
                    return;
                }
                catch (IOException) when (_retryPolicy != null && attempt < _retryPolicy.RetryCount)
                {
                    Thread.Sleep(_retryPolicy.GetDelay(attempt));
                }
            }
        }
    }

    /// <summary>
    /// Retry policy for transient errors: here, a file access on the hub folder that fails.
    /// </summary>
    public class ExponentialBackoff
    {
        private readonly TimeSpan _minBackoff;
        private readonly TimeSpan _maxBackoff;
        private readonly TimeSpan _deltaBackoff;

        public ExponentialBackoff(int retryCount, TimeSpan minBackoff, TimeSpan maxBackoff, TimeSpan deltaBackoff)
        {
            RetryCount = retryCount;
            _minBackoff = minBackoff;
            _maxBackoff = maxBackoff;
            _deltaBackoff = deltaBackoff;
        }

        internal int RetryCount { get; }

        /// <summary>
        /// The minimum plus the delta times (2^attempt - 1), at most the maximum.
        /// </summary>
        internal TimeSpan GetDelay(int attempt)
        {
            var milliseconds = _minBackoff.TotalMilliseconds + _deltaBackoff.TotalMilliseconds * (Math.Pow(2, attempt) - 1);
            return TimeSpan.FromMilliseconds(Math.Min(_maxBackoff.TotalMilliseconds, milliseconds));
        }
    }
}
