using System;
using System.Runtime.Serialization;

namespace BravoTro.MigrationAssistant.WebServiceObjects
{
    /// <summary>
    /// The CVAction data contract represents an action to be taken by the Migration Assistant.
    /// Any data required by that action can also be held within this data contract.
    /// </summary>
    [DataContract(Namespace = "")]
    public class CVAction
    {
        /// <summary>
        /// ActionData is polymorphic; any new subtype must be added to the KnownType list on
        /// ActionData or it cannot deserialize.
        /// </summary>
        [DataMember]
        public int ActionID;

        [DataMember]
        public string ActionDescription;

        [DataMember]
        public bool CanReRun;

        [DataMember]
        public bool UserMustBeLoggedIn;

        [DataMember]
        public ActionData ActionData;

        [DataMember]
        public Guid userToken;
        [DataMember]
        public Guid pcToken;

        /// <summary>
        /// Returns null when ActionDescription is unset.
        /// </summary>
        public override string ToString()
        {
            return ActionDescription;
        }
    }
}
