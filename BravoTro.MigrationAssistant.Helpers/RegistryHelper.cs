/*
 * Reads, writes and reports on Windows registry data for the migration assistant. It picks 32- or
 * 64-bit views of HKLM and HKCR, finds a user's hive under HKEY_USERS by account name or SID,
 * checks and purges Outlook profile names under the Office 16.0 keys, and maps Windows Installer
 * upgrade codes to product codes. Batch changes go through a RegistryList:
 * SetRegistryKeysAndBackupCurrentValues writes each new value and stores the prior state in a
 * sibling "sk_" value, and ResetRegistryKeysFromBackupEntries restores from those siblings and
 * removes them. A reset only finds what a set stored against the same keys and value names. Most
 * methods catch exceptions and report through ClientAppLogging or a caller-supplied StringBuilder,
 * returning empty strings, null or false rather than throwing.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Text;
using System.Security.Principal;
using System.Security;
using System.IO;
using BravoTro.MigrationAssistant.Helpers.Logging;
using System.Linq;
using System.Text.RegularExpressions;
using System.Diagnostics;

namespace BravoTro.MigrationAssistant.Helpers
{
    /// <summary>
    /// Utility methods for working with the registry
    /// All values obtained as string for use in regex methods/parsing etc.
    /// If the values are not found, the helpers generally return empty string.
    /// All exceptions are handled and logged.
    /// </summary>
    public class RegistryHelper
    {
        #region HKEY_CURRENT_USER
        /// <summary>
        /// Root of HKEY_CURRENT_USER for the running process; unlike the HKLM and HKCR properties
        /// below, no registry view is chosen.
        /// </summary>
        public static RegistryKey CurrentUser
        {
            get
            {
                return Registry.CurrentUser;
            }
        }
        #endregion

        #region HKEY_LOCAL_MACHINE
        /// <summary>
        /// Chooses the HKLM view: the explicit 64-bit view when
        /// MachineHelper.Is64BitOperatingSystem reports true, so a 32-bit process still reads the
        /// native keys rather than the WOW6432Node copies, otherwise the default
        /// Registry.LocalMachine.
        /// </summary>
        public static RegistryKey LocalMachineMain
        {
            get
            {
                if (MachineHelper.Is64BitOperatingSystem())
                {
                    return LocalMachine64Registry;
                }
                else
                {
                    return Registry.LocalMachine;
                }
            }
        }

        /// <summary>
        /// Each read opens a new base key handle on the 64-bit view of HKLM, whatever the bitness
        /// of the running process.
        /// </summary>
        public static RegistryKey LocalMachine64Registry
        {
            get
            {
                return RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            }
        }

        /// <summary>
        /// Each read opens a new base key handle on the 32-bit view of HKLM;
        /// GetBundleUninstallString searches the Uninstall entries through it.
        /// </summary>
        public static RegistryKey LocalMachine32Registry
        {
            get
            {
                return RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
            }
        }
        #endregion

        #region HKEY_CLASSES_ROOT
        /// <summary>
        /// Same view choice as LocalMachineMain, applied to HKEY_CLASSES_ROOT;
        /// GetProductCodesForUpgradeCode falls back to it when the HKLM UpgradeCodes key is
        /// missing.
        /// </summary>
        public static RegistryKey ClassesRootMain
        {
            get
            {
                if (MachineHelper.Is64BitOperatingSystem())
                {
                    return ClassesRoot64Registry;
                }
                else
                {
                    return Registry.ClassesRoot;
                }
            }
        }

        /// <summary>
        /// Opens a new handle on the 64-bit view of HKCR on every read.
        /// </summary>
        public static RegistryKey ClassesRoot64Registry
        {
            get
            {
                return RegistryKey.OpenBaseKey(RegistryHive.ClassesRoot, RegistryView.Registry64);
            }
        }

        /// <summary>
        /// Opens a new handle on the 32-bit view of HKCR on every read.
        /// </summary>
        public static RegistryKey ClassesRoot32Registry
        {
            get
            {
                return RegistryKey.OpenBaseKey(RegistryHive.ClassesRoot, RegistryView.Registry32);
            }
        }
        #endregion

        /// <summary>
        /// Reports the .NET Framework 4 full-profile version text from the Version value under
        /// NDP\v4\Full. Returns "NA" when that key is missing, null when the Version value is
        /// absent or not a string, and the exception message text in place of a version when
        /// reading throws, so callers get a display string rather than a parsed version.
        /// </summary>
        public static string NETFrameworkVersion
        {
            get
            {
                string value = "NA";
                try
                {
                    // Opened read-only through LocalMachineMain, so the 64-bit view is read on
                    // 64-bit Windows.
                    RegistryKey key = LocalMachineMain.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full", false);
                    if (key == null)
                    {
                        return value;
                    }

                    return key.GetValue("Version") as string;
                }
                catch (Exception e)
                {
                    return e.Message;
                }
            }
        }

        /// <summary>
        /// Builds a display string describing HKCR\ProfMan.Profiles and its Clsid child. By case:
        /// "&gt;" when ProfMan.Profiles is absent; the full key name when Clsid is absent; the
        /// Clsid key name plus "." when its default value is empty or not a string; otherwise the
        /// Clsid key name followed by "(default) = " and that value. It reads Registry.ClassesRoot
        /// directly rather than ClassesRootMain and has no catch, so registry exceptions reach the
        /// caller.
        /// </summary>
        public static string ProfManKeyValue
        {
            get
            {
                string value = ">";
                RegistryKey key1 = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(@"ProfMan.Profiles");
                if (key1 == null) // tells us this key exists
                {
                    return value;
                }

                // RegistryKey.ToString returns the key's full name, e.g.
                // HKEY_CLASSES_ROOT\ProfMan.Profiles.
                value = key1.ToString();

                RegistryKey key2 = key1.OpenSubKey("Clsid");
                if (key2 == null) // tells us this key exists and has a value
                {
                    return value;
                }

                value = key2.ToString();
                // Passing null to GetValue reads the key's unnamed (default) value.
                string key2NullValue = key2.GetValue(null) as string;
                if (string.IsNullOrEmpty(key2NullValue))
                {
                    return value + ".";
                }

                value = value + "(default) = " + key2NullValue;
                return value;
            }
        }

        /// <summary>
        /// Returns true when profileName is a subkey of either the active or the deleted Outlook
        /// 16.0 profile list of the current user. The match uses LINQ Contains on the name array,
        /// which is an exact, case-sensitive comparison. Missing keys give false through the
        /// null-conditional, and any exception also ends in false.
        /// </summary>
        public static bool IsProfileNamePresent(string profileName)
        {
            try
            {
                // check the offical (hidden, to end user) profile location here: HKCU\Software\Microsoft\Office\16.0\Outlook\Profiles
                var officialOutlookProfilesKey = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Office\16.0\Outlook\Profiles\");
                // Comparing with == true turns the null result from a missing Profiles key into
                // false.
                if (officialOutlookProfilesKey?.GetSubKeyNames().Contains(profileName) == true)
                {
                    return true;
                }

                // then check the deleted location here: HKEY_CURRENT_USER\Software\Microsoft\Office\16.0\Outlook\Deleted Profiles
                var deletedOutlookProfilesKey = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Office\16.0\Outlook\Deleted Profiles\");

                if (deletedOutlookProfilesKey?.GetSubKeyNames().Contains(profileName) == true)
                {
                    return true;
                }
            }
            catch
            {
                // silent catch, return false below
            }

            return false;
        }

        public static void PurgeDeletedProfileName(string deletedProfileName)
        {
            try
            {
                // A missing Deleted Profiles key or profile subkey throws, and the empty catch
                // below swallows it. The profile subkey is removed together with its children.
                Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Office\16.0\Outlook\Deleted Profiles\", true).DeleteSubKeyTree(deletedProfileName);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Removes the named profile and all its subkeys from the active Outlook 16.0 profile list.
        /// The null-conditional makes a missing Profiles key a no-op. DeleteSubKeyTree throws for a
        /// profile name that doesn't exist, and the empty catch discards that.
        /// </summary>
        public static void PurgeProfileName(string profileName)
        {
            try
            {
                // delete from correct place in the registry
                Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Office\16.0\Outlook\Profiles\", true)?.DeleteSubKeyTree(profileName);
            }
            catch (Exception)
            {
            }
        } 

        /// <summary>
        /// Returns the running process's HKEY_CURRENT_USER root.
        /// </summary>
        public static RegistryKey CurrentUserRegistryKey(bool writable = false)
        {
            return Registry.CurrentUser;
        }

        /// <summary>
        /// Finds the hive under HKEY_USERS for a user name and reports its SID and profile path
        /// through the ref parameters. It first maps the name to a SID and opens that SID's hive,
        /// which is present only while the user's profile is loaded. If that fails, it scans
        /// ProfileList for a profile whose folder matches the name. Returns null when neither route
        /// finds an openable hive; sid may then hold a translated SID or "unknown", and path stays
        /// empty.
        /// </summary>
        public static RegistryKey CurrentUserRegistryKey(string user, bool writable, ref string sid, ref string path)
        {
            RegistryKey key = null;
            // Both ref outputs are reset first, so values passed in are never handed back.
            sid = "unknown";
            path = string.Empty;

            try
            {
                // First try well known SID for current user (Microsoft account or Active directory)
                var userSid = SafeGetSecurityIdentifier(user);
                if (userSid != null)
                {
                    sid = userSid.Value;
                    try
                    {
                        // Opening with writable true throws when the caller lacks write access;
                        // the catch below then drops through to the ProfileList scan.
                        key = Registry.Users.OpenSubKey(sid, writable);
                        if (key != null)
                        {
                            try
                            {
                                var account = (NTAccount)userSid.Translate(typeof(NTAccount));
                                if (account != null)
                                {
                                    // check whether user name matches (but not essesntial)
                                    string sidUser = account.Value;
                                }
                            }
                            catch (Exception) { }
                            // The profile folder comes from HKLM ProfileList; if that lookup
                            // fails, path keeps its empty value.
                            path = SafeGetProfilePathForSid(sid, path);
                            return key;
                        }
                    }
                    catch (Exception) { }
                }

                // hunt in the registry for a matching value (there could be partial match on user names as far is registry is concerned, so need to confirm them
                StringBuilder sb = new StringBuilder();
                sb.AppendLine();
                sb.AppendLine("Profiles in registry:");
                // Fallback: ProfileList has one subkey per profile SID, each with a
                // ProfileImagePath value.
                RegistryKey profiles = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList");
                try
                {
                    foreach (var profile in profiles?.GetSubKeyNames())
                    {
                        // Only SIDs with the S-1-5-21 prefix, the form used for local and domain
                        // user accounts, are considered, so well-known service SIDs such as
                        // S-1-5-18 are skipped.
                        if (profile.StartsWith("S-1-5-21"))
                        {
                            var profileKey = profiles.OpenSubKey(profile);
                            if (profileKey != null)
                            {
                                string profilePath = profileKey.GetValue("ProfileImagePath") as string;
                                sb.AppendLine(string.Format("'{0}' Path: '{1}'", profile, profilePath));
                                if (profilePath.ToLower().EndsWith(@"\" + user.ToLower()) || profilePath.ToLower().Contains(@"\" + user.ToLower() + "."))
                                {
                                    // On a match the hive is returned with path set; sid keeps
                                    // whatever the first branch left in it.
                                    key = Registry.Users.OpenSubKey(profile, writable);
                                    if (key != null)
                                    {
                                        path = profilePath;
                                        return key;
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception) { }
                var subKeys = Registry.Users.GetSubKeyNames();
                sb.AppendLine();
                sb.AppendLine("Available Keys under Users:");
                sb.AppendLine(String.Join(@"; ", subKeys));
            }
            catch (Exception) {}

            return key;
        }

        /// <summary>
        /// Opens the HKEY_USERS hive for a known SID, optionally writable, and fills path from
        /// ProfileList. Returns null with path empty when the hive isn't loaded or opening throws.
        /// </summary>
        public static RegistryKey CurrentUserRegistryKeyBySID(string sid, bool writable, ref string path)
        {
            RegistryKey key = null;
            path = string.Empty;
            try
            {
                key = Registry.Users.OpenSubKey(sid, writable);
                if (key != null)
                {
                    path = SafeGetProfilePathForSid(sid, path);
                    return key;
                }
            }
            catch (Exception) { }

            return key;
        }

        /// <summary>
        /// Looks up ProfileImagePath for the SID under HKLM ProfileList. The incoming path is
        /// returned unchanged when ProfileList or the SID's subkey is missing or reading throws;
        /// when the subkey exists but the value is missing or not a string, null is returned.
        /// </summary>
        public static string SafeGetProfilePathForSid(string sid, string path)
        {
            try
            {
                var profileListKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList");
                var pathKey = profileListKey?.OpenSubKey(sid);
                if (pathKey != null)
                {
                    path = pathKey.GetValue("ProfileImagePath") as string;
                }
            }
            catch (Exception) { }

            return path;
        }

        static SecurityIdentifier SafeGetSecurityIdentifier(string user)
        {
            try
            {
                NTAccount f = new NTAccount(user);
                f.IsValidTargetType(typeof(SecurityIdentifier));    // test conversion is valid
                return (SecurityIdentifier)f.Translate(typeof(SecurityIdentifier));
            }
            catch (Exception) { }
            return null;
        }

        #region HKEY_USERS or use current user

        /// <summary>
        /// Opens a user's hive writable, preferring the SID when one is given and otherwise
        /// resolving the user name through CurrentUserRegistryKey. The resolved SID and profile
        /// path are discarded; only the key, or null, is returned.
        /// </summary>
        public static RegistryKey GetUserKey(string userName, string sid)
        {
            string path = string.Empty;
            if (!string.IsNullOrEmpty(sid))
            {
                return RegistryHelper.CurrentUserRegistryKeyBySID(sid, true, ref path);
            }
            else
            {
                return RegistryHelper.CurrentUserRegistryKey(userName, true, ref sid, ref path);
            }
        }

        /// <summary>
        /// Reads valueName from the named subkey of rootKey as text. Returns an empty string when
        /// the subkey or value is missing, the value is empty, or anything throws. A missing subkey
        /// passes null to the inner overload, whose exception reaches this catch, which logs and
        /// returns the empty string.
        /// </summary>
        public static string GetValueForKey(RegistryKey rootKey, string subKeyName, string valueName)
        {
            string error = "";

            try
            {
                return GetValueForKey(rootKey.OpenSubKey(subKeyName), valueName, ref error); 
            }
            catch (Exception e)
            {
                ClientAppLogging.Log(error + " Exception while reading value of " + valueName + " from " + subKeyName + " in registry; " + e.Message);
            }
            return string.Empty;
        }

        /// <summary>
        /// Returns the value's ToString text, so a DWORD comes back as decimal digits and a
        /// REG_MULTI_SZ as its array type name. Missing and empty values both return an empty
        /// string and describe the case in error without logging it; only exceptions are logged.
        /// </summary>
        public static string GetValueForKey(RegistryKey subKey, string valueName, ref string error)
        {
            try
            {
                var value = subKey.GetValue(valueName);
                if (value == null)
                {
                    error = string.Format("Key {0} value {1} is missing or null", subKey.Name, valueName, value);
                    return string.Empty;
                }
                if (string.IsNullOrEmpty(value.ToString()))
                {
                    error = string.Format("Key {0} value {1} has empty value", subKey.Name, valueName, value);
                    return string.Empty;
                }

                return value.ToString();
            }
            catch (Exception e)
            {
                ClientAppLogging.Log(error + " Exception while reading value of " + valueName + " from " + subKey.Name + " in registry; " + e.Message);
            }

            return string.Empty;
        }

        /// <summary>
        /// Walks relativePath one backslash-separated segment at a time from rootKey, opening each
        /// segment writable or creating it when absent, and returns the deepest key. Empty segments
        /// are skipped, so "A\B\" and "\A\B" both open or create A, then B under it. created
        /// becomes true if any segment had to be created. On an exception the message is appended
        /// to sb and null is returned, even if some keys were already created.
        /// </summary>
        public static RegistryKey CreateSubKeysIfNeccessary(RegistryKey rootKey, string relativePath, StringBuilder sb, ref bool created)
        {
            string[] subkeys = relativePath.Split(new char[] { '\\' });
            RegistryKey currentKey = rootKey;
            RegistryKey oldKey = null;
            created = false;
            try
            {
                foreach (var subkey in subkeys)
                {
                    if (string.IsNullOrEmpty(subkey))
                    {
                        continue;
                    }
                    oldKey = currentKey;
                    // Opened writable so the next segment can be created beneath it.
                    currentKey = currentKey.OpenSubKey(subkey, true);
                    if (currentKey == null)
                    {
                        // CreateSubKey on the parent returns the new key opened writable, so the
                        // walk continues from it.
                        currentKey = oldKey.CreateSubKey(subkey);
                        created = true;
                    }
                }
            }
            catch (Exception e)
            {
                // If CreateSubKey threw, currentKey is still null from the failed open, so the
                // parent key's name is reported instead.
                string logMessage = "Exception while reading child of " + (currentKey ?? oldKey)?.Name + " for path " + relativePath + " in registry; " + e.Message;
                sb.Append(logMessage);
                return null;
            }
            return currentKey;
        }

        /// <summary>
        /// Returns a folder path for valueName, such as "AppData" or "Local AppData", from the
        /// user's Explorer Shell Folders key. With a null userKey it logs an error and answers with
        /// the running process's own special folders for the three known names, and the roaming
        /// AppData folder for any other name. An absent value gives an empty string through
        /// GetValueForKey.
        /// </summary>
        public static string GetUserAppDataPath(RegistryKey userKey, string valueName)
        {
            if (userKey == null)
            {
                ClientAppLogging.Log(string.Format("GetUserAppDataPath called with empty userKey for value '{0}'", valueName), TraceEventType.Error, 7575757);
                {
                    if (valueName == "Local AppData")
                    {
                        return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                    }
                    else if (valueName == "AppData")
                    {
                        return Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                    }
                    else if (valueName == "Common AppData")
                    {
                        return Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                    }
                }
                // default
                return Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            }
            string subKey = @"Software\Microsoft\Windows\CurrentVersion\Explorer\Shell Folders";

            return GetValueForKey(userKey, subKey, valueName);
        }

        #endregion

        #region Utility
        // lists all the values directly under the key + whether child keys are to be traversed
        public static void ListRegistryValueUnderThisKey(RegistryKey registryKey, string valueName, StringBuilder sbResult)
        {
            // Appends exactly one line per call: missing, empty, the value in quotes, or this
            // initial failure text when reading throws, for example on a null registryKey. The
            // finally block appends whichever message was last set, including after the early
            // returns.
            string keyValue = string.Format("Key {0} value {1} check failed.", registryKey?.Name, valueName);

            try
            {
                var value = registryKey.GetValue(valueName);
                if (value == null)
                {
                    keyValue = string.Format("Key {0} value {1} is missing or null", registryKey.Name, valueName, value);
                    return;
                }
                if (string.IsNullOrEmpty(value.ToString()))
                {
                    keyValue = string.Format("Key {0} value {1} has empty value", registryKey.Name, valueName, value);
                    return;
                }

                keyValue = string.Format("Key {0} value {1} is '{2}'", registryKey.Name, valueName, value);
            }
            catch (Exception)
            {
            }
            finally
            {
                sbResult.AppendLine(keyValue);
            }
        }

        // lists all the values directly under the key + whether child keys are to be traversed
        public static void ListRegistryValuesUnderThisKey(RegistryKey registryKey, StringBuilder sbResult, bool recursive = true)
        {
            // Appends the key name, then one name = value line per value, showing the unnamed
            // default value as Default. With recursive true it descends into every child key
            // opened read-only, skipping children that fail to open. Errors reading this key's own
            // value or subkey names are not caught and reach the caller.
            sbResult.AppendLine(string.Format("Values under {0}:", registryKey));
            foreach (var name in registryKey.GetValueNames())
            {
                // GetValue returns "NotPresent" instead of null when the value no longer exists,
                // so val.ToString below can't meet null.
                object val = registryKey.GetValue(name, "NotPresent");
                string nameToShow = name;
                if (string.IsNullOrEmpty(name))
                {
                    nameToShow = "Default";
                }
                sbResult.AppendLine(string.Format("{0} = {1}", nameToShow, val.ToString()));
            }
            if (recursive)
            {
                sbResult.AppendLine();
                foreach (var keyName in registryKey.GetSubKeyNames())
                {
                    try
                    {
                        var childKey = registryKey.OpenSubKey(keyName);
                        if (childKey != null)
                        {
                            ListRegistryValuesUnderThisKey(childKey, sbResult, true);
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        // deletes all the values matching the regex pattern under this key + whether child keys are to be traversed
        public static bool DeleteMatchingRegistryValuesUnderThisKey(RegistryKey registryKey, string regexPattern, StringBuilder sbResult, bool recursive = true)
        {
            bool result = true;
            // Deletes each value of registryKey whose lowercased name matches regexPattern, then
            // repeats in every child key opened writable when recursive is true. Because names are
            // lowercased first, a pattern needs lowercase letters; e.g. "^temp" deletes
            // "TempPath". registryKey itself must be writable for DeleteValue to succeed. Failures
            // are reported and the walk continues; the result is false if any delete or child open
            // failed.
            sbResult.AppendLine(string.Format("DeleteMatchingRegistryValuesUnderThisKey under {0}:", registryKey));
            foreach (var name in registryKey.GetValueNames())
            {
                try
                {
                    if (name != null && Regex.IsMatch(name.ToLower(), regexPattern))
                    {
                        registryKey.DeleteValue(name);
                        sbResult.AppendLine("Deleted " + name);
                    }
                }
                catch (Exception e)
                {
                    sbResult.AppendLine("Failed to delete value " + name + " " + e.Message);
                    result = false;
                }
            }
            if (recursive)
            {
                sbResult.AppendLine();
                foreach (var keyName in registryKey.GetSubKeyNames())
                {
                    try
                    {
                        var childKey = registryKey.OpenSubKey(keyName, true);
                        if (childKey != null)
                        {
                            // The recursive call sits before && result so it always runs, even
                            // after an earlier failure has set result to false.
                            result = DeleteMatchingRegistryValuesUnderThisKey(childKey, regexPattern, sbResult, recursive) && result;
                        }
                    }
                    catch (Exception e)
                    {
                        sbResult.AppendLine("Failed to delete values  " + e.Message);
                        result = false;
                    }
                }
            }
            return result;
        }


        /// <summary>
        /// Marker stored in a backup slot meaning the value did not exist before it was set, so a
        /// reset deletes it instead of restoring something.
        /// </summary>
        private static string DeleteRegistryEntryValue
        {
            get
            {
                return "<<delete>>";
            }
        }

        /// <summary>
        /// Names the sibling value that holds the backup in the same key, e.g. "Foo" becomes
        /// "sk_Foo".
        /// </summary>
        private static string RegistryEntryBackupName(string valueName)
        {
            return string.Format("sk_{0}", valueName);
        }

        /// <summary>
        /// Applies each entry's NewValue to its ValueName in entry.key and records the earlier
        /// state in the sk_ sibling for ResetRegistryKeysFromBackupEntries. An absent value is
        /// created and its backup set to the delete marker; a different value is overwritten and
        /// saved as backup only if no backup exists yet, so repeated runs keep the first original;
        /// an equal value is left alone. Per-entry failures are logged and skipped; true is
        /// returned unless enumerating registrySet itself throws.
        /// </summary>
        public static bool SetRegistryKeysAndBackupCurrentValues(RegistryList registrySet, StringBuilder sbResult)
        {
            ClientAppLogging.Log("SetRegistryKeys according to registry list");

            try
            {
                foreach (var entry in registrySet)
                {
                    try
                    {
                        // entry.key has to be opened writable for the SetValue calls below to
                        // succeed.
                        var val = entry.key.GetValue(entry.ValueName);
                        string backupName = RegistryEntryBackupName(entry.ValueName);
                        if (val == null)
                        {
                            entry.key.SetValue(entry.ValueName, entry.NewValue);
                            entry.key.SetValue(backupName, DeleteRegistryEntryValue);
                            var message = string.Format("Add {0} value {1} to {2} and record {3} in backup entry {4}",
                                    entry.key, entry.ValueName, entry.NewValue, DeleteRegistryEntryValue, backupName);
                            sbResult.AppendLine(message);
                            ClientAppLogging.Log(message);
                            continue;
                        }
                        if (!ObjectValuesAreEqual(entry, val))
                        {
                            entry.key.SetValue(entry.ValueName, entry.NewValue);
                            var message = string.Format("Set {0} value {1} to {2} and save value {3} in backup entry {4}",
                                entry.key, entry.ValueName, entry.NewValue, val, backupName);

                            if (entry.key.GetValue(backupName) == null)
                            {
                                // val is the object read back, so an int is written into the
                                // backup as a DWORD rather than as text.
                                entry.key.SetValue(backupName, val);
                            }
                            else
                            {
                                message = string.Format("Set {0} value {1} to {2}, but backup entry {3} is already set, so {4} will not be saved.",
                                entry.key, entry.ValueName, entry.NewValue, backupName, val);
                            }

                            sbResult.AppendLine(message);
                            ClientAppLogging.Log(message);
                            continue;
                        }
                        else
                        {
                            // The value already equals the new one, so the current value is
                            // recorded as the backup only when no backup exists yet. An existing
                            // backup is kept so a reset can still restore the earlier value.
                            if (entry.key.GetValue(backupName) == null)
                            {
                                entry.key.SetValue(backupName, val);
                            }
                            var message = string.Format("Key {0} value {1} is already {2}", entry.key, entry.ValueName, val);
                            sbResult.AppendLine(message);
                            ClientAppLogging.Log(message);
                            continue;
                        }
                    }
                    catch (Exception e)
                    {
                        var message = string.Format("Exception setting {0} value {1} to {2}", entry.key, entry.ValueName, entry.NewValue);
                        sbResult.AppendLine(message);
                        ClientAppLogging.Log(message, e);
                        continue;
                    }
                }
                ClientAppLogging.Log("SetRegistryKeys completed");
                return true;
            }
            catch (Exception e)
            {
                var message = "SetRegistryKeys exception";
                sbResult.AppendLine(message);
                ClientAppLogging.Log(message, e);
            }
            return false;
        }

        // maybe should be IEquatable, but becomes temporal coupling due to object values being stored back here and in registry
        // hence if value changes, equals would have to look at different entry
        private static bool ObjectValuesAreEqual(RegistryEntry entry, object currentValue)
        {
            // First asks entry.Equals(currentValue), swallowing any exception from it; failing
            // that, compares NewValue and the current value as text. E.g. NewValue int 1 against a
            // DWORD read back as int 1 gives "1" == "1", so true. Callers pass a non-null
            // currentValue, because ToString below would throw on null.
            try
            {
                if (entry.Equals(currentValue))
                {
                    return true;
                }
            }
            catch { }

            // old values are type string
            return (Convert.ToString(entry.NewValue) == currentValue.ToString());
        }

        /// <summary>
        /// Appends and logs one line per entry saying whether its value is null, empty or what it
        /// is, using logType for every log call. Nothing is written to the registry. Per-entry
        /// exceptions are reported and skipped; false is returned only if enumerating the list
        /// throws.
        /// </summary>
        public static bool ReadRegistryKeys(RegistryList registrySet, StringBuilder sbResult, TraceEventType logType = TraceEventType.Verbose)
        {
            ClientAppLogging.Log("ReadRegistryKeys according to registry list");

            try
            {
                foreach (var entry in registrySet)
                {
                    try
                    {
                        var val = entry.key.GetValue(entry.ValueName);
                        string message = "";

                        if (val == null)
                        {
                            message = string.Format("Key {0} value {1} is null", entry.key, entry.ValueName, val);
                        }
                        else if (string.IsNullOrEmpty(val.ToString()))
                        {
                            message = string.Format("Key {0} value {1} has empty value", entry.key, entry.ValueName, val);
                        }
                        else
                        {
                            message = string.Format("Key {0} value {1} is '{2}'", entry.key, entry.ValueName, val);
                        }
                        sbResult.AppendLine(message);
                        ClientAppLogging.Log(message, logType);
                    }
                    catch (Exception e)
                    {
                        var message = string.Format("Exception reading {0} value {1}", entry.key, entry.ValueName);
                        sbResult.AppendLine(message);
                        ClientAppLogging.Log(message, e, logType);
                        continue;
                    }
                }

                ClientAppLogging.Log("ReadRegistryKeys completed", logType);
                return true;
            }
            catch (Exception e)
            {
                var message = "ReadRegistryKeys exception";
                sbResult.AppendLine(message);
                ClientAppLogging.Log(message, e, logType);
            }
            return false;
        }

        // sort list into clear entries, replace entries, create entries. 
        public static bool ResetRegistryKeysFromBackupEntries(RegistryList registrySet, StringBuilder sbResult)
        {
            // Undoes SetRegistryKeysAndBackupCurrentValues for each entry using its sk_ backup. No
            // backup means the entry is skipped. The delete marker removes the current value if
            // present; otherwise the backup is written back, or left alone when the comparison
            // reports no difference. In each of these branches the backup value is then deleted,
            // so a second reset finds no backup and changes nothing.
            string message = "ResetRegistryKeys according to backup list";
            sbResult.AppendLine(message);
            ClientAppLogging.Log(message);

            try
            {
                foreach (var entry in registrySet)
                {
                    try
                    {
                        var backupName = RegistryEntryBackupName(entry.ValueName);
                        // Entries never handled by SetRegistryKeysAndBackupCurrentValues have no
                        // backup and take the skip path below.
                        var val = entry.key.GetValue(backupName);
                        if (val == null)
                        {
                            message = string.Format("Key {0} has no backup value in {1}", entry.key, backupName);
                            sbResult.AppendLine(message);
                            ClientAppLogging.Log(message);
                            continue;
                        }
                        try
                        {
                            var curVal = entry.key.GetValue(entry.ValueName);
                            if (val == null)
                            {
                                message = string.Format("Key {0} value {1} has no backup entry", entry.key, entry.ValueName);
                                sbResult.AppendLine(message);
                                ClientAppLogging.Log(message);
                            }
                            else if ((val as string) == DeleteRegistryEntryValue)
                            {
                                if (curVal != null)
                                {
                                    entry.key.DeleteValue(entry.ValueName);
                                    message = string.Format("Key {0} value {1} = {2} deleted", entry.key, entry.ValueName, curVal);
                                }
                                else
                                {
                                    message = string.Format("Key {0} value {1} = {2} is not present, doesn't need to be deleted", entry.key, entry.ValueName, curVal);
                                }

                                sbResult.AppendLine(message);
                                ClientAppLogging.Log(message);
                            }
                            else if (val != curVal)
                            {
                                // SetValue infers the registry kind from val's runtime type, which
                                // follows how the backup was originally stored.
                                entry.key.SetValue(entry.ValueName, val);
                                message = string.Format("Set {0} value {1} back to {2} from {3}", entry.key, entry.ValueName, val, curVal);
                                sbResult.AppendLine(message);
                                ClientAppLogging.Log(message);
                            }
                            else
                            {
                                message = string.Format("Key {0} value {1} is already {2}", entry.key, entry.ValueName, curVal);
                                sbResult.AppendLine(message);
                                ClientAppLogging.Log(message);
                            }

                            // The backup is removed only after restoring succeeded; if a call
                            // above throws, the catch skips this line and the backup stays for a
                            // later reset.
                            entry.key.DeleteValue(backupName);
                        }
                        catch (Exception e)
                        {
                            message = string.Format("Exception setting {0} value {1} back to old value {2}", entry.key, entry.ValueName, val);
                            sbResult.AppendLine(message);
                            ClientAppLogging.Log(message, e);
                            continue;
                        }
                    }
                    catch (Exception e)
                    {
                        message = string.Format("Exception getting old value for {0}", entry.key);
                        sbResult.AppendLine(message);
                        ClientAppLogging.Log(message, e);
                        continue;
                    }
                }
                ClientAppLogging.Log("ResetRegistryKeys completed");
                return true;
            }

            catch (Exception e)
            {
                message = "ResetRegistryKeys exception";
                sbResult.AppendLine(message);
                ClientAppLogging.Log(message, e);
            }
            return false;
        }

        /// <summary>
        /// HKLM/SOFTWARE/Microsoft/Windows/CurrentVersion/Installer/UpgradeCodes
        /// </summary>
        private const string HklmUpgradeCodeRegistryKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UpgradeCodes";

        /// <summary>
        /// HKCR/Installer/UpgradeCodes
        /// </summary>
        private const string HkcrUpgradeCodeRegistryKey = @"Installer\UpgradeCodes";

        /// <summary>
        /// Add/Remove Programs entry location; GetBundleUninstallString reads it through the 32-bit
        /// HKLM view.
        /// </summary>
        private const string UninstallRegistryKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";


        /// <summary>
        /// Gets the product codes for an upgrade code
        /// </summary>
        /// <param name="upgradeCode">The upgrade code to retreive product codes for</param>
        /// <returns>An enumerable containing product codes related to the upgrade code.</returns>
        public static List<Guid> GetProductCodesForUpgradeCode(Guid upgradeCode)
        {
            // Returns null when neither UpgradeCodes root nor the code's subkey exists, but an
            // empty or partial list when no product codes are found or an exception occurs, so
            // callers must handle both. Under the upgrade-code subkey, each related product code
            // appears as a value name in the packed 32-character form.
            var result = new List<Guid>();
            // Upgrade codes are stored as packed, segment-reversed hex; Reverse does the
            // transform.
            var upgradeCodeString = ConvertToRegistryFormat(upgradeCode);
            try
            {
                RegistryKey upgradesKey = LocalMachineMain.OpenSubKey(HklmUpgradeCodeRegistryKey);
                if (upgradesKey == null)
                {
                    ClientAppLogging.Log(string.Format("Did not find registry root for upgradecoderegistrykey '{0}' in LocalMachineMain", HklmUpgradeCodeRegistryKey), TraceEventType.Error, 7575757);

                    // Falls back to the HKCR copy of the installer's UpgradeCodes when the HKLM
                    // key is absent.
                    upgradesKey = ClassesRootMain.OpenSubKey(HkcrUpgradeCodeRegistryKey);
                    if (upgradesKey == null)
                    {
                        ClientAppLogging.Log(string.Format("Did not find registry root for upgradecoderegistrykey '{0}' in ClassesRootMain", HkcrUpgradeCodeRegistryKey), TraceEventType.Error, 7575757);

                        return null;
                    }
                    ClientAppLogging.Log(string.Format("Found registry root for upgradecoderegistrykey '{0}'", HkcrUpgradeCodeRegistryKey));
                }
                RegistryKey upgradeCodeKeys = upgradesKey.OpenSubKey(upgradeCodeString);

                if (upgradeCodeKeys == null)
                {
                    ClientAppLogging.Log(string.Format("Did not find registry key for upgradecode '{0}' ({1})", upgradeCode, upgradeCodeString), TraceEventType.Error, 7575757);

                    return null;
                }

                // Only names of exactly 32 characters are treated as packed product codes; others
                // are ignored.
                var selection = upgradeCodeKeys.GetValueNames().Where(s => s.Length == 32);
                List<string> productIdList = new List<string>(selection);
                if (productIdList.Count > 0)
                {
                    foreach (var productCode in productIdList)
                    {
                        // A name that isn't valid hex makes Guid.Parse throw, ending the loop; the
                        // catch below then returns the codes collected so far.
                        var guid = ConvertFromRegistryFormat(productCode);
                        result.Add(guid);
                    }
                }

                ClientAppLogging.Log(string.Format("Found {0} product codes for UpgradeCode '{1}' ({2}) = {3}", result.Count, upgradeCode, upgradeCodeString, string.Join("; ", result)));
            }
            catch (Exception e)
            {
                ClientAppLogging.Log(string.Format("Exception finding product codes for UpgradeCode '{0}' ({1})", upgradeCode, upgradeCodeString), e, TraceEventType.Error, 7575757);
            }

            return result;
        }

        /// <summary>
        /// Searches the 32-bit HKLM Uninstall entries for a bundle whose first BundleUpgradeCode
        /// equals the given code and whose Publisher is exactly "BravoTro", and returns its
        /// QuietUninstallString. Entries failing any check are skipped, and the first passing entry
        /// wins. Returns null when the Uninstall key is absent, nothing matches, or an exception
        /// occurs.
        /// </summary>
        public static string GetBundleUninstallString(Guid bundleUpgradeCode)
        {
            try
            {
                var uninstallKey = LocalMachine32Registry.OpenSubKey(UninstallRegistryKey);
                if (uninstallKey == null)
                {
                    ClientAppLogging.Log(string.Format("Did not find registry root for bundle upgradecode in LocalMachine32Registry '{0}'", UninstallRegistryKey), TraceEventType.Error, 7575757);

                    return null;
                }

                // Format "B" gives the braced form, e.g. {12345678-9abc-def0-1234-56789abcdef0},
                // compared below ignoring case against the stored text.
                var guidString = bundleUpgradeCode.ToString("B");
                ClientAppLogging.Log(string.Format("Searching for uninstall string for bundle upgrade code '{0}' in '{1}'", guidString, uninstallKey.ToString()));

                foreach (string subKeyName in uninstallKey.GetSubKeyNames())
                {
                    RegistryKey bundleKey = uninstallKey.OpenSubKey(subKeyName, false);
                    if (bundleKey == null)
                    {
                        ClientAppLogging.Log(string.Format("Could not read subkey '{0}' in '{1}'", subKeyName, uninstallKey.ToString()));
                        continue;
                    }

                    object bundleUpgradeCodeValue = bundleKey.GetValue("BundleUpgradeCode");
                    if (bundleUpgradeCodeValue == null)
                    {
                        continue;
                    }

                    // BundleUpgradeCode is expected as a multi-string; a value of any other kind
                    // fails this cast and the entry is skipped. Only its first element is
                    // compared.
                    var bundleUpgradeCodes = bundleUpgradeCodeValue as string[];
                    if (bundleUpgradeCodes == null || bundleUpgradeCodes.Length == 0)
                    {
                        continue;
                    }

                    var firstBundleUpgradeCode = bundleUpgradeCodes[0];
                    if (!guidString.Equals(firstBundleUpgradeCode, StringComparison.InvariantCultureIgnoreCase))
                    {
                        continue;
                    }

                    var bundlePublisher = bundleKey.GetValue("Publisher") as string;
                    // Publisher is compared exactly, so differing case or spacing rejects the
                    // entry.
                    if (bundlePublisher != "BravoTro")
                    {
                        ClientAppLogging.Log(string.Format("Found uninstall stringwith publisher '{1}' for Bundle UpgradeCode '{0}' ", guidString, bundlePublisher));
                        continue;
                    }

                    var bundleUninstallString = bundleKey.GetValue("QuietUninstallString") as string;
                    if (string.IsNullOrEmpty(bundleUninstallString))
                    {
                        ClientAppLogging.Log(string.Format("Found bundle, but no @QuietUninstallString value for Bundle UpgradeCode '{0}' on '{1}", guidString, bundleKey.ToString()));
                        continue;
                    }

                    ClientAppLogging.Log(string.Format("Found uninstall string for Bundle UpgradeCode '{0}'", bundleUninstallString));
                    return bundleUninstallString;
                }
                ClientAppLogging.Log(string.Format("Did not find uninstall string for bundle upgradecode '{0}'", guidString), TraceEventType.Error, 7575757);

            }
            catch (Exception e)
            {
                ClientAppLogging.Log(string.Format("Exception finding uninstall string for bundle upgradecode '{0}'", bundleUpgradeCode.ToString("B")), e, TraceEventType.Error, 7575757);
            }

            return null;
        }

        /// <summary>
        /// Gets the UpgradeCode corresponding to a product code.
        /// </summary>
        /// <param name="productCode">The product code to retreive the upgrade code for.</param>
        /// <returns>The upgrade code, or null if the upgrade code can't be determined based on the product code.</returns>
        public static Guid? GetUpgradeCode(Guid productCode)
        {
            // Finds the upgrade code whose UpgradeCodes subkey lists the product code, scanning
            // subkeys under HKLM in enumeration order and returning the first hit. Value names are
            // matched by case-insensitive substring. Returns null when the root is missing or no
            // subkey matches. There is no catch, so registry errors, or a FormatException from a
            // subkey name that isn't 32 characters, reach the caller.
            string productCodeSearchString = ConvertToRegistryFormat(productCode);

            RegistryKey upgradesKey = LocalMachineMain.OpenSubKey(HklmUpgradeCodeRegistryKey);
            if (upgradesKey == null)
            {
                return null;
            }
            foreach (string subkeyname in upgradesKey.GetSubKeyNames())
            {
                RegistryKey upgradeCodeKeys = upgradesKey.OpenSubKey(subkeyname);
                if (upgradeCodeKeys != null)
                {
                    if (upgradeCodeKeys.GetValueNames().Any(s => s.IndexOf(productCodeSearchString, StringComparison.OrdinalIgnoreCase) >= 0))
                    {
                        // The subkey's last name segment is the packed upgrade code, so it is
                        // unpacked back into a Guid.
                        return ConvertFromRegistryFormat(upgradeCodeKeys.Name.Split(new[] { '\\' }).LastOrDefault());
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Segment lengths for the packed GUID form, summing to 32: the first three groups are
        /// reversed whole, then the two hex digits of each of the last eight bytes are swapped.
        /// </summary>
        private static readonly int[] GuidRegistryFormatPattern = new int[] { 8, 4, 4, 2, 2, 2, 2, 2, 2, 2, 2 };

        /// <summary>
        /// Guid.ToString gives lowercase hex, so the packed string is lowercase; registry key
        /// lookups by name ignore case.
        /// </summary>
        private static string ConvertToRegistryFormat(Guid productCode)
        {
            return Reverse(productCode, GuidRegistryFormatPattern);
        }

        private static Guid ConvertFromRegistryFormat(string upgradeCode)
        {
            // The 32-character check keeps the Substring calls in Reverse within the string.
            if (upgradeCode == null || upgradeCode.Length != 32)
            {
                throw new FormatException("Product code was in an invalid format");
            }

            upgradeCode = Reverse(upgradeCode, GuidRegistryFormatPattern);
            // Guid.Parse accepts the 32-digit form without hyphens that Reverse produces.
            return Guid.Parse(upgradeCode);
        }

        /// <summary>
        /// Strips hyphens, then reverses the characters of each consecutive segment given by
        /// pattern and joins them. E.g. 12345678-9abc-def0-1234-56789abcdef0 becomes 87654321 +
        /// cba9 + 0fed + 21 43 65 87 a9 cb ed 0f, i.e. 87654321cba90fed21436587a9cbed0f. Applying
        /// the same pattern again restores the original digits, so one method serves both
        /// directions. Input shorter than the pattern's total makes Substring throw.
        /// </summary>
        private static string Reverse(object value, params int[] pattern)
        {
            string s = value.ToString().Replace("-", "");
            var buffer = new StringBuilder();

            int start = 0;
            foreach (int i in pattern)
            {
                buffer.Append(s.Substring(start, i)
                    .Reverse()
                    .ToArray());

                start += i;
            }

            return buffer.ToString();
        }

        #region user apps run at startup

        /// <summary>
        /// HKCU Run key: each value name is an app label and its data the command Windows starts at
        /// the user's sign-in.
        /// </summary>
        private static string runKeyName = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";

        /// <summary>
        /// Adds or overwrites the Run value appName with executablePath for the current user. Any
        /// failure, including a Run key that can't be opened, is logged and returns false.
        /// </summary>
        public static bool SetStartup(string appName, string executablePath)
        {
            try
            {
                Microsoft.Win32.RegistryKey key =
                    Microsoft.Win32.Registry.CurrentUser.OpenSubKey(runKeyName, true);
                key.SetValue(appName, executablePath);
                ClientAppLogging.Log(string.Format("Added app '{0}' to run '{1}' at startup", appName, executablePath));
                return true;
            }
            catch (Exception e)
            {
                ClientAppLogging.Log(string.Format("Exception adding app '{0}' to run '{1}' at startup", appName, executablePath), e, TraceEventType.Error, 7575757);
                return false;
            }
        }

        /// <summary>
        /// Deletes appName from the current user's Run key when present. Returns true whether or
        /// not it existed, and false only on an exception, such as a Run key that can't be opened.
        /// </summary>
        public static bool RemoveStartup(string appName)
        {
            try
            {
                Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(runKeyName, true);

                if (key.GetValue(appName) != null)
                {
                    key.DeleteValue(appName);
                    ClientAppLogging.Log(string.Format("Deleted app '{0}' from run at startup", appName));
                }
                return true;
            }
            catch (Exception e)
            {
                ClientAppLogging.Log(string.Format("Exception deleting app '{0}' from run at startup", appName), e, TraceEventType.Error, 7575757);
                return false;
            }
        }
        #endregion

        #endregion
    }
}
