/*
 * Records a user's client progress between runs: sign-in and polling state, the profile and store
 * chosen for migration, and which users have finished. It also caches the Office and Outlook
 * versions and keeps a state plus an error message for each setup step. It is a per-user persisted
 * store, encrypted only when both the file's Encrypt constant and AppSettings.EncryptData are
 * true. The completed-users helpers keep a list that is created on first use.
 * UpdateClientStateData overwrites this object's members with those of another instance.
 */
using Ninject.Infrastructure.Language;
using BravoTro.MigrationAssistant.Common.Constants;
using BravoTro.MigrationAssistant.Helpers.Storage;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace BravoTro.MigrationAssistant.Helpers.SystemHelpers.LocalDataStores.PersistedObjects
{
    [DataContract(Namespace = "")]
    public class ClientStateData : StoreData
    {
        /// <summary>
        /// Pending through Completed take the values 0 to 4 in order, and the aliases below share
        /// those numbers. So ActionState.Done == ActionState.Completed is true, and 0 is the same
        /// value whether it is written as Pending, Idle or NotStarted. Because names share values,
        /// Enum.ToString may return any of the matching names for such a value.
        /// </summary>
        public enum ActionState
        {
            Pending,
            InProcess,
            Errored,
            /// <summary>
            /// Skipped, value 3, is the only state with no alias.
            /// </summary>
            Skipped,
            Completed,

            // The names the client's screens use for the same states.
            Idle = Pending,
            NotStarted = Pending,
            InProgress = InProcess,
            Problem = Errored,
            Done = Completed
        }

        public static bool Encrypted { get { return ApplicationConstants.LocalFiles.ClientStateDataXMLFile.Encrypt && AppSettings.EncryptData; } }

        [DataMember]
        public string WindowsID;

        [DataMember]
        public Guid PCToken;

        [DataMember]
        public string ProfilesAvailable { get; set; }

        [DataMember]
        public string ProfileToMigrate { get; set; }

        [DataMember]
        public string StoreToMigrate { get; set; }

        [DataMember]
        public bool DoNotAttachAdditionalStores { get; set; }

        [DataMember]
        public string PreviousDefaultProfile { get; set; }

        [DataMember]
        public double CurrentPollingInterval { get; set; }

        [DataMember]
        public DateTime UserSpecificDelayPollTill;

        /// <summary>
        /// The CYDATIA last state.
        /// </summary>
        [DataMember]
        public ApplicationConstants.CYDATIAStates LastCYDATIAState { get; set; }



        [DataMember]
        public ApplicationConstants.CYDATIAStates SaveSignedInCYDATIAState { get; set; }



        /// <summary>
        /// The signed in.
        /// </summary>
        [DataMember]
        public bool SignedIn { get; set; }

        /// <summary>
        /// The migration completed.
        /// </summary>
        [DataMember]
        public bool MigrationCompleted { get; set; }

        /// <summary>
        /// The users completed.
        /// </summary>
        [DataMember]
        public List<string> UsersCompleted { get; set; }

        /// <summary>
        /// Time of when last time the CYDATIA set the LS's state to Running
        /// </summary>
        [DataMember]
        public DateTime LastSetTime { get; set; }

        [DataMember]
        public DateTime RetryOrgKeyRegistrationUntilDateTime { get; set; }

        [DataMember]
        public bool UseLocalPassword { get; set; }

        [DataMember]
        public string LocalPassword { get; set; }

        [DataMember]
        public string LocalPasswordMethod { get; set; }

        [DataMember]
        public DateTime LocalPasswordSavedAt { get; set; }

        [DataMember]
        public string OfficeVersion { get; set; }

        [DataMember]
        public string OutlookVersion { get; set; }

        [DataMember]
        public DateTime OfficeVersionSavedAt { get; set; }

        /// <summary>
        /// Each of the five step states below is Pending, the zero value, on a new object, and its
        /// message is null.
        /// </summary>
        [DataMember]
        public ActionState OutlookCompatibility { get; set; }

        [DataMember]
        public string OutlookCompatibilityErrorMessage { get; set; }

        [DataMember]
        public ActionState ProfileSelection { get; set; }

        [DataMember]
        public string ProfileSelectionErrorMessage { get; set; }

        [DataMember]
        public ActionState VerifyPassword { get; set; }

        [DataMember]
        public string VerifyPasswordErrorMessage { get; set; }

        [DataMember]
        public ActionState VerifyAutodiscover { get; set; }

        [DataMember]
        public string VerifyAutodiscoverErrorMessage { get; set; }

        [DataMember]
        public ActionState ProfileCreation { get; set; }

        [DataMember]
        public string ProfileCreationErrorMessage { get; set; }

        public override string FileName { get { return ApplicationConstants.LocalFiles.ClientStateDataXMLFile.FileName; } }
        public override string Folder { get { return StorageHelper.GetUserAppDataFolder; } }


        /// <summary>
        /// Initialize the StateData object
        /// </summary>
        public ClientStateData()
        {
        }

        public override bool IsEncrypted
        {
            get { return Encrypted; }
        }

        /// <summary>
        /// Does nothing when the list was never created. List.Remove drops only the first match, so
        /// a name added twice by AddCompletedUser still counts as completed after one removal.
        /// </summary>
        public void RemoveCompletedUser(string username)
        {
            UsersCompleted?.Remove(username);
        }

        /// <summary>
        /// Creates the list on first use. No duplicate check is made, so each call appends another
        /// entry.
        /// </summary>
        public void AddCompletedUser(string username)
        {
            if (UsersCompleted == null)
                UsersCompleted = new List<string>();

            UsersCompleted.Add(username);
        }

        public bool IsUserMigrationCompleted(string username)
        {
            // Returns false when the list is null. The match uses default string equality, so case
            // matters: "Bob" does not match "bob".
            return UsersCompleted != null && UsersCompleted.Contains(username);
        }

        /// <summary>
        /// Copies every DataMember of source_csd, which must not be null; ExtensionData is not
        /// copied. A member added to the class must also be added here, or this method will leave
        /// it at its old value.
        /// </summary>
        public void UpdateClientStateData(ClientStateData source_csd)
        {
            CurrentPollingInterval = source_csd.CurrentPollingInterval;
            DoNotAttachAdditionalStores = source_csd.DoNotAttachAdditionalStores;
            LastSetTime = source_csd.LastSetTime;
            LastCYDATIAState = source_csd.LastCYDATIAState;
            LocalPassword = source_csd.LocalPassword;
            LocalPasswordMethod = source_csd.LocalPasswordMethod;
            LocalPasswordSavedAt = source_csd.LocalPasswordSavedAt;
            MigrationCompleted = source_csd.MigrationCompleted;
            PreviousDefaultProfile = source_csd.PreviousDefaultProfile;
            ProfilesAvailable = source_csd.ProfilesAvailable;
            ProfileToMigrate = source_csd.ProfileToMigrate;
            RetryOrgKeyRegistrationUntilDateTime = source_csd.RetryOrgKeyRegistrationUntilDateTime;
            SignedIn = source_csd.SignedIn;
            StoreToMigrate = source_csd.StoreToMigrate;
            UseLocalPassword = source_csd.UseLocalPassword;
            // This assigns the reference, so when the source has a list, both objects share it
            // afterwards and AddCompletedUser on either one changes both.
            UsersCompleted = source_csd.UsersCompleted;
            UserSpecificDelayPollTill = source_csd.UserSpecificDelayPollTill;
            WindowsID = source_csd.WindowsID;
            OfficeVersion = source_csd.OfficeVersion;
            OutlookVersion = source_csd.OutlookVersion;
            OfficeVersionSavedAt = source_csd.OfficeVersionSavedAt;
            ProfileCreation = source_csd.ProfileCreation;
            ProfileCreationErrorMessage = source_csd.ProfileCreationErrorMessage;
            VerifyAutodiscover = source_csd.VerifyAutodiscover;
            VerifyAutodiscoverErrorMessage = source_csd.VerifyAutodiscoverErrorMessage;
            VerifyPassword = source_csd.VerifyPassword;
            VerifyPasswordErrorMessage = source_csd.VerifyPasswordErrorMessage;
            OutlookCompatibility = source_csd.OutlookCompatibility;
            OutlookCompatibilityErrorMessage = source_csd.OutlookCompatibilityErrorMessage;
            ProfileSelection = source_csd.ProfileSelection;
            ProfileSelectionErrorMessage = source_csd.ProfileSelectionErrorMessage;
            PCToken = source_csd.PCToken;
            SaveSignedInCYDATIAState = source_csd.SaveSignedInCYDATIAState;
        }

    }
}
