/*
 * Builds candidate server URIs from loose host strings and runs Autodiscover against one or more
 * hosts. GenerateCandidateMailUris expands each input into web and mail endpoints, through
 * AddUrisFromExplicitPort when a port is known and through the ranked common mail ports otherwise.
 * GenerateCandidateAutodiscoverUris produces HTTPS then HTTP autodiscover URLs, and both keep
 * first-seen order through TryAddUniqueUri. The Autodiscover overloads fill in email, credential
 * and host defaults and all end in the ICollection overload. That overload makes one job per URL
 * and returns a successful job's response or throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GALLANIX.Common.Types;
using System.Net;

namespace GALLANIX.RALDEZO.Common.Net
{
    public class Mail
    {
        public static List<Uri> GenerateCandidateMailUris(IEnumerable<string> hostStrings)
        {
            Guard.ArgumentNotNull(hostStrings, "hostStrings");

            var uris = new List<Uri>();

            foreach (var hostString in hostStrings)
            {
                // Null or empty entries are skipped; output follows input order, then the fixed
                // order in which variants are added.
                if (string.IsNullOrEmpty(hostString)) continue;

                Uri parsedValue;
                if (hostString.Contains("://") && (Uri.TryCreate(hostString, UriKind.Absolute, out parsedValue)))
                {
                    uris.Add(parsedValue);

                    if (parsedValue.Scheme.StartsWith("http"))
                    {
                        TryAddUniqueUri(uris, new Uri(string.Format(@"https://{0}:443/EWS/Exchange.asmx", parsedValue.Host)));
                        TryAddUniqueUri(uris, new Uri(string.Format(@"https://{0}:443/exchange", parsedValue.Host)));
                        TryAddUniqueUri(uris, new Uri(string.Format(@"http://{0}:80/EWS/Exchange.asmx", parsedValue.Host)));
                        TryAddUniqueUri(uris, new Uri(string.Format(@"http://{0}:80/exchange", parsedValue.Host)));
                    }
                }
                else if (Uri.TryCreate(@"noop://" + hostString, UriKind.Absolute, out parsedValue))
                {
                    // Strings without a scheme are parsed behind a dummy scheme only to split out
                    // host, port and path. For an unregistered scheme Uri reports Port -1 when
                    // none is written. So "mail.example.com:993" goes to AddUrisFromExplicitPort,
                    // while "mail.example.com" tries every ranked port.
                    if (parsedValue.Port > -1)
                    {
                        AddUrisFromExplicitPort(uris, parsedValue);
                    }
                    else
                    {
                        // Lower ranking values come first. Each port takes the scheme
                        // CommonMailPortsSchemes lists for it, so every ranked port must also be a
                        // key there.
                        foreach (var port in CommonLists.MailPortRanking.OrderBy(kv => kv.Value).Select(kv => kv.Key))
                        {
                            AddUrisFromExplicitPort(uris, new Uri(string.Format(@"{0}://{1}:{2}", CommonLists.CommonMailPortsSchemes[port], parsedValue.Host, port)));
                        }
                    }
                }
            }

            return uris;
        }

        private static void AddUrisFromExplicitPort(List<Uri> uris, Uri candidate)
        {
            if (candidate.Port == 80 || candidate.Port == 443 || (candidate.Port >= 8000 && candidate.Port < 9000))
            {
                var scheme = candidate.Port == 443 ? "https" : "http";

                if (candidate.LocalPath != "/")
                {
                    TryAddUniqueUri(uris, new Uri(string.Format(@"{0}://{1}:{2}{3}", scheme, candidate.Host, candidate.Port, candidate.LocalPath)));
                }

                TryAddUniqueUri(uris, new Uri(string.Format(@"{0}://{1}:{2}/EWS/Exchange.asmx", scheme, candidate.Host, candidate.Port)));
                TryAddUniqueUri(uris, new Uri(string.Format(@"{0}://{1}:{2}/exchange", scheme, candidate.Host, candidate.Port)));
            }
            else if (CommonLists.CommonMailPortsSchemes.Keys.Contains(candidate.Port))
            {
                // A known mail port gets exactly one URI, with its listed scheme and no path.
                TryAddUniqueUri(uris, new Uri(string.Format(@"{0}://{1}:{2}", CommonLists.CommonMailPortsSchemes[candidate.Port], candidate.Host, candidate.Port)));
            }
            else
            {
                // Any other port is unknown, so every guess is added: HTTP with the path, EWS and
                // exchange, then imap and pop on that port.
                if (candidate.LocalPath != "/")
                {
                    TryAddUniqueUri(uris, new Uri(string.Format(@"http://{0}:{1}{2}", candidate.Host, candidate.Port, candidate.LocalPath)));
                }

                TryAddUniqueUri(uris, new Uri(string.Format(@"http://{0}:{1}/EWS/Exchange.asmx", candidate.Host, candidate.Port)));
                TryAddUniqueUri(uris, new Uri(string.Format(@"http://{0}:{1}/exchange", candidate.Host, candidate.Port)));
                TryAddUniqueUri(uris, new Uri(string.Format(@"imap://{0}:{1}", candidate.Host, candidate.Port)));
                TryAddUniqueUri(uris, new Uri(string.Format(@"pop://{0}:{1}", candidate.Host, candidate.Port)));
            }
        }

        public static List<Uri> GenerateCandidateAutodiscoverUris(IEnumerable<string> hostStrings)
        {
            Guard.ArgumentNotNull(hostStrings, "hostStrings");

            var uris = new List<Uri>();

            foreach (var hostString in hostStrings)
            {
                if (string.IsNullOrEmpty(hostString)) continue;

                Uri parsedValue;
                if (Uri.TryCreate(hostString, UriKind.Absolute, out parsedValue))
                {
                    var path = parsedValue.LocalPath == "/" ? "/autodiscover/autodiscover.xml" : parsedValue.LocalPath;

                    TryAddUniqueUri(uris, new Uri(string.Format(@"https://{0}{1}", parsedValue.Host, path)));
                    TryAddUniqueUri(uris, new Uri(string.Format(@"http://{0}{1}", parsedValue.Host, path)));
                }
            }

            return uris;
        }

        /// <summary>
        /// Uses Uri equality through a linear List.Contains scan, and returns whether the candidate
        /// was added.
        /// </summary>
        private static bool TryAddUniqueUri(List<Uri> uris, Uri candidate)
        {
            Guard.ArgumentNotNull(uris, "uris");
            Guard.ArgumentNotNull(candidate, "candidate");

            if (!uris.Contains(candidate))
            {
                uris.Add(candidate);
                return true;
            }

            return false;
        }

        private static string GetDefaultAutodiscoverHost(string email)
        {
            var address = new EmailAddress(email, false);
            return string.Format("autodiscover.{0}", address.Domain);
        }

        /// <summary>
        /// NetworkCredential overloads use creds.UserName as the email address, so the user name
        /// serves both for login and for deriving the default host.
        /// </summary>
        public static AutodiscoverResponse Autodiscover(NetworkCredential creds, int timeout = 15000)
        {
            return Autodiscover(creds.UserName, creds, timeout);
        }

        public static AutodiscoverResponse Autodiscover(NetworkCredential creds, string host, int timeout = 15000)
        {
            return Autodiscover(creds.UserName, creds, host, timeout);
        }

        public static AutodiscoverResponse Autodiscover(NetworkCredential creds, ICollection<string> hosts, int timeout = 15000)
        {
            return Autodiscover(creds.UserName, creds, hosts, timeout);
        }

        /// <summary>
        /// These overloads build a NetworkCredential with the email as user name.
        /// </summary>
        public static AutodiscoverResponse Autodiscover(string email, string password, int timeout = 15000)
        {
            return Autodiscover(email, new NetworkCredential(email, password), timeout);
        }

        public static AutodiscoverResponse Autodiscover(string email, string password, string host, int timeout = 15000)
        {
            return Autodiscover(email, new NetworkCredential(email, password), host, timeout);
        }

        public static AutodiscoverResponse Autodiscover(string email, string password, ICollection<string> hosts, int timeout = 15000)
        {
            return Autodiscover(email, new NetworkCredential(email, password), hosts, timeout);
        }

        public static AutodiscoverResponse Autodiscover(string email, NetworkCredential creds, int timeout = 15000)
        {
            return Autodiscover(email, creds, GetDefaultAutodiscoverHost(email), timeout);
        }

        public static AutodiscoverResponse Autodiscover(string email, NetworkCredential creds, string host, int timeout = 15000)
        {
            // A null host falls back to the host derived from the email.
            return Autodiscover(email, creds, new string[] { host ?? GetDefaultAutodiscoverHost(email) }, timeout);
        }

        public static AutodiscoverResponse Autodiscover(string email, NetworkCredential creds, ICollection<string> hosts, int timeout = 15000)
        {
            // A null or empty collection falls back to the derived default host.
            var hostsUsed = hosts != null && hosts.Count > 0 ? hosts : new string[] { GetDefaultAutodiscoverHost(email) };
            var autodiscoverJobs = new List<AutodiscoverJob>();

            foreach (var host in hostsUsed)
            {
                var hostCopy = host;
                if (!hostCopy.EndsWith("autodiscover.xml"))
                {
                    hostCopy = host + @"/autodiscover/autodiscover.xml";
                }

                if (host.StartsWith("http"))
                {
                    autodiscoverJobs.Add(new AutodiscoverJob(email, creds, new Uri(hostCopy), timeout));
                }
                else
                {
                    autodiscoverJobs.Add(new AutodiscoverJob(email, creds, new Uri("http://" + hostCopy), timeout));
                    autodiscoverJobs.Add(new AutodiscoverJob(email, creds, new Uri("https://" + hostCopy), timeout));
                }
            }
            
            // WaitSuccess runs the jobs, and the response of the first entry in SuccessJobs is
            // returned. When none succeeded, the gathered error messages are thrown as one
            // Exception.
            var result = ServiceRunner.Runner.WaitSuccess(autodiscoverJobs);
            if (result.HadAnySuccess)
            {
                return result.SuccessJobs.First().Response;
            }

            throw new Exception(result.ShowErrorMsgs());
        }
    }
}
