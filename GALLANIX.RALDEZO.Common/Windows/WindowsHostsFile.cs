/*
 * Reads and edits the Windows hosts file under the system folder: it looks up a host's address,
 * appends entries and comments out existing ones. Every method catches its own exceptions and
 * reports through a bool and an out string. That string carries the address, a diagnosis of an odd
 * line, or the exception text. Disabling an entry rewrites the whole file through a temporary
 * copy.
 */
using System;
using System.Linq;
using System.IO;
using System.Text.RegularExpressions;
using System.Net;

namespace GALLANIX.RALDEZO.Common.Windows
{
    public class WindowsHostsFile
    {

        #region <Constants>

        private const string HostsFilePath = @"drivers\etc\hosts";

        #endregion

        #region <Properties>

        private static string CompleteHostsFilePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), HostsFilePath);

        #endregion

        #region <Methods (public/internal)>

        /// <summary>
        /// Returns true when the name already maps to ipAddress, though reason is still set, and
        /// false when it maps elsewhere. A line that GetHostsEntry only diagnosed, such as a format
        /// problem, also counts as existing, and that diagnosis never equals an address, so the
        /// result is false. An entry is appended only when no line matched.
        /// </summary>
        public static bool AppendToHostsFile(string hostName, IPAddress ipAddress, string comment, out string reason)
        {
            reason = "";
            try
            {
                string existingIpAddressString = "";
                if (GetHostsEntry(hostName, out existingIpAddressString))
                {
                    reason = $"'{hostName}' is already set to '{existingIpAddressString}'";
                    return existingIpAddressString == ipAddress.ToString();
                }

                using (StreamWriter w = File.AppendText(CompleteHostsFilePath))
                {
                    // The entry is a tab, the address, a tab, the name, then " # " and the
                    // comment; a null comment leaves nothing after the hash.
                    var newEntry = $"\t{ipAddress}\t{hostName} # {comment}";
                    w.WriteLine(newEntry);
                    return true;
                }
            }
            catch (Exception ex)
            {
                reason = $"Exception {ex}";
                return false;
            }
        }

        /// <summary>
        /// Scans every line containing hostName. An exact match in the second column returns the
        /// first column and ends the scan. A match in another column, or a one-column line, sets
        /// foundIt with a diagnosis but keeps scanning, so a later exact match replaces it. A line
        /// starting with '#' only records a diagnosis, and only while nothing has been found.
        /// </summary>
        public static bool GetHostsEntry(string hostName, out string ipAddressString)
        {
            bool foundIt = false;
            ipAddressString = "Not Found";
            try
            {
                using (StreamReader r = new StreamReader(CompleteHostsFilePath))
                {
                    string line;
                    while ((line = r.ReadLine()) != null)
                    {
                        // This is a substring test, so a line for a longer name containing
                        // hostName also matches. The exact column checks below separate those.
                        if (line.Contains(hostName))
                        {
                            if (line.StartsWith("#") && !foundIt)
                            {
                                ipAddressString = $"commented out '{line}'";
                            }
                            else
                            {
                                line = line.Trim();
                                line = Regex.Replace(line, @"\s+", "\t");
                                string[] parts = line.Split('\t');
                                if (parts.Length >= 2)
                                {
                                    if (parts[1] == hostName)
                                    {
                                        ipAddressString = parts[0];
                                        foundIt = true;
                                        break;
                                    }
                                    else if (parts.Contains(hostName))
                                    {
                                        ipAddressString = $"delimiter problem '{line}'";
                                        foundIt = true;
                                    }
                                }
                                else
                                {
                                    ipAddressString = $"format problem '{line}'";
                                    foundIt = true;
                                }
                            }
                        }
                    }
                }
            }
            catch (IOException ex)
            {
                ipAddressString = $"Exception {ex}";
            }
            catch (Exception ex)
            {
                ipAddressString = $"Exception {ex}";
            }
            return foundIt;
        }

        /// <summary>
        /// Copies the file to a .tmp file, commenting out each uncommented line whose second column
        /// is exactly hostName. File.Replace then swaps the copy in and keeps the old file as .bak;
        /// this swap happens even when nothing changed. The result is true only when a line changed
        /// and the swap succeeded.
        /// </summary>
        public static bool DisableExistingHostEntry(string hostName, string comment, out string resultString)
        {
            bool foundIt = false;
            resultString = "not found";
            int countFixed = 0;

            try
            {
                string existingFilePath = CompleteHostsFilePath;
                string tempHostsFilePath = CompleteHostsFilePath + ".tmp";
                using (StreamReader r = new StreamReader(existingFilePath))
                {
                    using (var w = new StreamWriter(tempHostsFilePath))
                    {
                        string line;
                        while ((line = r.ReadLine()) != null)
                        {
                            if (line.Contains(hostName) && !line.StartsWith("#"))
                            {
                                //means the entry exists in the current hosts format
                                var lineClean = line.Trim();
                                lineClean = Regex.Replace(lineClean, @"\s+", "\t");
                                string[] parts = lineClean.Split('\t');
                                if (parts.Length >= 2 && parts[1] == hostName)
                                {
                                    line = $"#{line}\t#{comment}";

                                    countFixed++;
                                    resultString = $"{line} ({countFixed})";
                                }
                            }
                            w.WriteLine(line);
                        }

                        w.Close();
                        r.Close();
                    }
                }

                //now, delete and replace the file.
                var backupFilePath = CompleteHostsFilePath + ".bak";
                // Any earlier .bak is removed, so the backup always holds the file just replaced.
                if (File.Exists(backupFilePath))
                {
                    File.Delete(backupFilePath);
                }
                File.Replace(tempHostsFilePath, existingFilePath, backupFilePath);
                foundIt = countFixed > 0;
            }
            catch (IOException ex)
            {
                resultString = $"Exception {ex}";
            }
            catch (Exception ex)
            {
                resultString = $"Exception {ex}";
            }

            return foundIt;
        }

        #endregion

    }

}
