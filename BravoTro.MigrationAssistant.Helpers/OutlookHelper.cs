using System;
using System.Diagnostics;
using System.Text;
using Microsoft.Office.Core;
using Microsoft.Win32;
using BravoTro.MigrationAssistant.Helpers.Logging;

namespace BravoTro.MigrationAssistant.Helpers
{
    /// <summary>
    /// The current user's Outlook settings the client reads or changes, and the add-ins of a
    /// running Outlook.
    /// </summary>
    public static class OutlookHelper
    {
        private const string WindowsMessagingProfilesKey = @"Software\Microsoft\Windows NT\CurrentVersion\Windows Messaging Subsystem\Profiles";

        /// <summary>
        /// The profile Outlook opens by default: Outlook's own setting (2013 and later), else the
        /// Windows messaging one; empty when there is none.
        /// </summary>
        public static string DefaultOutlookProfile()
        {
            foreach (var path in new[] { OfficeHelper.OutlookKey, WindowsMessagingProfilesKey })
            {
                using (var key = RegistryHelper.CurrentUser.OpenSubKey(path))
                {
                    var profile = key?.GetValue("DefaultProfile") as string;
                    if (!string.IsNullOrEmpty(profile))
                    {
                        return profile;
                    }
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Turns Outlook's direct connection to Office 365 autodiscover off (disable) or back on,
        /// through its ExcludeExplicitO365Endpoint setting; what was done goes to sb.
        /// </summary>
        public static void HandleOutlookDirectConnect(StringBuilder sb, bool disable)
        {
            bool created = false;
            using (var key = RegistryHelper.CreateSubKeysIfNeccessary(RegistryHelper.CurrentUser, OfficeHelper.OutlookKey + @"\AutoDiscover", sb, ref created))
            {
                if (key == null)
                {
                    return;
                }
                if (disable)
                {
                    key.SetValue("ExcludeExplicitO365Endpoint", 1, RegistryValueKind.DWord);
                    sb.AppendLine("ExcludeExplicitO365Endpoint set to 1 under " + key.Name);
                }
                else if (key.GetValue("ExcludeExplicitO365Endpoint") != null)
                {
                    key.DeleteValue("ExcludeExplicitO365Endpoint");
                    sb.AppendLine("ExcludeExplicitO365Endpoint removed under " + key.Name);
                }
            }
        }

        /// <summary>
        /// Lists the COM add-ins of the running Outlook application given, with whether each is
        /// connected. False when they cannot be read.
        /// </summary>
        public static bool GetListOfAddOns(ref StringBuilder builder, object outlookApplication)
        {
            try
            {
                COMAddIns addIns = ((dynamic)outlookApplication).COMAddIns;
                builder.AppendLine("Outlook add-ins:");
                foreach (COMAddIn addIn in addIns)
                {
                    builder.AppendLine(string.Format("{0} ({1}) connected: {2}", addIn.Description, addIn.ProgId, ((dynamic)addIn).Connect));
                }
                return true;
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log("Could not list the Outlook add-ins", ex, TraceEventType.Warning);
                return false;
            }
        }
    }
}
