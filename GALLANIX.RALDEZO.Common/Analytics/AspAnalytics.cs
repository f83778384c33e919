using System;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;
using GALLANIX.Common.Configuration;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Table;

namespace GALLANIX.RALDEZO.Common.Analytics
{
    /// <summary>
    /// Stores one row per order and contact in table storage: orderId is the partition key,
    /// contactId the row key.
    /// </summary>
    public class AspAnalytics
    {
        private static string TelemetryConnectionString => CommonSettingsManager.CommonSettings["Telemetry Storage Connection String"];
        private const string TelemetryTableName = "PasswordReceptionPageOld";
        private readonly string _source;

        public AspAnalytics(string source)
        {
            _source = source;
        }

        /// <summary>
        /// Reads the existing row first so the visit count increases by one, for example 2 stored
        /// becomes 3; with no row it starts at 1.
        /// </summary>
        public Task TelemetryEnteredPageAsync(Guid contactId, Guid orderId, DateTime? firstEmailSent, string browser, CancellationToken cancellationToken)
        {
            return Task.Run(async () =>
            {
                var t = (TelemetryData)(await GetTelemetry(contactId, orderId))?.Result;
                // When no first email time is known the days value is written as -1.
                await AddTelemetry(contactId, orderId, (t?.VisitedPageCount ?? 0) + 1,
                    firstEmailSent != null
                        ? (DateTime.UtcNow - firstEmailSent.GetValueOrDefault()).TotalDays
                        : -1, status: "Page Loaded", browser: browser);
            });
        }

        public Task TelemetryCompletePageAsync(Guid contactId, Guid orderId, string status, CancellationToken cancellationToken)
        {
            return Task.Run(async () =>
            {
                var t = (TelemetryData)(await GetTelemetry(contactId, orderId))?.Result;
                // Adds the minutes since the stored load time to any completion time already
                // saved, e.g. 5 stored plus 3 since load gives 8.
                var elapsed = (DateTime.UtcNow - (t?.LoadPageTime ?? DateTime.UtcNow)) + TimeSpan.FromMinutes(t?.CompletionTimeMinutes ?? 0);
                // Missing rows default to one visit and zero days, and the browser is carried over
                // from the stored row.
                await AddTelemetry(contactId, orderId, t?.VisitedPageCount ?? 1, t?.SinceTimeSentFirstEmailInDays ?? 0, elapsed.TotalMinutes, status, t?.Browser);
            });
        }

        private static async Task<TableResult> GetTelemetry(Guid contactId, Guid orderId)
        {
            var table = GetTable();
            var select = TableOperation.Retrieve<TelemetryData>(orderId.ToString(), contactId.ToString());
            return await table.ExecuteAsync(select);
        }

        private Task AddTelemetry(Guid contactId, Guid orderId, int visitedTimes,
            double startEmail, double? completionTime = null, string status = null, string browser = null)
        {
            var table = GetTable();
            // InsertOrMerge keeps stored properties that this write leaves null, and every write
            // stamps LoadPageTime with the current time.
            var insertOrReplaceOperation = TableOperation.InsertOrMerge(new TelemetryData(_source, orderId, contactId,
                visitedTimes, startEmail, DateTime.UtcNow, completionTime, status, browser));
            return table.ExecuteAsync(insertOrReplaceOperation);
        }

        [DataContract]
        private class TelemetryData : TableEntity
        {
            public TelemetryData() { }

            public TelemetryData(string source, Guid orderId, Guid contactId, int visitedPageCount,
                double? sinceTimeSentFirstEmailInDays, DateTime? loadPageTime,
                double? completionTimeMinutes, string status, string browser) : base(orderId.ToString(), contactId.ToString())
            {
                Source = source;
                VisitedPageCount = visitedPageCount;
                SinceTimeSentFirstEmailInDays = sinceTimeSentFirstEmailInDays;
                LoadPageTime = loadPageTime;
                CompletionTimeMinutes = completionTimeMinutes;
                Status = status;
                Browser = browser;
            }

            [DataMember(Name = "source")] public string Source { get; set; }

            [DataMember(Name = "visitedPageCount")]
            public int VisitedPageCount { get; set; }

            /// <summary>
            /// The load time is stored under the name "sentFirstEmailOn"; renaming it would break
            /// reading existing rows.
            /// </summary>
            [DataMember(Name = "sentFirstEmailOn")]
            public DateTime? LoadPageTime { get; set; }

            public double? SinceTimeSentFirstEmailInDays { get; set; }

            [DataMember(Name = "completionTime")]
            public double? CompletionTimeMinutes { get; set; }

            [DataMember(Name = "status")]
            public string Status { get; set; }
            
            [DataMember(Name = "browser")]
            public string Browser { get; set; }
        }

        /// <summary>
        /// Returns null if the connection string cannot be parsed; callers then fail on
        /// ExecuteAsync.
        /// </summary>
        private static CloudTable GetTable()
        {
            try
            {
                var storageAccount = CloudStorageAccount.Parse(TelemetryConnectionString);
                var tableClient = storageAccount.CreateCloudTableClient();
                // The one day limit stops the client from giving up on slow table requests.
                tableClient.DefaultRequestOptions = new TableRequestOptions() { MaximumExecutionTime = TimeSpan.FromDays(1) };
                var table = tableClient.GetTableReference(TelemetryTableName);
                return table;
            }
            catch (Exception)
            {
            }

            return null;
        }
    }
}
