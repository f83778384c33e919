using System;
using System.Configuration;
using System.Reflection;

namespace BravoTro.MigrationAssistant.Common.Constants
{
    /// <summary>
    /// Static public fields below are mutable defaults and can be overwritten at run time.
    /// </summary>
    public static class AppSettings
    {
        public static string AppVersion
        {
            get
            {
                // Returned unchanged when reading the entry assembly version throws.
                string appVersion = "1.0.0.1111";

                try
                {
                    appVersion = Assembly.GetEntryAssembly().GetName().Version.ToString(3);

                    // The config value is read only when the assembly version comes back empty; if
                    // either call throws, the hard-coded default is returned instead.
                    if (string.IsNullOrEmpty(appVersion))
                        appVersion = ConfigurationManager.AppSettings["App.AppVersion"];
                }
                catch (Exception)
                {
                }

                return appVersion;
            }
        }

        public static string PartnerName
        {
            get { return "ExamplePartner"; }
        }

        public static string AppTitle
        {
            // GetEntryAssembly can return null when the code is hosted by unmanaged code, and this
            // getter has no guard, so it would throw there.
            get { return Assembly.GetEntryAssembly().GetName().Name; }
        }
        
        public static DateTime? AppVersionDate
        {
            get 
            { 
                // Stays null when the version cannot be read or the date arithmetic throws.
                DateTime? tsDate = null;

                try
                {
                    Version theVersion = Assembly.GetEntryAssembly().GetName().Version;
                    // The build number is read as a day count from 1 January 2000 and the revision
                    // as half the number of seconds since midnight, so build 6000 with revision
                    // 21600 gives 2016-06-04 12:00:00.
                    double days = theVersion.Build;
                    double seconds = (theVersion.Revision * 2);
                    DateTime firstDayOfThisMillenium = new DateTime(2000, 1, 1);
                    firstDayOfThisMillenium = firstDayOfThisMillenium.AddDays(days);
                    tsDate = firstDayOfThisMillenium.AddSeconds(seconds);
                }
                catch
                {
                    //squash any exception
                }

                return tsDate;
            }
        }

        /// <summary>
        /// Root Url of the Web Service
        /// </summary>
        public static string WebServiceRoot
        {
            get
            {
                // A "WebServiceRoot" appSetting (e.g. http://127.0.0.1:8085/) points the program at another server.
                if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["WebServiceRoot"]))
                    return ConfigurationManager.AppSettings["WebServiceRoot"];
                if (string.IsNullOrEmpty(Environment))
                    return "https://assistant.example/";

                // The trailing slash lets callers append relative paths directly.
                return "https://" + Environment + "-assistant.example/";
            }
        }

        /// <summary>
        /// Root Url of the external "Insights" (SCM) Device Events Web Service
        /// </summary>
        public static string ExternalDeviceWebServiceRoot
        {
            get { return "https://events.example/"; }
        }

        public static string Environment
        {
            get { return ConfigurationManager.AppSettings["Environment"]; }
        }

        public static string LogglyInputUrl
        {
            get
            {
                string baseUrl = "https://logs-01.loggly.com/inputs/LOGGLY_CUSTOMER_TOKEN/tag/{0}";
                // A "LogglyInputUrl" appSetting (e.g. http://127.0.0.1:8085/logs/{0}) sends the log lines to another server.
                if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["LogglyInputUrl"]))
                    baseUrl = ConfigurationManager.AppSettings["LogglyInputUrl"];

                string logSource = ConfigurationManager.AppSettings["LogSourceId"];

                // Blank or whitespace-only settings fall back to the default tag as well as
                // missing ones.
                if(string.IsNullOrWhiteSpace(logSource))
                    logSource = "CYDATIA";

                // The tag fills the {0} placeholder at the end of the input path.
                return string.Format(baseUrl, logSource);
            }
        }

        /// <summary>
        /// Time in Milliseconds for the Polling Interval of the WCF service.
        /// </summary>
        public static double DefaultServicePollingIntervalInMilliseconds = 120000;

        /// <summary>
        /// Time in Milliseconds for the Polling Interval of the Client.
        /// </summary>
        public static double DefaultClientPollingIntervalInMilliseconds = 120000;

        /// <summary>
        /// Number of hours a PC can be unreachable before it is set to Warning status.
        /// </summary>
        public static int WarningOnShutdownHours = 64;

        /// <summary>
        /// Number of hours to specify wakeup on a schedule for insomnia.
        /// Also used to calculate the PostSleepRefreshThreshold of the wait time after waking up before polling the services again.
        /// </summary>
        public static int InsomniaLeadHours = 64;
        /// <summary>
        /// Hours after the scheduled wake-up; paired with InsomniaLeadHours.
        /// </summary>
        public static int InsomniaPostHours = 2;

        /// <summary>
        /// Encrypt Data send over the web.
        /// </summary>
        public static bool EncryptData = true;

        /// <summary>
        /// Encrypt Data in registry using CurrentUser.
        /// </summary>
        public static bool EncryptDataScope_CurrentUser = true;

        /// <summary>
        /// Maximum String Length for SOAP String Values
        /// </summary>
        public static int MaxSOAPStringBytes = 8000;
    }
}
