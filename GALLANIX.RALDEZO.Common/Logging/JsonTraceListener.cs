/*
 * Gives a trace listener the shared JsonTraceWriter, built either from a full target URL or from a
 * URL made from a token and a profile name. The token path also tunes HTTP connection reuse for
 * that URL and adds role name and instance id to every JSON entry. The writer is a singleton, so
 * the first URL used in the process is kept. Header and field settings from each later call still
 * overwrite those on the one shared instance.
 */
using System;
using System.Net;

namespace GALLANIX.RALDEZO.Common.Logging
{
    public class JsonTraceListener : BaseTraceListener
    {
        private ITraceWriter _writer;

        protected override ITraceWriter Writer
        {
            get { return _writer; }
        }

        public JsonTraceListener(string targetUrl)
        {
            _writer = JsonTraceWriter.GetInstance(new Uri(targetUrl));
        }

        public JsonTraceListener(string token, string profileName, string roleName = "NA", string roleInstanceId = "NA")
        {
            _writer = CreateJsonTraceWriter(token, profileName, roleName, roleInstanceId);
        }

        private static ServicePoint _JsonServicePoint;

        public static ITraceWriter CreateJsonTraceWriter(String token, String profileName, String roleName = "NA", String roleInstanceId = "NA")
        {
            var targetUrl = new Uri(string.Format("https://logs-01.loggly.com/inputs/{0}/tag/{1}", token, profileName));
            _JsonServicePoint = ServicePointManager.FindServicePoint(targetUrl);
            // Allows up to 10 concurrent connections to the host and drops idle ones after 120000
            // ms (two minutes).
            _JsonServicePoint.ConnectionLimit = 10;
            _JsonServicePoint.MaxIdleTime = (int)TimeSpan.FromMinutes(2).TotalMilliseconds;
            var instance = JsonTraceWriter.GetInstance(targetUrl);

            if (instance.AdditionalHttpHeaders.ContainsKey("Connection"))
            {
                instance.AdditionalHttpHeaders["Connection"] = "Keep-Alive";
            }
            else
            {
                instance.AdditionalHttpHeaders.Add("Connection", "Keep-Alive");
            }

            // Indexer assignment replaces an existing value, so a repeated call leaves the latest
            // role name instead of throwing on a duplicate key.
            if (instance.AdditionalJsonFields.ContainsKey("RoleName"))
            {
                instance.AdditionalJsonFields["RoleName"] = roleName;
            }
            else
            {
                instance.AdditionalJsonFields.Add("RoleName", roleName);
            }

            if (instance.AdditionalJsonFields.ContainsKey("RoleInstanceId"))
            {
                instance.AdditionalJsonFields["RoleInstanceId"] = roleInstanceId;
            }
            else
            {
                instance.AdditionalJsonFields.Add("RoleInstanceId", roleInstanceId);
            }
            return instance;
        }
    }
}
