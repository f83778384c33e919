/*
 * Builds a log search from whichever event fields are set on an instance, sends it to a log search
 * service, and reads back the matching events. QueryEvents sends the search request, and the JSON
 * reply carries a result-set id. GetQueryResults then fetches the events for that id. Both calls
 * go through GetRequest, which sends the username and password that the constructor reads from app
 * settings. ToString turns the non-null, non-zero properties of the base event type into the query
 * text. The remaining classes are the shapes that Json.NET fills from the two replies.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;

namespace GALLANIX.RALDEZO.Common.Loggly
{
  /// <summary>
  /// Deriving from LogglyEventJson lets the same fields that describe a returned event be set as
  /// search criteria; each set property becomes one query term.
  /// </summary>
  public class LogglyQuery : LogglyEventJson
  {
    const string SEARCH = "https://logsearch.example/apiv2/search";
    const string EVENTS = "https://logsearch.example/apiv2/events";

    /// <summary>
    /// Filled on the first ToString call and reused afterwards; it holds the base type's
    /// properties, so members declared on LogglyQuery itself never become terms.
    /// </summary>
    private PropertyInfo[] _propertyInfos;
    private readonly string _username;
    private readonly string _password;

    public LogglyQuery()
    {
      // Read once at construction; GetRequest attaches them as network credentials to both the
      // search and the events request.
      _username = ConfigurationManager.AppSettings["logglyUsername"];
      _password = ConfigurationManager.AppSettings["logglyPassword"];
    }

    // The search call returns an rsid, which is then used to fetch the matching events
    public LogglyEventsView QueryEvents(string[] tags = null, string from = "-2h", string until = "now", int totalNum = 500)
    {
      // With no criteria set, ToString yields an empty string and the query falls back to "*",
      // matching every event in the time window.
      var query = string.IsNullOrEmpty(ToString()) ? "*" : ToString();
      // Example: tags {"a","b"} give " tag:a,b", which is escaped as a whole on the next line,
      // while the query part was already escaped value by value in ToString.
      var tagString = (tags != null) ? " tag:" + string.Join(",", tags) : string.Empty;
      var url = new Uri($"{SEARCH}?q={query}{System.Uri.EscapeDataString(tagString)}&from={from}&until={until}&size={totalNum}");
      var httpResult = GetRequest(url);
      // The search reply is read as a map from names to LogglyRsid; only the "rsid" entry is used,
      // and a reply without it makes the indexer on the next line throw KeyNotFoundException.
      var rsids = JsonConvert.DeserializeObject<Dictionary<string, LogglyRsid>>(httpResult);
      return GetQueryResults(rsids["rsid"].id);
    }

    /// <summary>
    /// Second step of a query: the result-set id from the search reply selects which events the
    /// service returns.
    /// </summary>
    private LogglyEventsView GetQueryResults(int rsid)
    {
      var url = new Uri($"{EVENTS}?rsid={rsid}");
      var httpResult = GetRequest(url);
      return JsonConvert.DeserializeObject<LogglyEventsView>(httpResult);
    }

    /// <summary>
    /// Synchronous GET that returns the whole response body as text, gzip-decompressed; a
    /// non-success status makes GetResponse throw WebException, so no empty result is returned in
    /// that case.
    /// </summary>
    private string GetRequest(Uri url)
    {
      string httpResult = string.Empty;

      var request = (HttpWebRequest)WebRequest.Create(url);
      request.AutomaticDecompression = DecompressionMethods.GZip;
      request.Credentials = new NetworkCredential(_username, _password);
      using (var response = (HttpWebResponse)request.GetResponse())
      {
        using (Stream receiveStreamOb = response.GetResponseStream())
        {
          using (StreamReader reader = new StreamReader(receiveStreamOb))
          {
            httpResult = reader.ReadToEnd();
          }
        }
      }
      return httpResult;
    }

    public override string ToString()
    {
      if (_propertyInfos == null)
      {
        // BaseType is LogglyEventJson only while the runtime type is LogglyQuery itself; for a
        // subclass it would be LogglyQuery.
        _propertyInfos = this.GetType().BaseType.GetProperties();
      }
      // url escape individual values not entire query
      var sb = new StringBuilder();
      // The zero check drops int properties such as ThreadId left at their default, so 0 cannot be
      // searched for; strings are kept whenever non-null, including empty ones.
      var criteria = _propertyInfos.Where(prop => prop.GetValue(this) != null && !prop.GetValue(this).Equals(0));
      foreach (var prop in criteria)
      {
        var val = prop.GetValue(this);
        // timestamp is never sent as a term, even when set.
        if (prop.Name != "timestamp")
        {
          // A "NOT " prefix negates the term: Severity = "NOT Error" becomes
          // NOT%20json.Severity:%22Error%22%20, i.e. NOT json.Severity:"Error".
          if (val.ToString().StartsWith("NOT "))
          {
            sb.Append($"NOT%20json.{prop.Name}:%22{System.Uri.EscapeDataString(val.ToString().Replace("NOT ", ""))}%22%20");
          }
          else
          {
            // Example: Severity = "Error" appends json.Severity:%22Error%22%20, a quoted exact
            // match followed by an encoded space that separates it from the next term.
            sb.Append($"json.{prop.Name}:%22{System.Uri.EscapeDataString(val.ToString())}%22%20");
          }
        }
      }
      return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// Input is in milliseconds; it is divided by 1000 and rounded to whole seconds with
    /// Math.Round's default to-even rule, so 1500 ms gives 2 s and 2500 ms also gives 2 s, as UTC.
    /// </summary>
    public static DateTime FromUnixTime(long unixTime)
    {
      var epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
      return epoch.AddSeconds(Math.Round(unixTime / 1000.0d));
    }
  }

  /// <summary>
  /// Entry of the search reply; id is the result-set id that QueryEvents passes to GetQueryResults.
  /// </summary>
  public class LogglyRsid
  {
    public string status { get; set; }
    public long date_from { get; set; }
    public float elapsed_time { get; set; }
    public long date_to { get; set; }
    public int id { get; set; }
  }

  /// <summary>
  /// Body of the events reply; events holds one page of matches, and total_events is the count the
  /// service reports.
  /// </summary>
  public class LogglyEventsView
  {
    public long total_events { get; set; }
    public int page { get; set; }
    public LogglyEvents[] events { get; set; }
  }

  public class LogglyEvents
  {
    public string raw { get; set; }
    public string[] logtypes { get; set; }
    public long timestamp { get; set; }
    public object unparsed { get; set; }
    public string logmsg { get; set; }
    public string id { get; set; }
    public string[] tags { get; set; }
    public LogglyEvent @event { get; set; }
  }

  /// <summary>
  /// Each part is null when the reply has no matching section for that event.
  /// </summary>
  public class LogglyEvent
  {
    public LogglyEventJson json { get; set; }
    public LogglyEventSyslog syslog { get; set; }
    public LogglyEventHttp http { get; set; }
  }

  /// <summary>
  /// Property names must match the JSON keys exactly, both for deserializing events and for
  /// building json.&lt;Name&gt; query terms; names that differ only in case, such as UserName and
  /// Username, are separate fields.
  /// </summary>
  public class LogglyEventJson
  {
    public string timestamp { get; set; }
    public string Address { get; set; }
    public string Assembly { get; set; }
    public string CTPRequestType { get; set; }
    public string Class { get; set; }
    public string Context { get; set; }
    public string PublicFoldername { get; set; }
    public string Domain { get; set; }
    public string Error_Details { get; set; }
    public string Event { get; set; }
    public string ExMsg { get; set; }
    public string HostName { get; set; }
    public string ItemType { get; set; }
    public string Message { get; set; }
    public string Prefix { get; set; }
    public string RespectCTPCountry { get; set; }
    public string RoleInstanceId { get; set; }
    public string RoleName { get; set; }
    public string ServerName { get; set; }
    public string ServerTime { get; set; }
    public string Severity { get; set; }
    public string AppVersion { get; set; }
    public string UserName { get; set; }
    public string MACAddresses { get; set; }
    public string Process { get; set; }
    /// <summary>
    /// ThreadId and ThreadName are ints, so when left at 0 ToString skips them as unset.
    /// </summary>
    public int ThreadId { get; set; }
    public int ThreadName { get; set; }
    public string LoggerName { get; set; }
    public string OSVersion { get; set; }
    public string AzureDataCenter { get; set; }
    public string CTPRequestId { get; set; }
    public string AzureElasticComputeId { get; set; }
    public string AzureInstanceId { get; set; }
    public string AzureDeploymentId { get; set; }
    public string PCToken { get; set; }
    public string PCImage { get; set; }
    public string UserToken { get; set; }
    public string BravoTroOrderId { get; set; }
    public string JobId { get; set; }
    public string SubscriptionType { get; set; }
    public string JobType { get; set; }
    public string MicroserviceName { get; set; }
    public string ServiceId { get; set; }
    public string SiteId { get; set; }
    public string SubscriptionId { get; set; }
    public string MachineID { get; set; }
    public string SyncMethod { get; set; }
    public string BravoTroUser { get; set; }
    public string ExceptionStackTrace { get; set; }
    public string ContactId { get; set; }
    public string Device { get; set; }
    public string ClientIP { get; set; }
    public string WindowsUser { get; set; }
    public string ExceptionType { get; set; }
    public string Method { get; set; }
    public string EntityId { get; set; }
    public string EntityName { get; set; }
    public string JobQueue { get; set; }
    public string JobSerializationType { get; set; }
    public string JobStatusId { get; set; }
    public string BackupServiceId { get; set; }
    public string Scheduled { get; set; }
    public string Started { get; set; }
    public string Suspended { get; set; }
    public string SourceIP { get; set; }
    public string SessionId { get; set; }
    public string SiteCollection { get; set; }
    public string StatusCode { get; set; }
    public string EmailAddress { get; set; }
    public string ErrorProfile { get; set; }
    public string ApiRequest { get; set; }
    public string OrderID { get; set; }
    public string OrderName { get; set; }
    public string IdentityProviderType { get; set; }
    public string DistributorId { get; set; }
    public string PartnerId { get; set; }
    public string CTPWorkRequestId { get; set; }
    public string Username { get; set; }
    public string RequeDelay { get; set; }
    public string Action { get; set; }
    public string IPAddress { get; set; }
    public string MIGSVCAddress { get; set; }
    public string Requestor { get; set; }
    public string culture { get; set; }
    public string medium { get; set; }
    public string messageSettingsId { get; set; }
    public string tense { get; set; }
    public string ExceptionMessage { get; set; }
    public string ActionController { get; set; }
    public string ActionName { get; set; }
    public string MailboxId { get; set; }
    public string Password { get; set; }
    public string MailServers { get; set; }
    public string HostUri { get; set; }
    public string exception_message { get; set; }
    public string exception_type { get; set; }
    public string SalesOrderId { get; set; }
    public string SkeaDeviceToken { get; set; }
    public string _service_Id { get; set; }
    public string id { get; set; }
    public string OrderToken { get; set; }
    public string SkeaVersion { get; set; }
    public string OrderNum { get; set; }
    public string Url { get; set; }
    public string emailId { get; set; }
    public string error { get; set; }
    public string OrderId { get; set; }
    public string Uri { get; set; }
    public string Timeout { get; set; }
    public string accountId { get; set; }
    public string orderId { get; set; }
    public string RequestUri { get; set; }
    public string Product { get; set; }
    public string Resets { get; set; }
    public string Type { get; set; }
    public string Image { get; set; }
    public string MACAddress { get; set; }
    public string hostName { get; set; }
    public string loggerName { get; set; }
    public string process { get; set; }
  }

  /// <summary>
  /// Syslog header fields of an event; timestamp is parsed by Json.NET into a DateTime.
  /// </summary>
  public class LogglyEventSyslog
  {
    public string priority { get; set; }
    public DateTime timestamp { get; set; }
    public string host { get; set; }
    public string severity { get; set; }
    public string facility { get; set; }
  }

  /// <summary>
  /// HTTP details of how an event was received.
  /// </summary>
  public class LogglyEventHttp
  {
    public string clientHost { get; set; }
    public string contentType { get; set; }
  }
}
