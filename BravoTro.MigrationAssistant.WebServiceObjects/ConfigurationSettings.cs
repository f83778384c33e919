using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using BravoTro.MigrationAssistant.Common;
using BravoTro.MigrationAssistant.WebServiceObjects;

namespace BravoTro.MigrationAssistant.WebServiceObjects
{
    /// <summary>
    /// DataContract with an empty namespace, so member names appear unqualified on the wire; the
    /// desktop agent must use the same empty namespace or members will not bind.
    /// </summary>
    [DataContract(Namespace = "")]
    public class ConfigurationSettings
    {
        [DataMember]
        public string UserName365;
        [DataMember]
        public string Password365;
        [DataMember]
        public string EmailAddress365;
        [DataMember]
        public string AutodiscoverEndpoint365;
        [DataMember]
        public string ProfileName;
        [DataMember]
        public string ServerURL;
        [DataMember]
        public string ProxyServer;
        [DataMember]
        public string CertPrinName;
        [DataMember]
        public MigrationStoreCollection StoreSettings;
        [DataMember]
        public DateTime ScheduledMigrationDate;
        [DataMember]
        public string SourceEmailAddress;
        [DataMember]
        public int MinutesOfInactivity;
        [DataMember]
        public int MaxWaitForInactivityMinutes;
        [DataMember]
        public string FirstName;
        [DataMember]
        public string LastName;
        [DataMember]
        public bool CacheModeOff;
        [DataMember]
        public string SourceUserName;
        [DataMember]
        public string SourcePassword;
        [DataMember]
        public string Aliases;
        [DataMember]
        public string SourceProfileName;
        [DataMember]
        public string SourceStoreName;
        [DataMember]
        public string MigrationSourceProtocol;
        [DataMember]
        public bool AutoSetAutodiscoverRegistryKeys;
        [DataMember]
        public bool CreateProfileWithNoCacheMode;
        [DataMember]
        public bool DoNonDataScopeMigrationBeforeOpeningOutlook;
        [DataMember]
        public bool CheckDestinationDuringPreCheck;
        [DataMember]
        public bool KillOutlookIfItDoesNotClose;
        [DataMember]
        public bool UseExistingSessionOnDestination;
        [DataMember]
        public bool CheckAddressBookForLegacyAddressesDuringOutlookClosed;
        [DataMember]
        public bool CheckAddressBookAForLegacyAddressesPriorToAutocomplete;
        [DataMember]
        public bool CheckDestinationAutocompleteItemsForLegacyAddresses;
        [DataMember]
        public bool CheckAutocompleteItemsInGAL;
        [DataMember]
        public bool CheckSharedFoldersDuringPrecheck;
        [DataMember]
        public bool ExtractADPassword365;
        [DataMember]
        public bool PromptForPassword;
        [DataMember]
        public bool UsePasswordAPI;
        [DataMember]
        public bool PWSyncOrder;
        [DataMember]
        public bool AddCredsToCredentialManager;
        [DataMember]
        public bool CheckRememberCredentialsCheckBox;
        [DataMember]
        public bool NoMigrationPrompt;
        [DataMember]
        public bool AvoidTemporaryMailboxDialog;
        [DataMember]
        public bool WindowsSearchDisableDuringSwitching;
        [DataMember]
        public bool OSTFileRename;
        [DataMember]
        public bool DeleteMAPIoverHttpDisableKeyIfPresent;
        [DataMember]
        public bool DisableOutlookDirectConnect;
        [DataMember]
        public bool MarkedManuallyComplete;
        [DataMember]
        public IList<string> NonMigratingAccounts;

        /// <summary>
        /// StoreSettings starts as an empty collection so a fresh instance never has it null;
        /// CopyFromData may later replace it, including with null.
        /// </summary>
        public ConfigurationSettings()
        {
            StoreSettings = new MigrationStoreCollection();
        }

        /// <summary>
        /// Merges newCfgs into this instance. Some fields copy only when non-empty or fall back to
        /// fixed defaults, while most are overwritten as-is. An empty string or null in newCfgs can
        /// therefore clear fields like EmailAddress365 or SourcePassword. newCfgs must not be null.
        /// </summary>
        public void CopyFromData(ConfigurationSettings newCfgs, MigrationStoreCollection migrationStoreCollection = null)
        {
            // Proxy and server URL are taken only as a pair; if either is empty, both keep their
            // current values.
            if (!String.IsNullOrEmpty(newCfgs.ProxyServer) && !String.IsNullOrEmpty(newCfgs.ServerURL))
            {
                ProxyServer = newCfgs.ProxyServer;
                ServerURL = newCfgs.ServerURL;
            }
            if (!String.IsNullOrEmpty(newCfgs.CertPrinName))
            {
                CertPrinName = newCfgs.CertPrinName;
            }
            else
            {
                // An empty CertPrinName never carries over; it falls back to this fixed principal
                // name.
                CertPrinName = "msstd:outlook.com";
            }
            // An empty incoming password keeps the stored one instead of clearing it.
            if (!String.IsNullOrEmpty(newCfgs.Password365))
            {
                Password365 = newCfgs.Password365;
            }
            if (!String.IsNullOrEmpty(newCfgs.AutodiscoverEndpoint365))
            {
                AutodiscoverEndpoint365 = newCfgs.AutodiscoverEndpoint365;
            }
            else
            {
                AutodiscoverEndpoint365 = "https://autodiscover-s.outlook.com";
            }
            EmailAddress365 = newCfgs.EmailAddress365;
            //Changed from Job.Name to PC.Name 6/9/16 since they now have to be the same.
            ProfileName = newCfgs.ProfileName; 
            // An empty profile name is left as-is and skips the credential checkbox rule below.
            if (!String.IsNullOrEmpty(ProfileName))
            {
                //Thanks to SQL Server, you can't have periods in the Job.Name so convert them to underscores
                ProfileName = ProfileName.Replace(".", "_"); 

                //New approach 8/14/16
                if (!ProfileName.Contains("_ncb_"))
                {
                    // Only ever set to true here, never reset, so a value already true stays true.
                    // For example, "a.b_ncb_x" becomes "a_b_ncb_x" after the replace and leaves
                    // the flag untouched, while "a.b" becomes "a_b" and sets it.
                    CheckRememberCredentialsCheckBox = true;
                }
            }
            UserName365 = newCfgs.UserName365;

            ScheduledMigrationDate = newCfgs.ScheduledMigrationDate;
            MinutesOfInactivity = newCfgs.MinutesOfInactivity;
            MaxWaitForInactivityMinutes = newCfgs.MaxWaitForInactivityMinutes;
            SourceEmailAddress = newCfgs.SourceEmailAddress;
            FirstName = newCfgs.FirstName;
            LastName = newCfgs.LastName;
            CacheModeOff = newCfgs.CacheModeOff;
            SourceUserName = newCfgs.SourceUserName;
            SourcePassword = newCfgs.SourcePassword;
            Aliases = newCfgs.Aliases;
            SourceProfileName = newCfgs.SourceProfileName;
            SourceStoreName = newCfgs.SourceStoreName;
            MigrationSourceProtocol = newCfgs.MigrationSourceProtocol;
            AutoSetAutodiscoverRegistryKeys = newCfgs.AutoSetAutodiscoverRegistryKeys;
            CreateProfileWithNoCacheMode = newCfgs.CreateProfileWithNoCacheMode;
            DeleteMAPIoverHttpDisableKeyIfPresent = newCfgs.DeleteMAPIoverHttpDisableKeyIfPresent;
            DoNonDataScopeMigrationBeforeOpeningOutlook = newCfgs.DoNonDataScopeMigrationBeforeOpeningOutlook;
            AvoidTemporaryMailboxDialog = newCfgs.AvoidTemporaryMailboxDialog;
            WindowsSearchDisableDuringSwitching = newCfgs.WindowsSearchDisableDuringSwitching;
            OSTFileRename = newCfgs.OSTFileRename;
            CheckDestinationDuringPreCheck = newCfgs.CheckDestinationDuringPreCheck;
            KillOutlookIfItDoesNotClose = newCfgs.KillOutlookIfItDoesNotClose;
            UseExistingSessionOnDestination = newCfgs.UseExistingSessionOnDestination;
            CheckAddressBookForLegacyAddressesDuringOutlookClosed = newCfgs.CheckAddressBookForLegacyAddressesDuringOutlookClosed;
            CheckAddressBookAForLegacyAddressesPriorToAutocomplete = newCfgs.CheckAddressBookAForLegacyAddressesPriorToAutocomplete;
            CheckDestinationAutocompleteItemsForLegacyAddresses = newCfgs.CheckDestinationAutocompleteItemsForLegacyAddresses;
            CheckAutocompleteItemsInGAL = newCfgs.CheckAutocompleteItemsInGAL;
            CheckSharedFoldersDuringPrecheck = newCfgs.CheckSharedFoldersDuringPrecheck;
            ExtractADPassword365 = newCfgs.ExtractADPassword365;
            PromptForPassword = newCfgs.PromptForPassword;
            UsePasswordAPI = newCfgs.UsePasswordAPI;
            PWSyncOrder = newCfgs.PWSyncOrder;
            AddCredsToCredentialManager = newCfgs.AddCredsToCredentialManager;
            NoMigrationPrompt = newCfgs.NoMigrationPrompt;

            // An explicit collection argument wins over the one carried in newCfgs, which may
            // itself be null.
            if (migrationStoreCollection != null)
            {
                StoreSettings = migrationStoreCollection;
            }
            else
            {
                StoreSettings = newCfgs.StoreSettings;
            }

            DisableOutlookDirectConnect = newCfgs.DisableOutlookDirectConnect;
            MarkedManuallyComplete = newCfgs.MarkedManuallyComplete;

            // A null list in newCfgs keeps the current accounts, while an empty list replaces
            // them.
            if (newCfgs.NonMigratingAccounts != null)
            {
                NonMigratingAccounts = newCfgs.NonMigratingAccounts;
            }
        }

        public override string ToString()
        {
            // Reports ServerURL under the label "Autodiscover" and leaves passwords out of the
            // text.
            return $"EmailAddress: {EmailAddress365} UserName: {UserName365} Autodiscover: {ServerURL} Profile: {SourceProfileName} Store: {SourceStoreName} {StoreSettings}";
        }
    }
}
