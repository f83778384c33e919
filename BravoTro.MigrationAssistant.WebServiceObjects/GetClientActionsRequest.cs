/*
 * Asks for pending client-side actions for a user and PC token pair, reporting sign-in,
 * screensaver and desktop-lock state with the request.
 */
using System;
using System.Runtime.Serialization;

namespace BravoTro.MigrationAssistant.WebServiceObjects
{
    [DataContract(Namespace="")]
    public class GetClientActionsRequest : RequestMessage
    {
        [DataMember]
        public Guid UserToken;
        [DataMember]
        public Guid PCToken;
        [DataMember]
        public bool IsUserSignedIn;
        /// <summary>
        /// Nullable so an instance made with the parameterless constructor leaves the screensaver
        /// and lock state unknown; the full constructor always sets both.
        /// </summary>
        [DataMember]
        public bool? ScreensaverIsActive;
        [DataMember]
        public bool? DesktopIsLocked;

        [DataMember]
        public string UserName; // only used on service call to compare to cached registration key

        [DataMember]
        public bool TestCall;  // don't put in log - just for conductor to check in without logging

        public GetClientActionsRequest(Guid UserToken, Guid PCToken, bool IsUserSignedIn, string UserName, bool ScreensaverIsActive, bool DesktopIsLocked) : base()
        {
            this.UserToken = UserToken;
            this.PCToken = PCToken;
            this.IsUserSignedIn = IsUserSignedIn;
            this.ScreensaverIsActive = ScreensaverIsActive;
            this.DesktopIsLocked = DesktopIsLocked;
            this.UserName = UserName;
            // Requests built this way start as non-test calls; only assigning true afterwards
            // marks one.
            this.TestCall = false;
        }

        public GetClientActionsRequest()
        {
        }
    }
}
