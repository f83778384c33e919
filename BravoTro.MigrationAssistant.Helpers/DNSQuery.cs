using System.Collections.Generic;
using System.Linq;
using DnsClient;
using BravoTro.MigrationAssistant.Helpers.Logging;

namespace BravoTro.MigrationAssistant.Helpers
{
    /// <summary>
    /// DNS look-ups of the autodiscover delegations, through the machine's name servers.
    /// </summary>
    public static class DNSQuery
    {
        /// <summary>
        /// Targets of the _autodiscover._tcp SRV records of the email domain, best first (lowest
        /// priority, then highest weight); empty when the domain has none.
        /// </summary>
        public static List<string> GetSRVRecords(string domain)
        {
            var query = "_autodiscover._tcp." + domain;
            var response = new LookupClient().Query(query, QueryType.SRV);
            var targets = response.Answers.SrvRecords()
                .OrderBy(r => r.Priority).ThenByDescending(r => r.Weight)
                .Select(r => r.Target.Value.TrimEnd('.'))
                .ToList();
            LoggingHelper.Log(string.Format("SRV records for '{0}': {1}", query, targets.Count == 0 ? "<none>" : string.Join(", ", targets)));
            return targets;
        }
    }
}
