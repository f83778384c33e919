/*
 * Finds and checks autodiscover endpoints for a mailbox, both to get the server and proxy values a
 * migration needs and to confirm a user name and password. The public methods pick candidate
 * endpoints: a given endpoint, random regional hosts, Active Directory SCP URLs, or URLs built
 * from the email domain. They pass each candidate to GetServiceUrlAtOutlook or
 * GetServiceUrlAtAlternateOutlookServer, and both of these go through GetServiceUrl, which makes
 * one request and records its HTTP code and exception. Results come back through the reason,
 * httpCode and exception out parameters, and on success through the ref server and proxy strings,
 * which stay unchanged on failure. EnumerateAlternativeAutodiscoverPaths works apart from the
 * rest, gathering diagnostic entries from three discovery sources and waiting until all are done.
 */
using GALLANIX.Common.Types;
using GALLANIX.Common.Types.Autodiscover;
using GALLANIX.Common.Types.Constants;
using GALLANIX.Common.Types.Interfaces;
using GALLANIX.RALDEZO.Common.Net;
using BravoTro.MigrationAssistant.Helpers.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace BravoTro.MigrationAssistant.Helpers
{


    public class ClientAutodiscover
    {
        private static List<string> alternateAutodiscoverServers = new List<string>{
            "outlook-namnorth.office365.com",
            "outlook-nameast.office365.com",
            "outlook-namsouth.office365.com",
            "outlook-namnorthwest.office365.com",
            "outlook-namwest.office365.com",
            "outlook-emeaeast.office365.com",
            "outlook-emeasouth.office365.com",
            "outlook-emeawest.office365.com",
            "outlook-emeacenter.office365.com",
            "outlook-apacnorth.office365.com",
            "outlook-apaccentral.office365.com",
            "outlook-apacsouth.office365.com"};

        /// <summary>
        /// True when the value contains '@', so any address-like string counts; null or empty is
        /// logged as a warning and gives false instead of throwing.
        /// </summary>
        public static bool ServerIsConnectionPoint(string server)
        {
            if (string.IsNullOrEmpty(server))
            {
                LoggingHelper.Log("Error: ServerIsConnectionPoint called with null server", System.Diagnostics.TraceEventType.Warning);
                return false;
            }
            else return server.Contains("@");
        }


        /// <summary>
        /// Builds three discovery steps (AD SCP, DNS SRV, guessed URLs from the email domain),
        /// waits for all of them, and returns their result entries flattened in step order. If
        /// anything throws, the exception is logged and the list is returned as built so far, which
        /// is empty when the failure comes before the final assignment.
        /// </summary>
        public static IList<IAutodiscoverVectorResponse> EnumerateAlternativeAutodiscoverPaths(IAutodiscoverVectorRequest request, bool testAutodiscover)
        {
            
            List<IAutodiscoverVectorResponse> checkedAddresses = new List<IAutodiscoverVectorResponse>();
            try
            {
                // An unparsable address gives an empty domain (see GetDomainFromEmailAddress), and
                // the UserInput step then has no addresses to resolve.
                string emailDomain = ClientAutodiscover.GetDomainFromEmailAddress(request.EmailAddress);

                // Each step takes a producer of candidate addresses and a function that turns
                // those addresses into response entries; the first two steps only report the
                // addresses they found as "Unchecked".
                ExploreAlternativeAutodiscoverPaths[] steps = new ExploreAlternativeAutodiscoverPaths[]
                {
                    new ExploreAlternativeAutodiscoverPaths(AutodiscoverOrigin.SCP, request, testAutodiscover,
                        () =>
                        {
                            // AD SCP requests (from the domain computer)
                            List<string> scpAddresses = null;
                            string name = string.Empty;
                            // The AD lookup runs only on a domain-joined machine; it fills name,
                            // which GetSCPUrls then uses.
                            if (ActiveDirectoryHelper.isActiveDirectoryDomain(ref name, System.Diagnostics.TraceEventType.Verbose))
                            {
                                LoggingHelper.Log("RetrieveAutodiscovery: Check for SCP redirects for the AD domain", System.Diagnostics.TraceEventType.Verbose);
                                scpAddresses = ActiveDirectoryHelper.GetSCPUrls(null, name);
                            }
                            // The formatter lambdas below therefore get an empty list instead of
                            // null when the machine is not domain-joined or the lookup returns
                            // null.
                            return scpAddresses ?? new List<string>();
                        },
                        (List<string> addresses) =>
                        {
                            return new List<IAutodiscoverVectorResponse>
                            {
                                new AutodiscoverResultBase("Unchecked SCP Addresses: " + ((addresses != null && addresses.Any()) ? string.Join(", ", addresses) : "<none>"), AutodiscoverOrigin.SCP)
                            };
                        }),

                    new ExploreAlternativeAutodiscoverPaths(AutodiscoverOrigin.SRV, request, testAutodiscover,
                        () =>
                        {
                            // SRV delegations for the email domain
                            return DNSQuery.GetSRVRecords(emailDomain);
                        },
                        (List<string> addresses) =>
                        {
                            return new List<IAutodiscoverVectorResponse>
                            {
                                new AutodiscoverResultBase("Unchecked SRV Addresses: " + ((addresses != null && addresses.Any()) ? string.Join(", ", addresses) : "<none>"), AutodiscoverOrigin.SRV)
                            };
                        }),

                    new ExploreAlternativeAutodiscoverPaths (AutodiscoverOrigin.UserInput, request, testAutodiscover,
                        () =>
                        {
                            // Produces the same three URL patterns that RetrieveAutodiscovery
                            // tries for the email domain.
                            if(!string.IsNullOrEmpty(emailDomain))
                            return new List<string> { 
                        "https://" + emailDomain,
                        "https://autodiscover." + emailDomain,
                        "http://autodiscover." + emailDomain
                                };
                            else return new List<string>();
                        },
                        (List<string> addresses) =>
                        {
                            // The regex strips an http or https scheme, up to two slashes or
                            // backslashes, and an optional "autodiscover." prefix, so the three
                            // URLs for example.com all become "example.com"; Distinct then leaves
                            // one host, and that host gets a single DNS lookup.
                            return addresses.Select(adr => Regex.Replace(adr, "(https?:[\\\\/]{0,2}(autodiscover\\.)?)", string.Empty))
                                .Distinct()
                                .Select(AcquireHostEntryFromAddress)
                                .ToList();
                        })
                };

                // Polls every 400 ms until each step reports WorkDone; the steps set that flag
                // themselves, and there is no timeout here.
                while (steps.Any(op => !op.WorkDone))
                {
                    Thread.Sleep(400);
                }

                // Order of the result is SCP entries, then SRV entries, then the DNS results for
                // the user-input hosts.
                checkedAddresses = steps.SelectMany(rsp => rsp.Responses).ToList();
    
            }
            catch(Exception e)
            {
                LoggingHelper.Log("Exception in EnumerateAlternativeAutodiscoverPaths.", e, System.Diagnostics.TraceEventType.Error, 2000372);
            }
            return checkedAddresses;
        }

        /// <summary>
        /// Resolves a host name through DNS and returns the outcome as text, tagged with the
        /// UserInput origin; failures are caught and come back as a message, not as an exception.
        /// </summary>
        public static IAutodiscoverVectorResponse AcquireHostEntryFromAddress(string domain)
        {
            string domainResolution = string.Empty;
            try
            {
                // The prefix is set before the lookup so that the exception message below still
                // names the domain being resolved.
                domainResolution = $"GetHostEntry on ({domain}) returned";
                var hostEntry = System.Net.Dns.GetHostEntry(domain);
                domainResolution = hostEntry == null
                    ? $"{domainResolution} nothing."
                    : $"{domainResolution} HostName: {hostEntry.HostName} with {hostEntry.AddressList?.Length} Address List: {string.Join(":", hostEntry.AddressList.ToList())}  Aliases: {(hostEntry.Aliases?.Any() == true ? string.Join(":", hostEntry.Aliases) : "<none>")}";
            }
            catch (Exception e)
            {
                domainResolution = $"{domainResolution} exception in AcquireHostEntryFromAddress calling GetHostEntry: {e.Message}";
            }
            return new AutodiscoverResultBase(domainResolution, AutodiscoverOrigin.UserInput);
        }

        /// <summary>
        /// Asks for autodiscover at AutodiscoverEndpoint365, or at alternateAutodiscoverServer when
        /// that is non-empty, and returns true only for an OK response that carries both a server
        /// and a proxy. server365 and proxy365 are written only on success, but certPrinName is
        /// written whenever a response comes back, even a failed one.
        /// </summary>
        public static bool RetrieveOffice365AutodiscoverInformation(string UserName365, string Password365, string EmailAddress365, string AutodiscoverEndpoint365, 
            ref string server365, ref string proxy365, ref string certPrinName, out string reason, out int httpCode, out Exception autodiscoverException, string alternateAutodiscoverServer = "")
        {
            bool success = false;
            autodiscoverException = null;
            reason = "";
            httpCode=0;
            try
            {
                var autodiscoverResponse = ClientAutodiscover.GetServiceUrlAtOutlook(EmailAddress365, UserName365, Password365,
                    AutodiscoverEndpoint365, out reason, out autodiscoverException, out httpCode, alternateAutodiscoverServer);
                // GetServiceUrlAtOutlook has already retried 408 timeouts and tried the fallback
                // endpoint before a null can reach this point.
                if (autodiscoverResponse == null)
                {
                    LoggingHelper.Log("RetrieveAutodiscovery: autodiscover info could not be retrieved from Office 365. " + reason, System.Diagnostics.TraceEventType.Error, 2000372);
                    return false;
                }

                var proxy = autodiscoverResponse.Proxy;
                var server = autodiscoverResponse.Server;
                certPrinName = autodiscoverResponse.CertPrinName;
                // A non-OK response overwrites the reason from the request with one that names the
                // response, the email address, the user name and the endpoint, and adds any
                // redirect that differs from the requested endpoint.
                if (autodiscoverResponse.ResponseType != ResponseTypeEnum.OK)
                {
                    reason = string.Format("Autodiscover failed: '{0}' Email: '{1}' Username: '{2}' Url: '{3}'",
                        autodiscoverResponse, EmailAddress365, UserName365, AutodiscoverEndpoint365);
                    if (!string.IsNullOrEmpty(autodiscoverResponse.RedirectPath) && autodiscoverResponse.RedirectPath != AutodiscoverEndpoint365)
                    {
                        reason = reason + " redirected to '" + autodiscoverResponse.RedirectPath + "'";
                    }
                    LoggingHelper.Log(reason, System.Diagnostics.TraceEventType.Verbose, 0);
                }
                else if (string.IsNullOrEmpty(server) || string.IsNullOrEmpty(proxy))
                {
                    reason = string.Format("Autodiscover info retrieved has empty proxy: '{0}' or server: '{1}' from '{2}' : '{3}'",
                        proxy, server, AutodiscoverEndpoint365, autodiscoverResponse);
                    LoggingHelper.Log(reason, System.Diagnostics.TraceEventType.Verbose, 0);
                }
                else
                {
                    LoggingHelper.Log("RetrieveAutodiscovery: Autodiscover retrieved proxy: '" + proxy + "' server: '" + server + "' certPrinName: '" + certPrinName + "' from '" + AutodiscoverEndpoint365 + "'", System.Diagnostics.TraceEventType.Verbose, 0);
                    // Both ref values are set together, so callers never see a new server paired
                    // with an old proxy.
                    server365 = server;
                    proxy365 = proxy;
                    success = true;
                }          
            }
            catch (Exception x)
            {
                LoggingHelper.Log("Exception in RetrieveOffice365AutodiscoverInformation.", x, System.Diagnostics.TraceEventType.Error, 2000372);
                // A reason already set by the request is kept, because it is more specific than
                // the exception text.
                if (string.IsNullOrEmpty(reason))
                {
                    reason = "Exception in Office365 autodiscover. " + x.Message;
                }
                autodiscoverException = x;
            }
            return success;
        }

        /// <summary>
        /// Makes two attempts, each against a regional host picked at random, and stops at the
        /// first success. The same host can be picked twice. On failure the out values describe the
        /// last attempt.
        /// </summary>
        public static bool RetrieveOffice365AutodiscoverInformationFromAlternateServers(string UserName365, string Password365, string EmailAddress365, string AutodiscoverEndpoint365,
ref string server365, ref string proxy365, ref string certPrinName, out string reason, out int httpCode, out Exception autodiscoverException)
        {
            autodiscoverException = null;
            reason = "";
            httpCode = 0;

            //Try two randomly chosen alternate autodiscover servers
            for(int i = 0; i < 2; i++)
            {
                Random rnd = new Random();
                int rndIndexOfServerToTest = rnd.Next(alternateAutodiscoverServers.Count - 1);
                // The chosen host becomes the alternate address, which replaces
                // AutodiscoverEndpoint365 inside GetServiceUrlAtOutlook.
                string curAutodiscover = "https://" + alternateAutodiscoverServers[rndIndexOfServerToTest];

                if (RetrieveOffice365AutodiscoverInformation(UserName365, Password365, EmailAddress365, AutodiscoverEndpoint365,
                    ref server365, ref proxy365, ref certPrinName, out reason, out httpCode, out autodiscoverException, curAutodiscover))
                {
                    LoggingHelper.Log("Received an autodiscover.xml response from an alternate server '" + curAutodiscover + "'", System.Diagnostics.TraceEventType.Verbose, 0);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Gets server and proxy values either by domain discovery (useDomain) or from the fixed
        /// endpoint autodiscover-s.outlook.com. Success depends only on both values being
        /// non-empty, since the response type is not checked here. The ref values are written only
        /// on success.
        /// </summary>
        public static bool RetrieveAutodiscovery(string UserName365, string Password365, string EmailAddress365, bool useDomain, ref string server365, ref string proxy365, out string reason, out Exception autodiscoverException, out int httpCode)
        {
            autodiscoverException = null;
            httpCode = 0;
            reason = "";
            try
            {
                AutodiscoverResponse autodiscoverResponse = null;
                // Used only in log and reason text, to name the endpoint the response came from.
                string domain = "N/A";
                if (useDomain)
                {
                    // AD requests
                    List<string> SCPAddresses = new List<string>();
                    string name = "";
                    if (ActiveDirectoryHelper.isActiveDirectoryDomain(ref name, System.Diagnostics.TraceEventType.Verbose))
                    {
                        LoggingHelper.Log(string.Format("RetrieveAutodiscovery: Check for SCP redirects for the AD domain", name), System.Diagnostics.TraceEventType.Verbose);
                        SCPAddresses = ActiveDirectoryHelper.GetSCPUrls(null, name);
                    }
                    // The three email-domain URLs go after any SCP URLs, so AD-published endpoints
                    // are tried first.
                    string domainFromEmail = GetDomainFromEmailAddress(EmailAddress365);
                    if (!string.IsNullOrEmpty(domainFromEmail))
                    {
                        name = domainFromEmail;
                        SCPAddresses.Add(string.Format("https://{0}", name));
                        SCPAddresses.Add(string.Format("https://autodiscover.{0}", name));
                        SCPAddresses.Add(string.Format("http://autodiscover.{0}", name));
                    }

                    // Addresses are tried in order; domain keeps the last one tried, so the
                    // messages below name it.
                    foreach (string scpAddress in SCPAddresses)
                    {
                        LoggingHelper.Log(string.Format("RetrieveAutodiscovery: Try Autodiscover at {0}", scpAddress), System.Diagnostics.TraceEventType.Verbose);
                        domain = scpAddress;
                        autodiscoverResponse = GetServiceUrlAtAlternateOutlookServer(EmailAddress365, UserName365, Password365, scpAddress, out reason, out autodiscoverException, out httpCode);
                        // Any non-null response ends the loop, whether or not it is OK, and the
                        // later server/proxy check decides the result.
                        if (autodiscoverResponse != null)
                        {
                            break;
                        }
                    }
                    if (autodiscoverResponse == null)
                    {
                        LoggingHelper.Log("RetrieveAutodiscovery: autodiscover info could not be retrieved using SCP or domain redirects.", System.Diagnostics.TraceEventType.Error, 2000372);
                        return false;
                    }
                }
                else
                {
                    domain = "https://autodiscover-s.outlook.com";
                    // This path goes through GetServiceUrlAtOutlook and so gets its 408 retries
                    // and its http fallback, which the domain path above does not.
                    autodiscoverResponse = GetServiceUrlAtOutlook(EmailAddress365, UserName365, Password365, domain, out reason, out autodiscoverException, out httpCode);
                    if (autodiscoverResponse == null)
                    {
                        LoggingHelper.Log("RetrieveAutodiscovery: autodiscover info could not be retrieved from outlook.com. " + reason, System.Diagnostics.TraceEventType.Error, 2000372);
                        return false;
                    }
                }

                var proxy = autodiscoverResponse.Proxy;
                var server = autodiscoverResponse.Server;
                // Requires both values, e.g. a server with an empty proxy still returns false and
                // leaves the ref values unchanged.
                if (string.IsNullOrEmpty(server) || string.IsNullOrEmpty(proxy))
                {
                    reason = string.Format("RetrieveAutodiscovery: Autodiscover info retrieved has empty proxy: {0} or server: {1} from {2}", proxy, server, domain);
                    LoggingHelper.Log(reason, System.Diagnostics.TraceEventType.Verbose, 0);
                    return false;
                }
                else
                {
                    LoggingHelper.Log(string.Format("RetrieveAutodiscovery: Autodiscover retrieved proxy: {0} server: {1} from {2}", proxy, server, domain), System.Diagnostics.TraceEventType.Verbose, 0);
                    server365 = server;
                    proxy365 = proxy;
                    return true;
                }
            }
            catch (Exception x)
            {
                LoggingHelper.Log("Exception in RetrieveAutodiscovery. ", x, System.Diagnostics.TraceEventType.Error, 2000372);
                if (string.IsNullOrEmpty(reason))
                {
                    reason = "Exception in Office365 autodiscover. " + x.Message;
                }
                autodiscoverException = x;
            }
            return false;
        }

        /// <summary>
        /// Returns the domain part of the address, or an empty string (after logging) when parsing
        /// throws; callers check for empty instead of catching.
        /// </summary>
        public static string GetDomainFromEmailAddress(string emailAddress)
        {
            string emailDomain = string.Empty;
            try
            {
                emailDomain = new EmailAddress(emailAddress, false).Domain;
            }
            catch (Exception E)
            {
                LoggingHelper.Log("Exception attempting to GetDomainFromEmailAddress " + emailAddress, E, System.Diagnostics.TraceEventType.Error, 7575757);
            }
            return emailDomain;
        }

        /// <summary>
        /// Returns true when autodiscover at the endpoint answers OK for these credentials. The
        /// server and proxy checks only change the reason text, so a mismatch with
        /// expectedServerConnectionPoint or empty values can still return true. The reason is
        /// always logged before returning.
        /// </summary>
        public static bool DoesUsernamePasswordWorkAtOffice365(string emailAddress, string userName, string userpw, string autodiscoverEndpoint, string expectedServerConnectionPoint, out string reason)
        {
            bool success = false;
            reason = "Unknown";
            try
            {
                Exception ex;
                int http;
                // This overwrites the "Unknown" default; if the response is null, reason stays as
                // the request set it.
                var autodiscoverResponse = GetServiceUrlAtOutlook(emailAddress, userName, userpw,
                    autodiscoverEndpoint, out reason, out ex, out http);
                if (autodiscoverResponse != null) {
                    success = autodiscoverResponse.ResponseType == ResponseTypeEnum.OK;
                    var proxy = autodiscoverResponse.Proxy;
                    var server = autodiscoverResponse.Server;
                    if (string.IsNullOrEmpty(server) || string.IsNullOrEmpty(proxy))
                    {
                        reason = string.Format("GetServiceUrlAtOutlook returned an empty proxy: '{0}' or server: '{1}' from '{3}' for '{2}'",
                            proxy, server, userName, autodiscoverEndpoint);
                    }
                    else if (!string.IsNullOrEmpty(expectedServerConnectionPoint) && server != expectedServerConnectionPoint)
                    {
                        reason = string.Format("Validated credentials for '{0}' but server connection point: '{1}' from '{3}' does not match expected value '{2}'",
                            userName, server, expectedServerConnectionPoint, autodiscoverEndpoint);
                    }
                    else
                    {
                        reason = string.Format("Validated credentials for '{0}' with connection point: '{1}' from '{2}'",
                            userName, server, autodiscoverEndpoint);
                    }
                }
            }
            catch (Exception x)
            {
                reason = string.Format("Could not validate credentials for '{0}' by autodiscovery at '{2}'. {1}", 
                    userName, x.Message, autodiscoverEndpoint);
            }
            LoggingHelper.Log(reason, System.Diagnostics.TraceEventType.Verbose);
            return success;
        }

        /// <summary>
        /// Makes a request with retries and a fallback. The alternate address, when given, replaces
        /// the endpoint. A Retry response with HTTP 408 is repeated up to two more times, waiting 5
        /// s and then 10 s, so there are at most three calls. A response that is still not OK and
        /// not 401 leads to one more call against a plain-http endpoint, and that call's response,
        /// reason, exception and code replace the earlier ones.
        /// </summary>
        private static AutodiscoverResponse GetServiceUrlAtOutlook(string emailAddress, string userName, string userpw, 
            string autodiscoverEndpoint, out string reason, out Exception returnEx, out int httpCode, 
            string altSecureAutodiscoverAddress = "")
        {
            // A direct connection to the ServiceEndpoint is used to verify the credentials, 
            // rather than relying on redirection through SCP or DNS records;
            string curAutodiscover = autodiscoverEndpoint; 
            if (!string.IsNullOrEmpty(altSecureAutodiscoverAddress))
            {
                curAutodiscover = altSecureAutodiscoverAddress;
            }

            bool noRetry = true;
            reason = string.Empty;
            returnEx = null;

            //Try the request, if we get a 408 timeout we'll retry a few times
            int numRetries = 0;
            AutodiscoverResponse response = GetServiceUrl(emailAddress, userName, userpw, curAutodiscover, out reason, out noRetry, out returnEx, out httpCode);
           
            // A 401 means the credentials were rejected and falls through unchanged, since a retry
            // or another endpoint would not help.
            while (response.ResponseType == ResponseTypeEnum.Retry && numRetries < 2 && response.ActualHttpCode == 408)
            {
                numRetries++;
                Thread.Sleep(5000 * numRetries);
                response = GetServiceUrl(emailAddress, userName, userpw, curAutodiscover, out reason, out noRetry, out returnEx, out httpCode);
            }

            //Try alternate autodiscover path
            if (response == null || (response.ResponseType != ResponseTypeEnum.OK && response.ActualHttpCode != 401))
            {
                string origAutodiscover = "http://autodiscover.outlook.com";

                // Only the exact .de secure endpoint (case-insensitive) switches the fallback to
                // the .de host; every other endpoint, the alternate regional hosts included, falls
                // back to autodiscover.outlook.com.
                if (curAutodiscover.Equals("https://autodiscover-s.outlook.de", StringComparison.InvariantCultureIgnoreCase))
                {
                    origAutodiscover = "http://autodiscover.outlook.de";
                }

                response = GetServiceUrl(emailAddress, userName, userpw, origAutodiscover, out reason, out noRetry, out returnEx, out httpCode);
            }

            return response;
        }

        /// <summary>
        /// Makes one request with no timeout retry and no fallback; RetrieveAutodiscovery uses it
        /// so that each SCP or domain URL is tried exactly as given.
        /// </summary>
        private static AutodiscoverResponse GetServiceUrlAtAlternateOutlookServer(string emailAddress, string userName, string userpw,
            string SecureAutodiscoverAddress, out string reason, out Exception returnEx, out int httpCode)
        {
            // A direct connection to the ServiceEndpoint is used to verify the credentials, 
            // rather than relying on redirection through SCP or DNS records;
            bool noRetry = true;
            return GetServiceUrl(emailAddress, userName, userpw, SecureAutodiscoverAddress, out reason, out noRetry, out returnEx, out httpCode);
        }

        /// <summary>
        /// Makes one autodiscover request and returns the response as it came. On OK it reports
        /// httpCode 200; otherwise it copies the response's actual HTTP code and exception and logs
        /// the details.
        /// </summary>
        private static AutodiscoverResponse GetServiceUrl(string emailAddress, string userName, string userpw, string AutodiscoverAddress,
            out string reason, out bool noRetry, out Exception returnEx, out int httpCode, int timeout = 60000)
        {
            returnEx = null;
            noRetry = true;
            reason = string.Empty;
            LoggingHelper.Log("Autodiscover server for emailAddress: '" + emailAddress + "' and userName: '" + userName + "' directly at '" + AutodiscoverAddress + "'.", System.Diagnostics.TraceEventType.Verbose);
            // new Uri throws for a malformed address; the callers' catch blocks turn that into a
            // reason.
            var mailboxCheck = new AutodiscoverMailboxCheck(emailAddress, userName, userpw, new Uri(AutodiscoverAddress), "15.0.4535");
            // The mailbox check writes its log lines into this buffer, and the buffer is logged
            // only when the request fails.
            var excelLogWriter = new StringBuilder();
            var autodiscoverResponse = mailboxCheck.GetAutodiscoverResponse(60000, excelLogWriter);
            if (autodiscoverResponse.ResponseType == ResponseTypeEnum.OK)
            {
                httpCode = 200;
                LoggingHelper.Log("User name and password succeeded for server " + autodiscoverResponse.Server + " targeting " + AutodiscoverAddress + ".", System.Diagnostics.TraceEventType.Information, 2000209);
            }
            else
            {
                httpCode = autodiscoverResponse.ActualHttpCode;
                returnEx = autodiscoverResponse.ResponseException;
                if (excelLogWriter.Length > 0) LoggingHelper.Log(string.Format("Check log: {0}", excelLogWriter.ToString()), System.Diagnostics.TraceEventType.Error, 2000209);
                var traceMessage = string.Format("Autodiscover returned '{0}' for '{1}' targeting {2} ({3}) responseType '{4}' response: '{5}'",
                    autodiscoverResponse, userName, AutodiscoverAddress, httpCode, autodiscoverResponse.ResponseType, autodiscoverResponse.ResponseString);
                // The type is compared exactly, so the WebException status and inner exception are
                // added only for that type itself and not for subclasses.
                if (autodiscoverResponse.ResponseType == ResponseTypeEnum.Retry
                    && autodiscoverResponse.ResponseException.GetType() == typeof(WebException))
                {
                    traceMessage = string.Format("{0} WebExStatus: '{1}' InnerException: '{2}'", traceMessage, (autodiscoverResponse.ResponseException as WebException)?.Status, autodiscoverResponse.ResponseException.InnerException);
                }
                LoggingHelper.Log(traceMessage, System.Diagnostics.TraceEventType.Error, 2000209);
            }
            return autodiscoverResponse;
        }

        /// <summary>
        /// False for 401 Unauthorized and for 456, true for every other code, e.g. 408 or 500.
        /// </summary>
        private static bool IsHttpErrorRetriable(int httpCode)
        {
            return !(httpCode == (int)System.Net.HttpStatusCode.Unauthorized || httpCode == 456);
        }
    }
}
