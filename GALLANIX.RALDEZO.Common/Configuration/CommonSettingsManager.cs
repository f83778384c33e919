using System.Collections.Specialized;
using System.Configuration;

namespace GALLANIX.Common.Configuration
{
    /// <summary>
    /// The settings shared by the libraries (telemetry and the like): the application's
    /// appSettings, read by key.
    /// </summary>
    public static class CommonSettingsManager
    {
        public static NameValueCollection CommonSettings => ConfigurationManager.AppSettings;
    }
}
