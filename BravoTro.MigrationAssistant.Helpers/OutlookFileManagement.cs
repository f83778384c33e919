/*
 * Manages the files Outlook keeps in the current user's Local AppData\Microsoft\Outlook folder. It
 * deletes cached *Autodiscover.xml files for one address or for all, renames a mailbox's .ost and
 * .nst data files to .old names, and checks whether a new .ost or .nst was written after a given
 * time. It also writes a report of the cached autodiscover files into a caller's StringBuilder.
 * Each public method resolves the folder itself through RegistryHelper and shares no state with
 * the others. Exceptions are logged through ClientAppLogging rather than rethrown, and locked
 * files are retried: TryDeleteFile pauses between attempts and RenameOstFiles closes Outlook
 * between attempts.
 */
using BravoTro.MigrationAssistant.Helpers;
using BravoTro.MigrationAssistant.Helpers.Logging;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml;

namespace BravoTro.MigrationAssistant.Helpers
{
    public class OutlookFileManagement
    {
        /// <summary>
        /// Namespace URIs bound to the prefixes ns and nsa in CaptureAutodiscoverFileInfo. The
        /// XPath queries there match only elements in these namespaces.
        /// </summary>
        private const string AutodiscoverNS = @"http://schemas.microsoft.com/exchange/autodiscover/responseschema/2006";
        private const string AutodiscoverNA = @"http://schemas.microsoft.com/exchange/autodiscover/outlook/responseschema/2006a";

        /// <summary>
        /// Delete autodiscover.xml files for a specific email address, or all if deleteAllProfiles is set.
        /// </summary>
        /// <param name="deleteAllProfiles"></param>
        /// <param name="emailAddress"></param>
        /// <returns></returns>
        public static int DeleteAutodiscoverFiles(bool deleteAllProfiles, string emailAddress = null)
        {
            // result counts only files actually deleted. It is returned even when an exception
            // ends the run early, for example when the folder does not exist.
            int result = 0;
            try
            {
                // The folder is the current user's Local AppData path, read through
                // RegistryHelper, plus Microsoft\Outlook. The other methods build it the same way.
                string userAppDataPath = Path.Combine(RegistryHelper.GetUserAppDataPath(RegistryHelper.CurrentUserRegistryKey(), @"Local AppData"), @"Microsoft\Outlook");
                DirectoryInfo directoryInfo = new DirectoryInfo(userAppDataPath);
                FileInfo[] files = directoryInfo.GetFiles("*Autodiscover.xml");

                ClientAppLogging.Log(string.Format("DeleteAutodiscoverFiles for {0} with deleteAllProfiles {1}", emailAddress, deleteAllProfiles), TraceEventType.Information);

                if (files.Count() > 0)
                {
                    int originalCount = files.Count();
                    foreach (var file in files)
                    {
                        try
                        {
                            // don't delete the file if it doesn't match the profile
                            if (!deleteAllProfiles)
                            {
                                // When deleteAllProfiles is false and no email address is given,
                                // no file is touched and 0 is returned.
                                if (!String.IsNullOrEmpty(emailAddress))
                                {
                                    // Load the autodiscover.xml file into an XmlDocument class
                                    XmlDocument doc = new XmlDocument();
                                    // A file that cannot be parsed throws here. The catch below
                                    // logs it and the loop continues with the next file.
                                    doc.Load(file.FullName);

                                    // Find the smtp address node(s) from the autodiscover.xml file.
                                    XmlNodeList xmlNodeList = doc.GetElementsByTagName("AutoDiscoverSMTPAddress");
                                    // GetElementsByTagName matches the element name wherever it
                                    // appears in the document. Only the first match is compared
                                    // with the address, ignoring case.
                                    if (xmlNodeList.Count > 0)
                                    {
                                        if (xmlNodeList[0].InnerText.Equals(emailAddress, StringComparison.InvariantCultureIgnoreCase))
                                        {
                                            if (TryDeleteFile(file))
                                            {
                                                ClientAppLogging.Log("Deleted cached file " + file.FullName + " for " + emailAddress, TraceEventType.Information);
                                                result++;
                                            }
                                            else
                                            {
                                                ClientAppLogging.Log("Failed to delete file " + file.Name + " for " + emailAddress, TraceEventType.Error);
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // A file with no AutoDiscoverSMTPAddress element is
                                        // deleted as well, whatever address was asked for.
                                        ClientAppLogging.Log("Found autodiscover file without AutoDiscoverSMTPAddress " + file.Name, TraceEventType.Information);
                                        if (TryDeleteFile(file))
                                        {
                                            ClientAppLogging.Log("Deleted cached file " + file.FullName, TraceEventType.Information);
                                            result++;
                                        }
                                        else
                                        {
                                            ClientAppLogging.Log("Failed to delete file " + file.Name, TraceEventType.Error);
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // With deleteAllProfiles set, emailAddress is ignored and every
                                // matched file is removed.
                                if (TryDeleteFile(file))
                                {
                                    ClientAppLogging.Log("Deleted cached file " + file.FullName, TraceEventType.Information);
                                    result++;
                                }
                                else
                                {
                                    ClientAppLogging.Log("Failed to delete file " + file.Name, TraceEventType.Error);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            ClientAppLogging.Log("Exception deleting autodiscover file " + ex.Message, TraceEventType.Error);
                        }
                    }
                    if (deleteAllProfiles)
                    {
                        ClientAppLogging.Log(String.Format("Deleted {0} out of {1} cached autodiscover files ", result, originalCount), TraceEventType.Verbose);
                    }
                    else
                    {
                        // Example: 2 files matching the address out of 5 found logs "Deleted 2
                        // matching ... out of 5".
                        ClientAppLogging.Log(String.Format("Deleted {0} matching {1} out of {2} cached autodiscover files ", result, emailAddress, originalCount), TraceEventType.Verbose);
                    }
                }
                else
                {
                    ClientAppLogging.Log("There are no *autodiscover.xml files present in " + userAppDataPath, TraceEventType.Verbose);
                }
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log("Exception in DeleteAutodiscoverFiles " + ex.Message, TraceEventType.Error);
            }
            return result;
        }

        /// <summary>
        /// Returns true as soon as one .ost or .nst file matching the address or the profile name
        /// was written after startedOutlookAtDateTime. A missing folder, any exception or no match
        /// returns false. LastWriteTimeUtc is compared directly and DateTime comparison ignores
        /// Kind, so the caller must pass a UTC time.
        /// </summary>
        public static bool IsNewOstFilePresent(string emailAddress, string profileName, DateTime startedOutlookAtDateTime)
        {
            try
            {
                string userAppDataPath = Path.Combine(RegistryHelper.GetUserAppDataPath(RegistryHelper.CurrentUserRegistryKey(), @"Local AppData"), @"Microsoft\Outlook");
                DirectoryInfo directoryInfo = new DirectoryInfo(userAppDataPath);
                ClientAppLogging.Log(String.Format("IsNewOstFilePresent for '{0}' or '{1}' in '{2} modified after {3:u}", emailAddress, profileName, directoryInfo, startedOutlookAtDateTime), TraceEventType.Information);

                // Look for the OST or NST by email address
                string ostFilePattern = emailAddress + "*.*st";
                // An empty profileName turns this pattern into "**.*st", which matches every *st
                // file in the folder.
                string profileOstFilePattern = "*" + profileName + "*.*st";

                // collect in a list as there can be 2 files that match; .nst and .ost
                System.Collections.Generic.List<FileInfo> files = new System.Collections.Generic.List<FileInfo>();
                // A file matching both patterns appears twice in the list. That only repeats a log
                // line, because the first new file found ends the search.
                files.AddRange(directoryInfo.GetFiles(ostFilePattern));
                files.AddRange(directoryInfo.GetFiles(profileOstFilePattern));
                foreach (var file in files)
                {
                    try
                    {
                        // The *.*st patterns can match other extensions ending in "st", so only
                        // .ost and .nst are checked against the time.
                        if (".ost".Equals(file.Extension, StringComparison.InvariantCultureIgnoreCase) ||
                            ".nst".Equals(file.Extension, StringComparison.InvariantCultureIgnoreCase))
                        {
                            // don't return the OST/NST if it is older than the time we restarted Outlook
                            // do this because we rename ALL OST/NST files before we launch Outlook which rebuilds using autodiscover
                            if (file.LastWriteTimeUtc > startedOutlookAtDateTime)
                            {
                                ClientAppLogging.Log(String.Format("Found {0} {1} created {2:u} and last modified {3:u}", file.FullName, file.Length, file.CreationTimeUtc, file.LastWriteTimeUtc), TraceEventType.Information);
                                return true;
                            }
                            else
                            {
                                ClientAppLogging.Log(String.Format("Ignoring {0} last modified at {1:u} prior to migration time {2:u}", file.FullName, file.LastWriteTimeUtc, startedOutlookAtDateTime), TraceEventType.Information);
                            }
                        }
                        else
                        {
                            ClientAppLogging.Log("Ignoring " + file.FullName + " since it is not .ost or .nst", TraceEventType.Information);
                        }
                    }
                    catch (Exception ex)
                    {
                        ClientAppLogging.Log("Exception in IsNewOstFilePresent fileInfo check " + ex.Message, TraceEventType.Error);
                    }
                }
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log("Exception in IsNewOstFilePresent method " + ex.Message, TraceEventType.Error);
            }
            ClientAppLogging.Log("IsNewOstFilePresent did not find any OST for " + emailAddress, TraceEventType.Information);
            return false;
        }

        /// <summary>
        /// Renames the OST/NST files of the email address to *.old, closing Outlook and retrying if the rename fails.
        /// </summary>
        /// <param name="emailAddress"></param>
        public static void RenameOstFiles(string emailAddress)
        {
            ClientAppLogging.Log("RenameOstFiles for " + emailAddress, TraceEventType.Information);
            try
            {
                string userAppDataPath = Path.Combine(RegistryHelper.GetUserAppDataPath(RegistryHelper.CurrentUserRegistryKey(), @"Local AppData"), @"Microsoft\Outlook");
                DirectoryInfo directoryInfo = new DirectoryInfo(userAppDataPath);
                // The pattern "*<address>*st" finds file names that contain the address and end in
                // "st". The extension check below keeps only .ost and .nst files.
                FileInfo[] files = directoryInfo.GetFiles("*" + emailAddress + "*st");
                if (files.Count() > 0)
                {
                    foreach (var file in files)
                    {
                        // Each file gets up to three attempts. i is set to 3 to leave the loop
                        // after a successful rename or a skipped file.
                        int i = 0;
                        while (i < 3)
                        {
                            try
                            {
                                if (".ost".Equals(file.Extension, StringComparison.InvariantCultureIgnoreCase) ||
                                    ".nst".Equals(file.Extension, StringComparison.InvariantCultureIgnoreCase))
                                {
                                    string newFile = file.FullName.Replace(".ost", "ost.old");
                                    newFile = newFile.Replace(".nst", "nst.old");
                                    // If the target already exists, for example after an earlier
                                    // rename, a time-stamped name is used so the older file is kept.
                                    if (File.Exists(newFile))
                                    {
                                        newFile = Path.ChangeExtension(newFile, DateTime.UtcNow.ToString("yyyyMMddHHmmss") + ".old");
                                    }
                                    file.MoveTo(newFile);
                                    ClientAppLogging.Log("Renamed " + file.FullName + " to " + newFile, TraceEventType.Information);
                                }
                                else
                                {
                                    ClientAppLogging.Log("Ignoring " + file.FullName + " since it is not .ost or .nst", TraceEventType.Information);
                                }
                                i = 3;
                            }
                            catch (Exception ex)
                            {
                                ClientAppLogging.Log("Exception in RenameOstFiles " + ex.Message, TraceEventType.Error);
                                // After a failed move, Outlook is closed before the next attempt.
                                // After the third failure the file keeps its name and the next
                                // file is tried.
                                OutlookProcess.CloseOutlook(true, 35, 3);
                                i++;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log("Exception in RenameOstFiles method " + ex.Message, TraceEventType.Error);
            }
            // The 10-second pause runs on every call, even when nothing was renamed or an
            // exception was logged.
            Thread.Sleep(10000);
        }

        /// <summary>
        /// Report all the autodiscover file information 
        /// - sorted with newest files first
        /// - display the AutoDiscoverSMTPAddress and DisplayName 
        /// - display the RPC endpoint to see if we are an Office365 endpoint or not
        /// </summary>
        /// <param name="result"></param>
        public static void CaptureAutodiscoverFileInfo(ref StringBuilder result)
        {
            // result is only appended to, never cleared. A file that fails to load or parse still
            // adds its name line, is logged at Verbose, and the next file is processed.
            try
            {
                ClientAppLogging.Log("Capturing Autodiscover File Info if there are any autodiscover files", TraceEventType.Verbose);
                // capture all the autodiscover.xml files in the folder and get their profile name + display name
                string userAppDataPath = Path.Combine(RegistryHelper.GetUserAppDataPath(RegistryHelper.CurrentUserRegistryKey(), @"Local AppData"), @"Microsoft\Outlook");
                DirectoryInfo directoryInfo = new DirectoryInfo(userAppDataPath);
                // Sorted newest first by LastWriteTimeUtc, so the most recently written cached
                // file heads the report.
                FileInfo[] files = directoryInfo.GetFiles("*Autodiscover.xml").OrderByDescending(p => p.LastWriteTimeUtc).ToArray();
                if (files.Count() > 0)
                {
                    ClientAppLogging.Log(String.Format("Found {0} autodiscover files for CaptureAutodiscoverFileInfo", files.Count()), TraceEventType.Verbose);
                    foreach (FileInfo file in files)
                    {
                        try
                        {
                            result.AppendLine(String.Format("'{0}'\tLastWriteTime(UTC) = {1}", file.Name, file.LastWriteTimeUtc));
                            // Load the autodiscover.xml file into an XmlDocument class
                            XmlDocument doc = new XmlDocument();
                            // Both prefixes must be registered before the XPath queries use them.
                            // ns qualifies the outer Autodiscover element and nsa the response
                            // elements beneath it.
                            XmlNamespaceManager nsmgr = new XmlNamespaceManager(doc.NameTable);
                            nsmgr.AddNamespace("ns", OutlookFileManagement.AutodiscoverNS);
                            nsmgr.AddNamespace("nsa", OutlookFileManagement.AutodiscoverNA);

                            doc.Load(file.FullName);

                            // Find the smtp address node(s) from the autodiscover.xml file.
                            XmlNodeList xmlNodeList = doc.SelectNodes("descendant::ns:Autodiscover/nsa:Response/nsa:User/nsa:AutoDiscoverSMTPAddress", nsmgr);
                            if (xmlNodeList != null && xmlNodeList.Count > 0)
                            {
                                // AppendFormat adds no line break, so the SMTP address and the
                                // display name below end up on one line after the file line.
                                result.AppendFormat("\t {0}", xmlNodeList[0].InnerText);
                            }

                            xmlNodeList = doc.SelectNodes("descendant::ns:Autodiscover/nsa:Response/nsa:User/nsa:DisplayName", nsmgr);
                            if (xmlNodeList != null && xmlNodeList.Count > 0)
                            {
                                result.AppendLine(String.Format("\t '{0}'", xmlNodeList[0].InnerText));
                            }

                            // An ExternalUrl is written only when the response has a MailStore
                            // protocol node. SelectSingleNode then takes the first nsa:ExternalUrl
                            // in document order, anywhere in the file.
                            XmlNodeList xmlNodeListEmailProt = doc.SelectNodes("descendant::ns:Autodiscover/nsa:Response/nsa:Account/nsa:Protocol/nsa:MailStore", nsmgr);
                            if (xmlNodeListEmailProt != null && xmlNodeListEmailProt.Count > 0)
                            {
                                XmlNode parent = doc.SelectSingleNode("descendant::nsa:ExternalUrl", nsmgr);
                                result.AppendLine(String.Format("\t {0}", ((XmlElement)parent).InnerText));
                            }
                        }
                        catch (Exception ex)
                        {
                            ClientAppLogging.Log(String.Format("There was a problem processing autodiscover file {0} {1}", file.Name, ex), TraceEventType.Verbose);
                        }
                    }
                }
                else
                {
                    ClientAppLogging.Log("There are no *autodiscover.xml files present in " + userAppDataPath, TraceEventType.Verbose);
                }
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log("Exception in CaptureAutodiscoverFileInfo " + ex.Message, TraceEventType.Error);
            }
        }

        /// <summary>
        /// Tries up to three times, with a 5-second pause after each failure including the last. A
        /// file that stays locked therefore costs about 15 seconds before false is returned.
        /// FileInfo.Delete does not throw for a file that no longer exists, so that case counts as
        /// success.
        /// </summary>
        private static bool TryDeleteFile(FileInfo file)
        {
            int counter = 0;
            bool deleteSuccessful = false;
            while (!deleteSuccessful && (counter < 3))
            {
                try
                {
                    file.Delete();
                    deleteSuccessful = true;
                }
                catch
                {
                    Thread.Sleep(5000);
                    counter++;
                }
            }
            return deleteSuccessful;
        }
    }
}
