using Microsoft.Win32;

namespace BravoTro.MigrationAssistant.Helpers
{
    /// <summary>
    /// What the installer recorded on this machine.
    /// </summary>
    public static class InstallationHelper
    {
        /// <summary>
        /// Where the installer writes its settings, under HKEY_LOCAL_MACHINE.
        /// </summary>
        public const string InstallationRegistryKey = @"SOFTWARE\BravoTro\OutlookAssistant";

        /// <summary>
        /// The organization key the installer was given, so users register with their
        /// organization; null when it was installed without one.
        /// </summary>
        public static string OrganizationKey
        {
            get
            {
                using (var key = Registry.LocalMachine.OpenSubKey(InstallationRegistryKey))
                {
                    var value = key?.GetValue("OrganizationKey") as string;
                    return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
                }
            }
        }

        /// <summary>
        /// The first four characters of the organization key, for the logs; null without a key.
        /// </summary>
        public static string PartialOrgKeyForLogging
        {
            get
            {
                var orgKey = OrganizationKey;
                if (orgKey == null)
                {
                    return null;
                }
                return orgKey.Length <= 4 ? orgKey : orgKey.Substring(0, 4) + "...";
            }
        }
    }
}
