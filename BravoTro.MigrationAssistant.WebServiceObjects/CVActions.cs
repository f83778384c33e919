using System.Runtime.Serialization;

namespace BravoTro.MigrationAssistant.WebServiceObjects
{
    /// <summary>
    /// Data structure that contains actions to be processed by the client application
    /// </summary>
    [DataContract(Namespace = "")]
    public class CVActions : ReturnMessage
    {
        /// <summary>
        /// Actions may be null when the service sends none.
        /// </summary>
        [DataMember]
        public ActionCollection Actions;
    }
}
