/*
 * Tells the client where to download an MSI and how to run it: version and notes, install
 * parameters, and whether Outlook must close, a reboot may follow, the user must run it, or it
 * runs silently.
 */
using System.Runtime.Serialization;

namespace BravoTro.MigrationAssistant.WebServiceObjects
{
    /// <summary>
    /// MSI Installation data to be sent from the service to the client
    /// </summary>
    [DataContract(Namespace = "")]
    public class MSIInstallationData : ActionData
    {
        /// <summary>
        /// The closeOutlook argument is stored in closeOutlookDuringInstall; every other argument
        /// goes to the field with its own name.
        /// </summary>
        public MSIInstallationData(string downloadUrl, string version, string notes, bool closeOutlook, bool mayRequireReboot,
            string paramString, bool userExecutionRequired, bool silent)
        {
            this.downloadUrl = downloadUrl;
            this.version = version;
            this.notes = notes;
            this.closeOutlookDuringInstall = closeOutlook;
            this.mayRequireReboot = mayRequireReboot;
            this.paramString = paramString;
            this.userExecutionRequired = userExecutionRequired;
            this.silent = silent;
        }

        [DataMember]
        public string downloadUrl;

        [DataMember]
        public string version;

        [DataMember]
        public string notes;

        [DataMember]
        public bool closeOutlookDuringInstall;

        [DataMember]
        public bool mayRequireReboot;

        /// <summary>
        /// paramString is copied as given, so null or empty passes through unchanged.
        /// </summary>
        [DataMember]
        public string paramString;

        [DataMember]
        public bool userExecutionRequired;

        [DataMember]
        public bool silent;
    }
}
