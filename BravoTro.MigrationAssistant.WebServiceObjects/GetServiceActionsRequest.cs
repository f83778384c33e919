/*
 * Asks for pending service-side actions for a user and PC token pair, with logged-in and signed-in
 * flags and the machine ID.
 */
using System;
using System.Runtime.Serialization;

namespace BravoTro.MigrationAssistant.WebServiceObjects
{
    [DataContract(Namespace="")]
    public class GetServiceActionsRequest : RequestMessage
    {
        [DataMember]
        public Guid UserToken;
        [DataMember]
        public Guid PCToken;
        /// <summary>
        /// Sent as a flag separate from IsUserSignedIn; the constructor copies each from its own
        /// argument.
        /// </summary>
        [DataMember]
        public bool IsUserLoggedIn;
        [DataMember]
        public bool IsUserSignedIn;
        [DataMember]
        public string MachineID;
        [DataMember]
        public bool TestCall;  // don't put in log - just for conductor to check in without logging

        public GetServiceActionsRequest(Guid UserToken, Guid PCToken, bool IsUserLoggedIn, bool IsUserSignedIn, string MachineID) : base()
        {
            this.UserToken = UserToken;
            this.PCToken = PCToken;
            this.IsUserLoggedIn = IsUserLoggedIn;
            this.IsUserSignedIn = IsUserSignedIn;
            this.MachineID = MachineID;
            // Requests built this way start as non-test calls; true has to be assigned afterwards.
            this.TestCall = false;
        }

        public GetServiceActionsRequest()
        {
        }
    }
}
