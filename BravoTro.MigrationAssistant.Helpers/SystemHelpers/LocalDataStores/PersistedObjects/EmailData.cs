/*
 * Holds email data captured for a user: account and autocomplete collections, default signatures
 * for new messages and replies, the capture time, and error reasons for autocomplete and
 * signatures. It is a per-user persisted store, encrypted only when the file's Encrypt constant
 * and AppSettings.EncryptData are both true.
 */
using BravoTro.MigrationAssistant.Common.Constants;
using BravoTro.MigrationAssistant.Helpers.Storage;
using BravoTro.MigrationAssistant.WebServiceObjects;
using System;
using System.Runtime.Serialization;

namespace BravoTro.MigrationAssistant.Helpers.SystemHelpers.LocalDataStores.PersistedObjects
{
    [DataContract(Namespace = "")]
    public class EmailData : StoreData
    {
        [DataMember]
        public DateTime
            EmailDataCapturedAt;

        [DataMember]
        public EmailAccountCollection EmailAccounts;

        [DataMember]
        public AutocompleteItemCollection AutocompleteItems;

        [DataMember]
        public string AutocompleteErrorReason;

        /// <summary>
        /// Nullable, so a loaded value may be null as well as true or false. The constructor starts
        /// it at false.
        /// </summary>
        [DataMember]
        public bool? DefaultSignaturesCaptured;

        [DataMember]
        public string DefaultSignatureNew;

        [DataMember]
        public string DefaultSignatureReply;

        [DataMember]
        public string SignatureErrorReason;

        public static bool Encrypted { get { return ApplicationConstants.LocalFiles.EmailProfilesDataXMLFile.Encrypt && AppSettings.EncryptData; } }

        public override string FileName { get { return ApplicationConstants.LocalFiles.EmailProfilesDataXMLFile.FileName; } }
        public override string Folder { get { return StorageHelper.GetUserAppDataFolder; } }

        /// <summary>
        /// Initialize the EmailData object
        /// </summary>
        public EmailData()
        {
            // A new object starts with DateTime.MinValue and non-null, empty collections, which is
            // what GetEmailData returns when the file can't be read.
            EmailDataCapturedAt = DateTime.MinValue;
            EmailAccounts = new EmailAccountCollection();
            AutocompleteItems = new AutocompleteItemCollection();
            DefaultSignaturesCaptured = false;
        }

        public override bool IsEncrypted
        {
            get { return Encrypted; }
        }
    }
}
