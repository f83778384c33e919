/*
 * The request the client sends to ask for pending actions, identified by user and PC tokens plus a
 * flag for whether a user is logged in.
 */
using System;
using System.Runtime.Serialization;

namespace BravoTro.MigrationAssistant.WebServiceObjects
{
    /// <summary>
    /// Get actions request.
    /// </summary>
    [DataContract(Namespace = "")]
    public class GetActionsRequest : RequestMessage
    {
        public GetActionsRequest(Guid UserToken, Guid PCToken, bool IsUserLoggedIn)
        {
            this.UserToken = UserToken;
            this.PCToken = PCToken;
            this.IsUserLoggedIn = IsUserLoggedIn;
        }

        /// <summary>
        /// The parameterless form leaves both tokens as Guid.Empty and IsUserLoggedIn false.
        /// </summary>
        public GetActionsRequest()
        {
        }

        [DataMember]
        public Guid UserToken;

        [DataMember]
        public Guid PCToken;

        [DataMember]
        public bool IsUserLoggedIn;
    }
}
