/*
 * Collects DNS-related facts about one domain: its resolved host, name servers, MX hosts, SPF
 * text, registrar data and a few flags. Both constructors start the three lists empty, so callers
 * can append without null checks. The constructor that takes a name resolves the domain at once
 * and lets a lookup failure escape. AddNameserver and AddMxRecord resolve each host as well, but
 * skip it silently when resolution throws.
 */
using System.Collections.Generic;
using System.Net;

namespace GALLANIX.Common.Types
{
    public class DomainInfo
    {
        public IPHostEntry DomainHost { get; set; }

        public string RegistrarName { get; set; }

        public string RegistrarUrl { get; set; }

        public List<IPHostEntry> NameServers { get; set; }

        public List<IPHostEntry> MxRecords { get; set; }

        public List<string> SpfRecords { get; set; }

        public bool O365TenantMayExist { get; set; }

        public IPHostEntry AutodiscoverUrl { get; set; }

        public IPHostEntry WwwUrl { get; set; }

        public bool UsesDNSSEC { get; set; }

        public string DomainName
        {
            get
            {
                // Null when the parameterless constructor was used and DomainHost was never set.
                if (DomainHost == null) { return null; }

                return DomainHost.HostName;
            }
        }

        public DomainInfo()
        {
            NameServers = new List<IPHostEntry>();
            MxRecords = new List<IPHostEntry>();
            SpfRecords = new List<string>();
            O365TenantMayExist = false;
        }

        public DomainInfo(string domainName)
        {
            // Dns.GetHostAddresses blocks until the lookup finishes, so building an instance this
            // way waits on DNS.
            DomainHost = new IPHostEntry { HostName = domainName, AddressList = Dns.GetHostAddresses(domainName) };
            NameServers = new List<IPHostEntry>();
            MxRecords = new List<IPHostEntry>();
            SpfRecords = new List<string>();
            O365TenantMayExist = false;
        }

        public void AddNameserver(string sNS)
        {
            try
            {
                NameServers.Add(new IPHostEntry { HostName = sNS, AddressList = Dns.GetHostAddresses(sNS) });
            }
            catch
            { }
        }

        public void AddMxRecord(string sMx)
        {
            try
            {
                MxRecords.Add(new IPHostEntry { HostName = sMx, AddressList = Dns.GetHostAddresses(sMx) });
            }
            catch
            { }
        }
    }
}
