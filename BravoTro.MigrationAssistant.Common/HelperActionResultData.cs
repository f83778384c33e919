using System;
using System.Collections.Generic;
using GALLANIX.Common.Types;

namespace BravoTro.MigrationAssistant.Common
{
    /// <summary>
    /// Marked Serializable because it is sent back from the user's computer; renaming or retyping a
    /// public field changes the serialized form.
    /// </summary>
    [Serializable]
    public class HelperActionResultData
    {
        public string recipient;        //meant to be the email of the current user of the computer
        public string action;           //:send the scanResults back to the server, etc
        public Guid requestMessageId;   
        public bool success;            // true if we successfuly executed the requested action
        public string reason;           // if success is false, this might contain some info about what it wrong

        //KEEP IT SIMPLE STUPID
        public Nullable<int> intValue1;
        /// <summary>
        /// The generic values stay null unless the action sets them.
        /// </summary>
        public Nullable<int> intValue2;
        public Nullable<bool> boolValue1;
        public Nullable<bool> boolValue2;
        public string strValue1;
        public string strValue2;
        public string strValue3;
        public Nullable<double> doubleValue1;
        public DetailedResults detailedResultsDict;
        public List<string> stringList;

        public HelperActionResultData(string strAction, Guid gRequestMessageId)
        {
            action = strAction;
            requestMessageId = gRequestMessageId;
            reason = "";
            // Starts out as a failure with an empty reason, so a result that is never filled in
            // reads as failed and never carries a null reason.
            success = false;
        }
    }
}
