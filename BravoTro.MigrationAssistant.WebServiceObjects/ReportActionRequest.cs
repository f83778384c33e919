/*
 * Reports the result of one action, by ID, for a user and PC token pair, with a status string, a
 * detail block, the time taken and the screen state.
 */
using System;
using System.Runtime.Serialization;

namespace BravoTro.MigrationAssistant.WebServiceObjects
{
    [DataContract(Namespace = "")]
    [KnownType(typeof(ReportErrorRequest))]
    public class ReportActionRequest : RequestMessage
    {
        [DataMember]
        public Guid UserToken;
        [DataMember]
        public Guid PCToken;
        [DataMember]
        public int ActionID;
        [DataMember]
        public string ActionStatus;
        [DataMember]
        public ActionInformation ActionInformation;
        [DataMember]
        public int TimeTaken;
        [DataMember]
        public bool? ScreensaverIsActive;
        [DataMember]
        public bool? DesktopIsLocked;

        public ReportActionRequest() : base()
        {
        }
   }
}
