/*
 * Contract for the client side of the program. It exposes the Windows user's identity and folders,
 * in-memory migration and state data, and polling settings. Its operations register users, collect
 * inventory, manage local passwords and profiles, and send reports, updates and completed-action
 * results. Several methods pass extra results back through ref parameters alongside their return
 * value. ActionResult and RegistrationResult are aliased to the Domain types, so those are used
 * even if another imported namespace has a type with the same name.
 */
using System;
using GALLANIX.Common.Types;
using BravoTro.MigrationAssistant.Helpers.SystemHelpers.LocalDataStores.PersistedObjects;
using BravoTro.MigrationAssistant.WebServiceObjects;
using ActionResult = BravoTro.MigrationAssistant.ClientFramework.Domain.ActionResult;
using RegistrationResult = BravoTro.MigrationAssistant.ClientFramework.Domain.RegistrationResult;

namespace BravoTro.MigrationAssistant.ClientFramework
{
    public interface IClientOperations
    {
        /// <summary>
        /// Write-only; the flag can be read back only through IsActivityInProgress().
        /// </summary>
        bool ActivityInProgress { set; }
        bool AUserIsCurrentlySignedIntoApp { get; }
        ClientMigrationData ClientMigrationDataInMemory { get; }
        DateTime ClientPollingDelayTill { get; set; }
        double ClientPollingInterval { get; set; }
        ClientStateData ClientStateDataInMemory { get; }
        string CurrentUserDomainName { get; }
        string CurrentUserRootFolder { get; }
        string CurrentUserSID { get; }
        string CurrentWindowsUserName { get; }
        ClientMigrationData RefreshClientMigrationDataInMemory { get; }
        ClientStateData RefreshClientStateDataInMemory { get; }
        bool SignedIntoApp { get; set; }
        string UniqueMachineUser { get; }
        bool UserMigrationHasCompleted { get; }
        void AddPasswordInformationToResultsDict(ConfigurationSettings configSettings, DetailedResults resultsDict);
        bool AreProfileAndDataFileSaved(string newProfileName, string newStoreName);
        /// <summary>
        /// The verdict comes back as the bool and the explanation through the ref reason. C#
        /// requires the caller to assign reason before the call.
        /// </summary>
        bool AreSCPChangesRequired(ref string reason);
        bool AreVersionsSame(string version1, string version2);
        bool AreVersionsSameBuild(string version1, string version2);
        bool AreZeroProfilesAvailable();
        void ClearLocalPassword();
        /// <summary>
        /// One call yields the inventory plus three requirement flags. Because they are ref rather
        /// than out, any flag the implementation leaves alone keeps the caller's value.
        /// </summary>
        PCInventory CompileInventory(ref bool RequiresPatch, ref bool RequiresServicePack, ref bool RequiresOutlook);
        void DeleteSensitiveDataFromStoredSettings();
        void DoNotSendReportsToServer();
        /// <summary>
        /// configSettingsChanged is passed by reference so the call can report back whether
        /// configSettings was altered.
        /// </summary>
        ActionResult GetCurrentAutodiscoverInformation(ConfigurationSettings configSettings, ref bool configSettingsChanged);
        string GetLocalPassword();
        string GetNewIoTToken(SKUserData userData);
        Guid GetPCToken();
        string GetPreviousProfileName();
        Guid GetUserToken();
        string GetWindowsUser();
        bool HandleWin32Dailog(string name, string data);
        bool IsActivityInProgress();
        bool IsProfileAndDataFileConfigured();
        bool IsSupportedOutlookInstalled();
        bool IsVersion1GEVersion2(string version1, string version2);
        void LogAdditionalStuff(int logLevel, string localAppDataPath, string roamingAppDataPath, System.Diagnostics.TraceEventType logType = System.Diagnostics.TraceEventType.Verbose);
        string PasswordForDestinationProfile();
        void RegisterDLL(string dllPath, bool unregister = false);
        RegistrationResult RegisterOrganizationUser(string OrganizationKey, string UserDomainName, string MachineID, string WindowsUserName);
        bool RegisterOrganizationUserShouldRetry();
        RegistrationResult RegisterUser(string CVUserName, string pw, string MachineID, string WindowsUserName);
        void ReportClientReady();
        bool ReportCompletedAction(CVAction cvAction, ActionResult result, int duration);
        /// <summary>
        /// The organisation-registration retry window can be reset either by a number of days or by
        /// an absolute DateTime.
        /// </summary>
        void ResetRegisterOrganizationUserRetryForNumberOfDays(int numDays);
        void ResetRegisterOrganizationUserRetryUntilDateTime(DateTime dateTime);
        bool RunDesktopSetup(bool waitForCompletion, ref string reason);
        void SaveNewLocalPassword(string localpw, string method);
        void SavePreviousProfileName(string profileName);
        void SaveProfileAndStoreToMigrate(string ProfileToMigrate, string StoreToMigrate, string ProfilesAvailable);
        bool SendBusinessRules(BusinessRules businessRules);
        ActionResult SendIssueReport(IssueReport  issueReport);
        ActionResult SendMigrationUpdate(MigrationUpdate migrationUpdate);
        ActionResult SendNoteOnIssueReport(string title, string note);
        ActionResult SendPCInventory();
        ClientMigrationData UpdateMigrationSettings(UserMigrationSettings newMigrationSettings, MigrationStoreCollection migrationStoreCollection = null);
        bool UserDataFileExists();
        /// <summary>
        /// Besides the bool, a text reason and a numeric reasonCode come back through ref
        /// parameters.
        /// </summary>
        bool ValidateCredentialsViaOffice365Autodiscover(string username365, string emailAddress365, string autodiscoverEndpoint365, string pwtotry, ref string reason, ref int reasonCode);
        /// <summary>
        /// endWait is passed by reference, so the method works with the caller's variable itself,
        /// not a copy taken at call time.
        /// </summary>
        bool WaitForUserInactivity(ref bool endWait);
    }
}
