using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Text;
using Microsoft.Win32;
using BravoTro.MigrationAssistant.Helpers.Logging;
using BravoTro.MigrationAssistant.WebServiceObjects;

namespace BravoTro.MigrationAssistant.Helpers
{
    /// <summary>
    /// What is known of the installed Office and Outlook, read from the registry keys Office
    /// writes (and the file version of outlook.exe), plus the Outlook settings the client checks
    /// or logs. Versions are read once and kept until a refresh is asked for.
    /// </summary>
    public static class OfficeHelper
    {
        private const string AppPathsKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\OUTLOOK.EXE";
        private const string ClickToRunKey = @"SOFTWARE\Microsoft\Office\ClickToRun\Configuration";
        private const string OutlookCurVerKey = @"Outlook.Application\CurVer";
        private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

        /// <summary>
        /// Build of Outlook 2016 released in June 2016 (version 1605).
        /// </summary>
        private const int Outlook2016JuneBuild = 6965;

        /// <summary>
        /// The values that make Outlook go to Office 365 autodiscover directly.
        /// </summary>
        private static readonly string[] AutodiscoverExclusions = { "ExcludeScpLookup", "ExcludeHttpsRootDomain", "ExcludeSrvRecord", "ExcludeLastKnownGoodURL" };

        private static readonly object _lock = new object();
        private static bool _versionsRead;
        private static string _outlookVersion;
        private static string _officeVersion;

        /// <summary>
        /// When set, the next read of the last determined versions reads the registry again.
        /// </summary>
        public static bool RefreshVersionCheck { get; set; }

        #region Versions

        /// <summary>
        /// Outlook's file version, e.g. "16.0.4266.1001"; "1.1" when Outlook is registered but its
        /// version cannot be read; null without Outlook.
        /// </summary>
        public static string LastDeterminedOutlookVersion
        {
            get
            {
                ReadVersions(false);
                return _outlookVersion;
            }
        }

        /// <summary>
        /// The Click-to-Run version reported, or else Outlook's; null without Office.
        /// </summary>
        public static string LastDeterminedOfficeVersion
        {
            get
            {
                ReadVersions(false);
                return _officeVersion;
            }
        }

        public static string RefreshedOutlookVersion
        {
            get
            {
                ReadVersions(true);
                return _outlookVersion;
            }
        }

        public static string RefreshedOfficeVersion
        {
            get
            {
                ReadVersions(true);
                return _officeVersion;
            }
        }

        public static string RecheckInstalledOutlookVersion()
        {
            return RefreshedOutlookVersion;
        }

        private static void ReadVersions(bool refresh)
        {
            lock (_lock)
            {
                if (_versionsRead && !refresh && !RefreshVersionCheck)
                {
                    return;
                }
                RefreshVersionCheck = false;
                _versionsRead = true;

                var path = PathToOutlook();
                var major = OutlookMajorVersion();
                _outlookVersion = null;
                if (!string.IsNullOrEmpty(path) && File.Exists(path))
                {
                    _outlookVersion = FileVersionInfo.GetVersionInfo(path).FileVersion;
                }
                if (string.IsNullOrEmpty(_outlookVersion) && (!string.IsNullOrEmpty(major) || !string.IsNullOrEmpty(path)))
                {
                    _outlookVersion = "1.1";
                }
                _officeVersion = ReadValue(RegistryHelper.LocalMachineMain, ClickToRunKey, "VersionToReport") ?? _outlookVersion;
                ClientAppLogging.Log(string.Format("Outlook version '{0}' at '{1}', Office version '{2}'", _outlookVersion, path, _officeVersion), TraceEventType.Verbose);
            }
        }

        private static Version ParsedOutlookVersion(bool refresh = false)
        {
            ReadVersions(refresh);
            Version version;
            return Version.TryParse(_outlookVersion, out version) ? version : null;
        }

        /// <summary>
        /// The major version Outlook registered as its automation server, e.g. "16"; null without
        /// Outlook.
        /// </summary>
        public static string OutlookMajorVersion()
        {
            var curVer = ReadValue(RegistryHelper.ClassesRootMain, OutlookCurVerKey, null);
            return curVer == null ? null : curVer.Substring(curVer.LastIndexOf('.') + 1);
        }

        /// <summary>
        /// The version part of Outlook's registry paths, e.g. "16.0"; empty without Outlook.
        /// </summary>
        public static string OutlookVersionForRegistry
        {
            get
            {
                var major = OutlookMajorVersion();
                return string.IsNullOrEmpty(major) ? string.Empty : major + ".0";
            }
        }

        /// <summary>
        /// OutlookVersionForRegistry, or "16.0" without Outlook.
        /// </summary>
        private static string OfficeRegistryVersion
        {
            get
            {
                var version = OutlookVersionForRegistry;
                return string.IsNullOrEmpty(version) ? "16.0" : version;
            }
        }

        public static string OutlookKey
        {
            get { return string.Format(@"Software\Microsoft\Office\{0}\Outlook", OfficeRegistryVersion); }
        }

        public static bool IsOutlookInstalled
        {
            get { return !string.IsNullOrEmpty(LastDeterminedOutlookVersion); }
        }

        public static bool IsOutlookVersionAt2010OrHigher(bool refresh = false)
        {
            var version = ParsedOutlookVersion(refresh);
            return version != null && version.Major >= 14;
        }

        public static bool IsOutlookVersionAt2016JuneOrHigher(bool refresh = false)
        {
            var version = ParsedOutlookVersion(refresh);
            return version != null && (version.Major > 16 || (version.Major == 16 && version.Build >= Outlook2016JuneBuild));
        }

        /// <summary>
        /// Outlook 2010 or later at or above the minimum build the migration needs.
        /// </summary>
        public static bool IsOutlookVersionUpToDate()
        {
            var version = ParsedOutlookVersion(true);
            if (version == null || version.Major < 14)
            {
                return false;
            }
            var minimum = new MinVersionRequirements();
            switch (version.Major)
            {
                case 14:
                    return version.Build >= minimum.MinimumToWork2010;
                case 15:
                    return version.Build >= minimum.MinimumToWork2013;
                case 16:
                    return version.Build >= (version.Build >= 6000 ? minimum.MinimumToWork2016Subscription : minimum.MinimumToWork2016Msi);
                default:
                    return true;
            }
        }

        /// <summary>
        /// True when the version is below the advised build of its Outlook, with the update needed
        /// in patchRequired.
        /// </summary>
        public static bool IsPatchMissing(string outlookVersion, ref string patchRequired)
        {
            Version version;
            if (!Version.TryParse((outlookVersion ?? string.Empty).Split(' ')[0], out version))
            {
                return false;
            }
            var minimum = new MinVersionRequirements();
            int advised;
            switch (version.Major)
            {
                case 14:
                    advised = minimum.Advisory2010;
                    break;
                case 15:
                    advised = minimum.Advisory2013;
                    break;
                case 16:
                    advised = version.Build >= 6000 ? minimum.Advisory2016Subscription : minimum.AdvisoryVersion2016Msi;
                    break;
                default:
                    return false;
            }
            if (version.Build >= advised)
            {
                return false;
            }
            patchRequired = string.Format("Outlook {0}.{1} update to build {2} or later", version.Major, version.Minor, advised);
            return true;
        }

        /// <summary>
        /// Bitness Office recorded for Outlook (or for Click-to-Run): true for x64.
        /// </summary>
        public static bool Is64BitOutlook()
        {
            var bitness = ReadValue(RegistryHelper.LocalMachineMain, @"SOFTWARE\Microsoft\Office\" + OfficeRegistryVersion + @"\Outlook", "Bitness")
                ?? ReadValue(RegistryHelper.LocalMachineMain, ClickToRunKey, "Platform");
            return string.Equals(bitness, "x64", StringComparison.OrdinalIgnoreCase);
        }

        public static string CompleteOutlookVersionString()
        {
            var version = RefreshedOutlookVersion;
            return version == null ? null : string.Format("{0} ({1})", version, Is64BitOutlook() ? "64-bit" : "32-bit");
        }

        public static string CompleteOfficeVersionString()
        {
            var version = RefreshedOfficeVersion;
            var channel = ReadValue(RegistryHelper.LocalMachineMain, ClickToRunKey, "CDNBaseUrl");
            return version == null ? null : string.Format("{0} ({1})", version, channel == null ? "MSI" : "Click-to-Run");
        }

        #endregion

        #region Outlook program and settings

        /// <summary>
        /// The outlook.exe that Windows starts for "outlook"; null when none is registered.
        /// </summary>
        public static string PathToOutlook()
        {
            return ReadValue(RegistryHelper.LocalMachine64Registry, AppPathsKey, null) ?? ReadValue(RegistryHelper.LocalMachine32Registry, AppPathsKey, null);
        }

        public static bool IsOutlookPathPresent()
        {
            var path = PathToOutlook();
            var present = !string.IsNullOrEmpty(path) && File.Exists(path);
            ClientAppLogging.Log(string.Format("Outlook path '{0}' {1}", path, present ? "is present" : "is not present"), TraceEventType.Verbose);
            return present;
        }

        /// <summary>
        /// Whether Outlook asks which profile to open at start instead of opening the default.
        /// </summary>
        public static bool IsPickLogonProfile()
        {
            return ReadValue(RegistryHelper.CurrentUser, @"Software\Microsoft\Exchange\Client\Options", "PickLogonProfile") == "1";
        }

        public static bool IsMapiOverHttpDisabled(StringBuilder sb)
        {
            var value = ReadValue(RegistryHelper.CurrentUser, @"Software\Microsoft\Exchange", "MapiHttpDisabled");
            sb.AppendFormat("MapiHttpDisabled = '{0}'", value);
            return value == "1";
        }

        /// <summary>
        /// The language of Office's user interface for this user, else of Windows.
        /// </summary>
        public static int GetUILanguageLCIDForCurrentUser()
        {
            int lcid;
            var value = ReadValue(RegistryHelper.CurrentUser, string.Format(@"Software\Microsoft\Office\{0}\Common\LanguageResources", OfficeRegistryVersion), "UILanguage");
            return int.TryParse(value, out lcid) ? lcid : CultureInfo.CurrentUICulture.LCID;
        }

        /// <summary>
        /// Whether Windows Search runs and is allowed to index Outlook.
        /// </summary>
        public static bool IsWindowsSearchServiceEnabledForOutlook()
        {
            if (ReadValue(RegistryHelper.LocalMachineMain, @"SOFTWARE\Policies\Microsoft\Windows\Windows Search", "PreventIndexingOutlook") == "1")
            {
                return false;
            }
            try
            {
                using (var service = new ServiceController("WSearch"))
                {
                    return service.Status == ServiceControllerStatus.Running;
                }
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log("Windows Search service not found", ex, TraceEventType.Verbose);
                return false;
            }
        }

        /// <summary>
        /// Deletes the downloaded offline address books, so Outlook downloads them afresh.
        /// </summary>
        public static void ForceOfflineAddressBookCacheUpdate()
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Microsoft\Outlook\Offline Address Books");
            try
            {
                if (Directory.Exists(folder))
                {
                    Directory.Delete(folder, true);
                }
                ClientAppLogging.Log("Offline address book cache cleared: " + folder, TraceEventType.Verbose);
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log("Could not clear the offline address book cache " + folder, ex, TraceEventType.Warning);
            }
        }

        public static string GetListOfDeletedProfiles()
        {
            using (var key = RegistryHelper.CurrentUser.OpenSubKey(OutlookKey + @"\Deleted Profiles"))
            {
                var names = key?.GetSubKeyNames() ?? new string[0];
                return "Deleted profiles: " + (names.Length == 0 ? "<none>" : string.Join(", ", names));
            }
        }

        #endregion

        #region Autodiscover and other registry settings

        public static void GetAutodiscoverRegistrySettings(ref StringBuilder sb)
        {
            ReadAutodiscoverRegistryKeys(RegistryHelper.CurrentUser, sb, TraceEventType.Verbose, string.Empty);
        }

        /// <summary>
        /// Lists the values of Outlook's AutoDiscover key under root.
        /// </summary>
        public static void ReadAutodiscoverRegistryKeys(RegistryKey root, StringBuilder sb, TraceEventType logType, string indent)
        {
            ListKey(root, OutlookKey + @"\AutoDiscover", sb, indent);
            ClientAppLogging.Log(sb.ToString(), logType);
        }

        /// <summary>
        /// True when all the exclusions that send Outlook to Office 365 autodiscover directly are
        /// set under root; result tells which are.
        /// </summary>
        public static bool HaveAutodiscoverRegistryKeysBeenSet(RegistryKey root, ref string result)
        {
            using (var key = root.OpenSubKey(OutlookKey + @"\AutoDiscover"))
            {
                var set = AutodiscoverExclusions.Where(name => Convert.ToString(key?.GetValue(name)) == "1").ToList();
                if (set.Count == AutodiscoverExclusions.Length)
                {
                    result = "Autodiscover registry keys are set";
                    return true;
                }
                result = set.Count == 0
                    ? "Autodiscover registry keys were not previously set or have been reversed"
                    : "Autodiscover registry keys are only partly set: " + string.Join(", ", set);
                return false;
            }
        }

        /// <summary>
        /// The servers Outlook may follow autodiscover redirects to without asking.
        /// </summary>
        public static List<string> GetRedirectServers(RegistryKey root)
        {
            using (var key = root.OpenSubKey(OutlookKey + @"\AutoDiscover\RedirectServers"))
            {
                return key?.GetValueNames().ToList();
            }
        }

        public static void ReadOutlookPolicyKeys(RegistryKey root, StringBuilder sb, string indent)
        {
            ListKey(root, string.Format(@"Software\Policies\Microsoft\Office\{0}\Outlook", OfficeRegistryVersion), sb, indent);
        }

        /// <summary>
        /// Lists the Exchange client settings and Outlook's options that bear on a migration.
        /// </summary>
        public static void ReadOtherRegistryEntries(RegistryKey root, StringBuilder sb, string indent)
        {
            ListKey(root, @"Software\Microsoft\Exchange", sb, indent);
            ListKey(root, @"Software\Microsoft\Exchange\Client\Options", sb, indent);
            ListKey(root, OutlookKey + @"\Cached Mode", sb, indent);
        }

        /// <summary>
        /// Programs installed for the machine (both registry views) and for this user.
        /// </summary>
        public static void GetUninstallKeyList(StringBuilder sb, string userName)
        {
            var roots = new[] { RegistryHelper.LocalMachine64Registry, RegistryHelper.LocalMachine32Registry, RegistryHelper.CurrentUser };
            sb.AppendLine("Installed programs for the machine and for " + userName + ":");
            foreach (var name in roots.SelectMany(InstalledPrograms).Distinct().OrderBy(n => n))
            {
                sb.AppendLine(name);
            }
        }

        private static IEnumerable<string> InstalledPrograms(RegistryKey root)
        {
            using (var uninstall = root.OpenSubKey(UninstallKey))
            {
                if (uninstall == null)
                {
                    yield break;
                }
                foreach (var subKeyName in uninstall.GetSubKeyNames())
                {
                    using (var program = uninstall.OpenSubKey(subKeyName))
                    {
                        var displayName = program?.GetValue("DisplayName") as string;
                        if (!string.IsNullOrEmpty(displayName))
                        {
                            yield return string.Format("{0} {1}", displayName, program.GetValue("DisplayVersion"));
                        }
                    }
                }
            }
        }

        private static void ListKey(RegistryKey root, string path, StringBuilder sb, string indent)
        {
            using (var key = root.OpenSubKey(path))
            {
                if (key == null)
                {
                    sb.AppendLine(string.Format("{0}{1}\\{2}: not present", indent, root.Name, path));
                    return;
                }
                sb.Append(indent);
                RegistryHelper.ListRegistryValuesUnderThisKey(key, sb, false);
            }
        }

        private static string ReadValue(RegistryKey root, string path, string valueName)
        {
            try
            {
                using (var key = root.OpenSubKey(path))
                {
                    var value = key?.GetValue(valueName);
                    return value == null ? null : Convert.ToString(value, CultureInfo.InvariantCulture);
                }
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log(string.Format("Could not read {0}\\{1} {2}", root.Name, path, valueName), ex, TraceEventType.Verbose);
                return null;
            }
        }

        #endregion
    }
}
