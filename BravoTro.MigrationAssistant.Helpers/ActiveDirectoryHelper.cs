/*
 * Queries Active Directory for the current machine: whether it belongs to a domain, which
 * autodiscover URLs are published as service connection point (SCP) objects, and whether a user's
 * domain credentials are accepted. GetSCPUrls reads the configuration naming context and follows
 * pointer SCPs by calling itself on another LDAP server. It then ranks the URL entries by the
 * computer's AD site. checkForNonOffice365SCPUrls runs that lookup against the current domain and
 * hands the list to isNonOffice365AutodiscoverUrlPresent, while ListSCPUrls and SCPUrlsToString
 * only format a list for output. All members are static and share no state besides the two keyword
 * constants, and the directory lookups log failures through ClientAppLogging and return false,
 * empty or null results rather than throwing.
 */
using BravoTro.MigrationAssistant.Helpers;
using BravoTro.MigrationAssistant.Helpers.Logging;
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.DirectoryServices.ActiveDirectory;
using System.Diagnostics;
using System.Linq;
using System.Text;

namespace BravoTro.MigrationAssistant.Helpers
{
    public class ActiveDirectoryHelper
    {
        /// <summary>
        /// Keyword that marks an SCP entry whose serviceBindingInformation holds an autodiscover
        /// URL. It is matched exactly, ignoring case, by CollectionContainsExactValue.
        /// </summary>
        private const string ScpUrlGuidString = "77378F46-2C66-4aa9-A6A6-3E7A48B19596";
        /// <summary>
        /// Keyword that marks a pointer SCP whose serviceBindingInformation names another LDAP
        /// server to search. The search filter in GetSCPUrls asks for entries carrying either this
        /// keyword or the URL keyword.
        /// </summary>
        private const string ScpPtrGuidString = "67661d7F-8FC4-4fa7-BFAC-E1D7794C1F68";

        /// <summary>
        /// Is this machine associated with an Active Directory domain?
        /// 
        /// http://msdn.microsoft.com/en-us/library/system.directoryservices.activedirectory.domain.getcurrentdomain.aspx
        /// </summary>
        /// <param name="domainName"></param>
        /// <returns></returns>
        public static bool isActiveDirectoryDomain(ref string domainName, TraceEventType logType = TraceEventType.Verbose)
        {
            bool result = false;
            // domainName is cleared first so a failed lookup never leaves a caller's earlier value
            // in place. It is set only after GetCurrentDomain succeeds.
            domainName = String.Empty;
            try
            {
                // Throws when the machine is not joined to a domain or no domain controller
                // answers. Every catch below turns that into a false result, logged at the level
                // the caller chose in logType.
                Domain domain = Domain.GetCurrentDomain();
                result = true;
                domainName = domain.Name;
                ClientAppLogging.Log(String.Format("Computer is associated with an ActiveDirectory domain: '{0}'", domainName), logType);
            }
            // not part of domain?
            catch (ActiveDirectoryObjectNotFoundException)
            {
                ClientAppLogging.Log("Computer is not associated with an ActiveDirectory domain (ActiveDirectoryObjectNotFoundException)", logType);
            }
            catch (ActiveDirectoryOperationException)
            {
                ClientAppLogging.Log("Computer is not associated with an ActiveDirectory domain (ActiveDirectoryOperationException)", logType);
            }
            catch (Exception ex)
            {
                // Any other failure is also reported as "not in a domain" instead of being passed
                // up.
                ClientAppLogging.Log(String.Format("Computer is not associated with an ActiveDirectory domain ({0})", ex.Message), logType);
            }
            return result;
        }

        /// <summary>
        /// NOT USING THIS BECAUSE WE CHECK THIS ON EVERY MIGRATION
        /// 
        /// Always returns false.
        /// </summary>
        /// <returns></returns>
        public static bool areSCPObjectInAD()
        {
            bool result = false;
            string domainName = String.Empty;
            return result;
        }

        /// <summary>
        /// Get all the autodiscover SCP entries, it determines the exist scp entries returned by the machine.
        /// </summary>
        /// <param name="domain"></param>
        /// <param name="reason"></param>
        /// <param name="scpUrlList"></param>
        /// <returns></returns>
        public static bool checkForNonOffice365SCPUrls(string domain, ref string reason, ref List<string> scpUrlList)
        {
            bool flag = false;
            // Substring looked for in each lowercased URL. A URL without it counts as a
            // non-matching endpoint.
            string str = ".outlook.";
            // The starting text is always overwritten, either in the try block or in the catch.
            // The caller therefore ends with one of four messages: no endpoints, something other,
            // only matching, or exception.
            reason = "SCP check failed";
            try
            {
                // A null ldapServer makes GetSCPUrls start at the current domain's RootDSE. The
                // returned list replaces whatever list the caller passed in by ref.
                scpUrlList = ActiveDirectoryHelper.GetSCPUrls((string)null, domain);
                if (scpUrlList == null || scpUrlList.Count == 0)
                {
                    reason = "No SCP endpoints found";
                }
                else
                {
                    flag = ActiveDirectoryHelper.isNonOffice365AutodiscoverUrlPresent(scpUrlList, str);
                    if (flag)
                        reason = "SCP Endpoints contains something other than '" + str + "'";
                    else
                        reason = "SCP Endpoints contains only '" + str + "'";
                }
                ClientAppLogging.Log(reason, TraceEventType.Verbose, 0);
            }
            catch (Exception ex)
            {
                reason = "Exception checking SCP";
                ClientAppLogging.Log("Exception checking SCP", ex, TraceEventType.Error, 7575757);
            }
            return flag;
        }

        /// <summary>
        /// looks at all scpUrl in a list and returns true if it can find an entry that is not the O365 autodiscover URL.
        /// Can be used to determine if a migration will reconfigure Outlook
        /// </summary>
        /// <param name="scpUrlList"></param>
        /// <param name="office365Url"></param>
        /// <returns></returns>
        public static bool isNonOffice365AutodiscoverUrlPresent(List<string> scpUrlList, string office365Url)
        {
            // An empty list, or one holding only null or empty strings, returns false. Each URL is
            // lowercased before the test but office365Url is not, so the substring must be passed
            // in lower case, as checkForNonOffice365SCPUrls does.
            bool result = false;
            foreach (var scpUrl in scpUrlList)
            {
                if (!string.IsNullOrEmpty(scpUrl))
                {
                    if (!scpUrl.ToLower().Contains(office365Url))
                    {
                        result = true;
                        break;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Output the scpurl list into an attractive output
        /// 
        /// ------------------------------
        /// Unreliable SCP URLs in AD:
        /// ------------------------------
        ///  https://fake.example/autodiscover/autodiscover.xml
        ///  https://fake.example/autodiscover/autodiscover.xml
        ///  https://fake.example/autodiscover/autodiscover.xml
        /// ------------------------------
        /// 
        /// 
        /// </summary>
        /// <param name="scpUrlList"></param>
        public static StringBuilder ListSCPUrls(List<string> scpUrlList, string title)
        {
            // Each URL goes on its own line, indented two spaces, between dash rules. An empty
            // list yields only the title block. The builder is returned so the caller can append
            // it to a larger report.
            var result = new StringBuilder();
            result.AppendLine("----------------------------------------");
            result.AppendLine(title);
            result.AppendLine("----------------------------------------");
            foreach (var scpUrl in scpUrlList)
            {
                result.AppendLine(String.Format("  {0}", scpUrl));
            }
            result.AppendLine("----------------------------------------");

            return result;
        }

        /// <summary>
        /// Output the scpurl list into a single string
        /// </summary>
        /// <param name="scpUrlList"></param>
        public static string SCPUrlsToString(List<string> scpUrlList, string title)
        {
            // Example: title "SCP" with ['a', 'b'] gives "SCP: a, b". An empty list gives "SCP: ".
            return String.Format("{0}: {1}", title, string.Join(", ", scpUrlList));
        }

        /// <summary>
        /// Go to AD and find entries for  CN=TCP,CN=Protocols,CN=Autodiscover,CN=AUTODISCOVER,<DomainName>
        /// 
        /// http://social.technet.microsoft.com/wiki/contents/articles/2083.active-directory-service-connection-point.aspx
        /// </summary>
        /// <param name="ldapServer">The name of LDAP server to query. Pass null to query the current domain</param>
        /// <param name="domain">SMTP address domain to search for. Ignored if ldapServer is not null</param>
        /// <returns>
        /// List of SCP autodiscover url ordered by priority, or an empty list if no URLs found
        /// </returns>
        public static List<string> GetSCPUrls(string ldapServer, string domain)
        {
            // uriList collects the priority 1 URLs and, after the tiers are merged, is the final
            // result. Every early exit returns it, even when it is still empty.
            List<string> uriList = new List<string>();

            // Find configuration naming context
            string ldapRootPath = null;
            // Without a server, the RootDSE of the current domain is read. With a server, that
            // server's RootDSE is read, which is how a pointer SCP redirects the whole search.
            if (string.IsNullOrEmpty(ldapServer))
            {
                ldapRootPath = "LDAP://RootDSE";
            }
            else
            {
                ldapRootPath = ldapServer + "/RootDSE";
            }
            SearchResultCollection results = null;
            string configPath = null;
            try
            {
                DirectoryEntry rootDir = new DirectoryEntry(ldapRootPath);
                // configurationNamingContext gives the distinguished name of the configuration
                // partition, and the SCP search below runs under it.
                object ldapPath = rootDir.Properties["configurationNamingContext"].Value;
                configPath = ldapPath as string;

                // DirectorySearcher searches the whole subtree by default. It looks for
                // serviceConnectionPoint objects tagged with either keyword and loads keywords and
                // serviceBindingInformation.
                results = new DirectorySearcher(new DirectoryEntry("LDAP://" + configPath))
                {
                    Filter = "(&(objectClass=serviceConnectionPoint)(|(keywords=" + ScpPtrGuidString + ")(keywords=" + ScpUrlGuidString + ")))",
                    PropertiesToLoad =
                    {
                        "keywords",
                        "serviceBindingInformation"
                    }
                }.FindAll();
            }
            catch (Exception ex)
            {
                // Any failure here leaves results null, which is handled below as "no records"
                // rather than rethrown.
                ClientAppLogging.Log("SCP lookup failed with: ", ex, TraceEventType.Error, 7575757);
            }
            if (results == null)
            {
                ClientAppLogging.Log("No SCP records found.", TraceEventType.Verbose);
                return uriList;
            }
            if (results.Count <= 0)
            {
                ClientAppLogging.Log("No SCP records found.", TraceEventType.Verbose);
                return uriList;
            }
            // First pass looks only at pointer entries. A pointer tagged "Domain=<domain>" is
            // followed at once. Otherwise the first pointer with a single keyword is saved as a
            // fallback for when no URLs are found.
            string fallbackPointerScp = null;
            int i = 0;
            foreach (SearchResult result in results)
            {
                try
                {
                    ResultPropertyValueCollection propKeywords = result.Properties["keywords"];
                    bool isSCPUrlPointer = ActiveDirectoryHelper.CollectionContainsExactValue(propKeywords, ScpPtrGuidString);

                    if (isSCPUrlPointer)
                    {
                        // For a pointer, serviceBindingInformation holds the LDAP server passed to
                        // the recursive call. A missing value throws, and the catch logs the
                        // failure for this entry by index i.
                        string ldapServerScp = result.Properties["serviceBindingInformation"][0] as string;

                        if (ActiveDirectoryHelper.CollectionContainsExactValue(propKeywords, "Domain=" + domain))
                        {
                            ClientAppLogging.Log("Found SCP pointer for " + domain + " in " + result.Path, TraceEventType.Verbose);
                            ClientAppLogging.Log("Restarting SCP lookup in " + ldapServerScp, TraceEventType.Verbose);
                            // The whole lookup restarts on that server and its result is returned
                            // as is. No URL entries from the current search are used in that case.
                            return ActiveDirectoryHelper.GetSCPUrls(ldapServerScp, domain);
                        }
                        else if (propKeywords.Count == 1 && string.IsNullOrEmpty(fallbackPointerScp))
                        {
                            fallbackPointerScp = ldapServerScp;
                            ClientAppLogging.Log("Saved fallback SCP pointer: " + fallbackPointerScp, TraceEventType.Verbose);
                        }
                    }
                }
                catch (Exception ex)
                {
                    ClientAppLogging.Log(String.Format("Exception on ScpEntry {0} {1}", i, result.Path), ex, TraceEventType.Error, 7575757);
                }
                i++;
            }

            // Process SCP entries
            // First prefer URLs listed in the computer's AD site
            // Second prefer URLs without anything in the AD site
            // Lastly prefer URLs with a different site
            string localSiteName = null;
            try
            {
                localSiteName = System.DirectoryServices.ActiveDirectory.ActiveDirectorySite.GetComputerSite().Name;
                ClientAppLogging.Log(String.Format("Local computer site name is: '{0}'.", localSiteName), TraceEventType.Verbose);
            }
            catch (Exception e)
            {
                ClientAppLogging.Log("Unable to get computer site name.", e, TraceEventType.Error, 7575757);
                localSiteName = string.Empty;
            }

            // If the site name could not be read, this block is skipped entirely. The list is then
            // returned empty and the fallback pointer is not followed.
            if (!String.IsNullOrEmpty(localSiteName))
            {
                // lowerScoreList is priority 2 (no Site= keyword) and lowestPrioritySCP is
                // priority 3 (another site). Both are appended after priority 1 at the end.
                var lowerScoreList = new List<string>();
                var lowestPrioritySCP = new List<string>();
                foreach (SearchResult result in results)
                {
                    try
                    {
                        ResultPropertyValueCollection propKeywords = result.Properties["keywords"];
                        if (ActiveDirectoryHelper.CollectionContainsExactValue(propKeywords, ScpUrlGuidString))
                        {
                            string adsPath = result.Properties["adsPath"][0] as string;
                            ClientAppLogging.Log(String.Format("SCP URL found at {0}", adsPath), TraceEventType.Verbose);

                            string uriString = result.Properties["serviceBindingInformation"][0] as string;

                            // Empty bindings are logged and dropped, whatever their site keywords.
                            if (string.IsNullOrEmpty(uriString))
                            {
                                ClientAppLogging.Log(String.Format("Priority 1 SCP URL is empty: '{0}'", uriString), TraceEventType.Verbose);
                            }
                            else if (ActiveDirectoryHelper.CollectionContainsPrefixValue(propKeywords, "Site=" + localSiteName))
                            {
                                // This branch is reached when a keyword starts with "Site=<local
                                // site>". URLs are lowercased before the duplicate check in every
                                // tier, so entries that differ only in case collapse into one.
                                uriString = uriString.ToLower();
                                if (!uriList.Contains(uriString))
                                {
                                    ClientAppLogging.Log(String.Format("Adding priority 1 SCP URL: {0}", uriString.ToLower()), TraceEventType.Verbose);
                                    uriList.Add(uriString);
                                }
                                else
                                {
                                    ClientAppLogging.Log(String.Format("Priority 1 SCP URL already found: {0}", uriString), TraceEventType.Verbose);
                                }
                            }
                            else if (ActiveDirectoryHelper.CollectionContainsPrefixValue(propKeywords, "Site="))
                            {
                                // Has a Site= keyword, but not the local one, so the URL goes to
                                // the lowest tier.
                                uriString = uriString.ToLower();
                                if (!lowestPrioritySCP.Contains(uriString))
                                {
                                    ClientAppLogging.Log(String.Format("Adding priority 3 SCP URL: {0}", uriString), TraceEventType.Verbose);
                                    lowestPrioritySCP.Add(uriString);
                                }
                                else
                                {
                                    ClientAppLogging.Log(String.Format("Priority 3 SCP URL already found: {0}", uriString), TraceEventType.Verbose);
                                }
                            }
                            else
                            {
                                // No Site= keyword at all, so the URL goes to priority 2.
                                uriString = uriString.ToLower();
                                if (!lowerScoreList.Contains(uriString))
                                {
                                    ClientAppLogging.Log(String.Format("Adding priority 2 SCP URL: {0}", uriString), TraceEventType.Verbose);
                                    lowerScoreList.Add(uriString);
                                }
                                else
                                {
                                    ClientAppLogging.Log(String.Format("Priority 2 SCP URL already found: {0}", uriString), TraceEventType.Verbose);
                                }
                            }
                        }
                        else
                        {
                            ClientAppLogging.Log("AD Keywords does not contain ScpUrlGuidString", TraceEventType.Verbose);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Logging which properties were present shows whether adsPath or
                        // serviceBindingInformation was missing. If even that check throws, the
                        // plain exception is logged instead. Either way the loop moves on to the
                        // next entry.
                        try
                        {
                            bool hasAdsPath = result.Properties.Contains("adsPath");
                            bool hasServiceBinding = result.Properties.Contains("serviceBindingInformation");
                            ClientAppLogging.Log(String.Format("Exception in GetSCPUrls Priority 2 HasAdsPath='{0} hasServiceBinding: {1}", hasAdsPath, hasServiceBinding), ex, TraceEventType.Warning, 0);
                        }
                        catch
                        {
                            ClientAppLogging.Log(String.Format("Exception in GetSCPUrls Priority 2. {0}", ex), TraceEventType.Warning);
                        }
                    }
                }
                // Worked example with local site "Hub": A (Site=Hub, X), B (no site, Y), C
                // (Site=Far, Z) and D (no site, X) give [x, y, z]. D's x is skipped because
                // priority 1 already holds it.
                foreach (string rawUrl in lowerScoreList.Concat(lowestPrioritySCP))
                {
                    if (!uriList.Contains(rawUrl))
                    {
                        uriList.Add(rawUrl);
                    }
                }
                // The saved fallback pointer is followed, again by recursion, only when all three
                // tiers ended up empty.
                if ((uriList.Count == 0) && (fallbackPointerScp != null))
                {
                    return GetSCPUrls(fallbackPointerScp, domain);
                }
            }

            return uriList;
        }

        /// <summary>
        /// Does the collection contain an exact value
        /// </summary>
        /// <param name="collection"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        private static bool CollectionContainsExactValue(ResultPropertyValueCollection collection, string value)
        {
            // Non-string values are skipped. The comparison ignores case, so "domain=Corp.Example"
            // matches "Domain=corp.example".
            foreach (Object o in collection)
            {
                String s = o as String;
                if (s != null)
                {
                    if (String.Compare(value, s, true) == 0)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Does the collection contain a value with a prefix
        /// </summary>
        /// <param name="collection"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        private static bool CollectionContainsPrefixValue(ResultPropertyValueCollection collection, string value)
        {
            // Unlike the exact match, StartsWith here is case-sensitive and uses the current
            // culture. So a stored "site=Hub" does not match the prefix "Site=Hub".
            foreach (Object o in collection)
            {
                String s = o as String;
                if (s != null)
                {
                    if (s.StartsWith(value))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// tries to validate a domain password against the local domain to see if the current domain password will be valid.
        /// if ValidateCredentials returns true then it worked
        /// </summary>
        /// <param name="username"></param>
        /// <param name="dompw"></param>
        /// <param name="emailDomain"></param>
        /// <returns></returns>
        public static bool? ValidateDomainPassword(string username, string dompw, string emailDomain)
        {
            // null means the check could not be made because an exception occurred. false means
            // the domain rejected the credentials, and true means it accepted them.
            bool? result = null;
            try
            {
                // emailDomain is used as the domain name for the principal context. The context is
                // disposed after the single validation.
                using (PrincipalContext pc = new PrincipalContext(ContextType.Domain, emailDomain))
                {
                    result = pc.ValidateCredentials(username, dompw);
                    if (result == true)
                        ClientAppLogging.Log(String.Format("Credentials work for '{0}' on domain '{1}'", username, emailDomain), TraceEventType.Verbose);
                    else
                        ClientAppLogging.Log(String.Format("Credentials fail for '{0}' on domain '{1}'", username, emailDomain), TraceEventType.Verbose);
                }
            }
            catch (System.DirectoryServices.AccountManagement.PrincipalServerDownException)
            {
                ClientAppLogging.Log(String.Format("Exception validating credentials for '{0}' on domain '{1}' System.DirectoryServices.AccountManagement.PrincipalServerDownException", username, emailDomain), TraceEventType.Error, 7575757);
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log(String.Format("Exception validating credentials for '{0}' on domain '{1}'", username, emailDomain), ex, TraceEventType.Error, 7575757);
            }
            return result;
        }
    }
}
