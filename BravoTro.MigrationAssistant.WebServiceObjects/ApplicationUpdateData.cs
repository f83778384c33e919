/*
 * Carries an application update action from service to client: where to download it, its version
 * and notes, and flags for uninstall and progress.
 */
using System.Runtime.Serialization;

namespace BravoTro.MigrationAssistant.WebServiceObjects
{
    [DataContract(Namespace = "")]
    public class ApplicationUpdateData : ActionData
    {
        [DataMember]
        public string downloadUrl;

        [DataMember]
        public string version;

        [DataMember]
        public string notes;

        /// <summary>
        /// Deserialization skips field initializers, so if this value is missing it arrives as null
        /// rather than false.
        /// </summary>
        [DataMember]
        public bool? inProgress = false;

        [DataMember]
        public bool? uninstall = false;

        /// <summary>
        /// The constructor always starts inProgress as false.
        /// </summary>
        public ApplicationUpdateData(string downloadUrl, string version, string notes, bool uninstall)
        {
            this.downloadUrl = downloadUrl;
            this.version = version;
            this.notes = notes;
            this.uninstall = uninstall;
            this.inProgress = false;
        }
    }
}
