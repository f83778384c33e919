using System.Runtime.Serialization;

namespace BravoTro.MigrationAssistant.WebServiceObjects
{
    /// <summary>
    /// Data structure that reports whether a post succeeded, with a message
    /// </summary>
    [DataContract(Namespace = "")]
    public class PostCompletion : ReturnMessage
    {
        public PostCompletion(bool isSuccess, string message)
        {
            PostSuccessful = isSuccess;
            MessageString = message;
        }
        /// <summary>
        /// Leaves PostSuccessful false and MessageString null.
        /// </summary>
        public PostCompletion()
        {

        }
        [DataMember]
        public bool PostSuccessful;

        [DataMember]
        public string MessageString;
    }
}
