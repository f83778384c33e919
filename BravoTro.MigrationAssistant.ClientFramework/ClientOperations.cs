using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Security.Principal;
using System.Text;
using System.Threading;
using GALLANIX.Common.Types;
using Microsoft.Win32;
using BravoTro.MigrationAssistant.ClientFramework.Domain;
using BravoTro.MigrationAssistant.Common.Constants;
using BravoTro.MigrationAssistant.Helpers;
using BravoTro.MigrationAssistant.Helpers.Automation;
using BravoTro.MigrationAssistant.Helpers.Logging;
using BravoTro.MigrationAssistant.Helpers.SystemHelpers.LocalDataStores;
using BravoTro.MigrationAssistant.WebServiceObjects;

using IO = System.IO;
using PersistedObjects = BravoTro.MigrationAssistant.Helpers.SystemHelpers.LocalDataStores.PersistedObjects;

namespace BravoTro.MigrationAssistant.ClientFramework {
    /// <summary>
    /// Methods to support the desktop migration client.
    /// </summary>
    public class ClientOperations : IClientOperations {
        private Lazy<IAutomationHelper> __automationHelper { get; set; }

        private IAutomationHelper _automationHelper {
            get { return __automationHelper.Value; }
        }

        private Lazy<ISharedOperations> __sharedOperations { get; set; }

        private ISharedOperations _sharedOperations {
            get { return __sharedOperations.Value; }
        }

        private volatile PersistedObjects.ClientStateData _ClientStateData;
        private volatile PersistedObjects.ClientMigrationData _ClientMigrationData;
        private object syncRootClientStateData = new object();
        private object syncRootClientMigrationData = new object();
        public bool? _IsSupportedOutlookInstalled = null;
        private static bool _missingToken;
        private static int _missingTokenLock;
        /// <summary>
        /// This class is constructed with Dependency Injection. Ninject sets up and runs this class.
        /// </summary>
        public ClientOperations(Lazy<IAutomationHelper> automationHelper, Lazy<ISharedOperations> sharedOperations) {
            __automationHelper = automationHelper;
            __sharedOperations = sharedOperations;
        }

        /// <summary>
        /// Get/render the ClientStateData in memory, try reloading it from the file into the existing instance of the data
        /// If can't fetch the data from the file - return existing in memory data instance.
        /// </summary>
        public PersistedObjects.ClientStateData RefreshClientStateDataInMemory {
            get {
                lock(syncRootClientMigrationData) {
                    if(this._ClientStateData == null) {
                        this._ClientStateData = PersistedClientData.GetClientStateData();

                    } else {
                        _ClientStateData.UpdateClientStateData(PersistedClientData.GetClientStateData());
                    }
                }
                return this._ClientStateData;
            }
        }

        /// <summary>
        /// Get/render the ClientStateData in memory, load the data from file only the first time
        /// DO NOT use this to fetch any data that can be modified from the service side
        /// e.g.: Only use for data that is ONLY saved from the client side
        /// </summary>
        public PersistedObjects.ClientStateData ClientStateDataInMemory {
            get {
                if(this._ClientStateData == null) {
                    lock(syncRootClientStateData) {
                        if(this._ClientStateData == null) {
                            this._ClientStateData = PersistedClientData.GetClientStateData();
                        }
                    }
                }
                return this._ClientStateData;
            }
        }

        /// <summary>
        /// Get/render the ClientMigrationData in memory, try reloading it from the file
        /// If can't fetch the data from the file - return existing in memory data instance.
        /// </summary>
        public PersistedObjects.ClientMigrationData RefreshClientMigrationDataInMemory {
            get {
                lock(syncRootClientMigrationData) {
                    if(this._ClientMigrationData == null) {
                        this._ClientMigrationData = PersistedClientData.GetClientMigrationData();
                    } else {
                        this._ClientMigrationData.CopyClientMigrationDataFromFileData(PersistedClientData.GetClientMigrationData());
                    }
                }

                return this._ClientMigrationData;
            }
        }
        /// <summary>
        /// Get/render the ClientMigrationData in memory, in memory data instance.
        /// If can't fetch the data from the file - return existing in memory data instance.
        /// </summary>
        public PersistedObjects.ClientMigrationData ClientMigrationDataInMemory {
            get {
                if(this._ClientMigrationData == null) {
                    lock(syncRootClientMigrationData) {
                        if(this._ClientMigrationData == null) {
                            this._ClientMigrationData = RefreshClientMigrationDataInMemory;
                        }
                    }
                }
                return this._ClientMigrationData;
            }
        }
        /// <summary>
        /// Removes data such as passwords from stored file and local data.
        /// </summary>
        public void DeleteSensitiveDataFromStoredSettings() {
            var clientMigrationData = this.ClientMigrationDataInMemory;
            var configSettings = clientMigrationData.MigrationSettings.ConfigurationSettings;
            configSettings.Password365 = string.Empty;
            configSettings.SourcePassword = string.Empty;
            clientMigrationData.SaveDataToFile();
            ClientAppLogging.Log("Sensitive data cleared",TraceEventType.Verbose);
        }
        /// <summary>
        /// Add password information to the results dict
        /// </summary>
        /// <param name="configSettings"></param>
        /// <param name="resultsDict"></param>
        public void AddPasswordInformationToResultsDict(ConfigurationSettings configSettings, DetailedResults resultsDict) {
            resultsDict.AddOrUpdate("Password", configSettings.Password365);
            resultsDict.AddOrUpdate("UserName365", configSettings.UserName365);
            resultsDict.AddOrUpdate("EmailAddress", configSettings.EmailAddress365);
            resultsDict.AddOrUpdate("Reason", "Password validated");
        }

        /// <summary>
        /// Detect if desktop Outlook version is installed and is at least version 14.0.
        /// </summary>
        /// <returns>true if desktop Outlook version is installed and is at least 14.0, false otherwise</returns>
        public bool IsSupportedOutlookInstalled() {
            if(_IsSupportedOutlookInstalled.HasValue && _IsSupportedOutlookInstalled.Value) { return true; }

            _IsSupportedOutlookInstalled=OfficeHelper.IsOutlookVersionAt2010OrHigher(true);

            OfficeHelper.IsOutlookPathPresent(); //only to log

            return _IsSupportedOutlookInstalled.Value;
        }

        /// <summary>
        /// Reads the client state data to see if a user is signed in to this machine/application
        /// </summary>
        /// <returns>
        /// true if a user is signed in, false if no user is signed in.
        /// </returns>
        public bool AUserIsCurrentlySignedIntoApp {
            get {
                var signedIn = this.ClientStateDataInMemory.SignedIn;
                return signedIn;
            }
        }
        /// <summary>
        /// Reads the client state data to see if the current windows user has finished migrating
        /// </summary>
        /// <returns>
        /// true if a user has finished migrating, false if not.
        /// </returns>
        public bool UserMigrationHasCompleted {
            get {
                return this.ClientStateDataInMemory.IsUserMigrationCompleted(CurrentWindowsUserName);
            }
        }

        /// <summary>
        /// Get/set the currently SignedIntoApp flag in PersistedObjects.ClientStateData. This setting
        /// should be set to true in the Web UI to let the user know they cannot kick off another install.
        /// </summary>
        public bool SignedIntoApp {
            get {
                try {
                    return ClientStateDataInMemory.SignedIn;
                } catch(Exception ex) {
                    ClientAppLogging.Log(string.Format("SignedIntoApp get failed due to an exception."), ex, TraceEventType.Error, 1000041);
                }
                return false;
            }
            set {

                try {
                    ClientStateDataInMemory.SignedIn = value;
                    ClientStateDataInMemory.SaveDataToFile();
                    ClientAppLogging.Log(string.Format("SignedIntoApp set to {0}", value), TraceEventType.Information);
                } catch(Exception ex) {
                    ClientAppLogging.Log(string.Format("SignedIntoApp set failed due to an exception."), ex, TraceEventType.Error, 1000041);
                }
            }
        }
        /// <summary>
        /// This method checks the user data file.  If there are 0 profiles available, it
        /// will return true and the user can hit the Next/Finished button.  Otherwise, you should
        /// show the "Select Profile and Storage File" before proceeding.
        /// </summary>
        public bool AreZeroProfilesAvailable() {
            if(!string.IsNullOrEmpty(ClientStateDataInMemory.ProfileToMigrate))
                return false;
            if(string.IsNullOrEmpty(ClientStateDataInMemory.ProfilesAvailable))
                return false;
            if(ClientStateDataInMemory.ProfilesAvailable == "0")
                return true;
            return false;
        }

        /// <summary>
        /// Checks whether a source profile and store file has been configured.
        /// </summary>
        /// <returns>
        /// True if ProfileToMigrate and StoreToMigrate are not NULL
        /// </returns>
        public bool IsProfileAndDataFileConfigured() {
            if(!string.IsNullOrEmpty(ClientStateDataInMemory.ProfilesAvailable) && (ClientStateDataInMemory.ProfilesAvailable == "0"))
                return true;
            if(ClientStateDataInMemory.ProfileToMigrate == null || ClientStateDataInMemory.StoreToMigrate == null)
                return false;
            return true;
        }

        /// <summary>
        /// Checks that newProfileName/newStoreName are saved in the client state data.
        /// </summary>
        /// <param name="newProfileName"></param>
        /// <param name="newStoreName"></param>
        /// <returns>
        /// True if both newProfileName and newStoreName are properly set in the client state data.
        /// test for both to make sure write operation succeeds
        /// </returns>
        public bool AreProfileAndDataFileSaved(string newProfileName, string newStoreName) {
            if(ClientStateDataInMemory.ProfileToMigrate == newProfileName && ClientStateDataInMemory.StoreToMigrate == newStoreName)
                return true;
            else
                return false;
        }

        /// <summary>
        /// Determines which user the current process is running as.
        /// </summary>
        /// <returns>
        /// User root folder as a string (i.e., C:\Users\username)
        /// </returns>
        public string CurrentUserRootFolder {
            get {
                try {
                    return System.Environment.ExpandEnvironmentVariables("%HOMEDRIVE%%HOMEPATH%");
                } catch(Exception) {
                }
                return string.Empty;
            }
        }

        /// <summary>
        /// Get the SID of the current user.
        /// </summary>
        /// <returns>SID of the current user, or Unknown SID if  the exception occurs</returns>
        public string CurrentUserSID {
            get {
                try {
                    var user = WindowsIdentity.GetCurrent().User;
                    return user.Value;
                } catch(Exception) {
                }
                return "Unknown SID";
            }
        }

        /// <summary>
        /// Get the unique MachineID_UserSID for the current user.
        /// </summary>
        /// <returns>Unique machine ID joined with the SID of the current user</returns>
        public string UniqueMachineUser {
            get {
                return MachineHelper.UniqueMachineID+"_"+ CurrentUserSID;
            }
        }

        /// <summary>
        /// Get the username string of the user that has invoked this  current process
        /// </summary>
        /// <returns>
        /// Current windows username, i.e. "administrator"
        /// </returns>
        public string CurrentWindowsUserName {
            get {
                try {
                    return System.Environment.UserName;
                } catch(Exception) {
                }
                return "Unknown User";
            }
        }
        /// <summary>
        /// Returns the current user Domain - can be workgroup if not in domain
        /// Returns NoAD when there is no domain name, or the user name if the lookup fails
        /// </summary>
        public string CurrentUserDomainName {
            get {
                try {
                    var ipgp = System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties();
                    var Domain = ipgp.DomainName;

                    if(string.IsNullOrEmpty(Domain)) return "NoAD";
                    return Domain;
                } catch(Exception) {
                    return System.Environment.UserName;
                }
            }
        }


        /// <summary>
        /// Get the user token for the current user
        /// </summary>
        /// <returns></returns>
        public Guid GetUserToken() {
            var userData = PersistedClientData.GetUserData();
            return userData.UserToken;
        }

        /// <summary>
        /// Get the pc token for the current user
        /// </summary>
        /// <returns></returns>
        public Guid GetPCToken() {
            var userData = PersistedClientData.GetUserData();
            return userData.PCToken;
        }

        /// <summary>
        /// Get the windows user name for the current user from the userdata file
        /// </summary>
        /// <returns></returns>
        public string GetWindowsUser() {
            var userData = PersistedClientData.GetUserData();
            return userData.WindowsUser;
        }

        /// <summary>
        /// Gets the client polling interval for the current user
        /// </summary>
        public double ClientPollingInterval {
            get {
                var pollInterval = AppSettings.DefaultClientPollingIntervalInMilliseconds;
                if(ClientStateDataInMemory.CurrentPollingInterval > 0) {
                    pollInterval = ClientStateDataInMemory.CurrentPollingInterval;
                }
                return pollInterval;
            }
            set {
                var pollInterval = ClientStateDataInMemory.CurrentPollingInterval;
                if(value > 0 && pollInterval != value) {
                    ClientStateDataInMemory.CurrentPollingInterval = value;
                    ClientStateDataInMemory.SaveDataToFile();
                }
            }
        }

        /// <summary>
        /// Get or set the time until which client polling is delayed
        /// </summary>
        public DateTime ClientPollingDelayTill {
            get {
                return ClientStateDataInMemory.UserSpecificDelayPollTill;
            }
            set {
                var lastDelayTill = ClientStateDataInMemory.UserSpecificDelayPollTill;
                if(lastDelayTill != value) {
                    ClientStateDataInMemory.UserSpecificDelayPollTill = value;
                    ClientStateDataInMemory.SaveDataToFile();
                }
            }
        }

        /// <summary>
        /// Checks whether the user data file exists for the current user.
        /// </summary>
        /// <returns></returns>
        public bool UserDataFileExists() {
            var fileExists = PersistedClientData.UserDataFileExists();
            return fileExists;
        }

        /// <summary>
        /// Runs regsvr32 for the given dll file (unless specified to unregister) and waits for it.
        /// </summary>
        /// <param name="dllPath">file path to dll file</param>
        /// <param name="unregister">to unregister or not</param>
        public void RegisterDLL(string dllPath, bool unregister = false) {
            string file = "regsvr32";
            string parameter = unregister ? "/u /s " : "/s ";
            string arguments = parameter + " \"" + dllPath + "\"";
            //it will suppress the "Success/Fail" dialog box
            ClientAppLogging.Log("Execute " + file + " " + arguments, TraceEventType.Verbose);

            var proc = new Process {
                StartInfo = new ProcessStartInfo {
                    FileName = file,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    UseShellExecute = false,
                    Arguments = arguments
                }
            };
            proc.Start();
            proc.WaitForExit();
        }

        /// <summary>
        /// Registers the user (or re-registers them) and saves the settings to userData.xml if the user is successfully registered.
        /// </summary>
        /// <param name="CVUserName">CV username/email address the user uses to log into CV</param>
        /// <param name="pw">CV password the user uses to log into CV</param>
        /// <param name="MachineID">The seed that gets hashed to make up the machine ID</param>
        /// <param name="WindowsUserName">desktop windows user name</param>
        /// <returns>Successful when the web service responds with a valid registration and the user's token is written out,
        /// not successful if any step in this function fails </returns>
        public RegistrationResult RegisterUser(string CVUserName, string pw, string MachineID, string WindowsUserName) {
            var registrationResults = new RegistrationResult();
            registrationResults.Username = CVUserName;

            var MACAddressCollection = MachineHelper.ConcatenatedMACAddressList;
            registrationResults.MACAddressCollection = MACAddressCollection;
            try {
                CVWebServiceReturn webServiceReturnObj = null;
                var MachineName = System.Environment.MachineName;
                var version = AppSettings.AppVersion;

                var o = new UserRegistrationRequest(CVUserName, pw, MachineID, WindowsUserName, MACAddressCollection, MachineName, version);
                try {
                    webServiceReturnObj = WebServiceClient.RegisterUser(o);
                } catch(Exception exWebSvc) {
                    //if the web service is down, we don't want to be lenient. Any further calls will fail as well, so let's tell the user.
                    ClientAppLogging.Log("RegisterUser: Failed to complete Web Service call due to web service exception",TraceEventType.Error, 1000042);
                    registrationResults.Successful = false;
                    registrationResults.Error = new CVWebServiceError();
                    registrationResults.NewState = ApplicationConstants.CYDATIAStates.IsNotSetupComplete;
                    registrationResults.Error.ErrorCode = 6666;
                    registrationResults.Error.Description = "RegisterUser Failed to connect to BravoTro web service";
                    registrationResults.Exception = exWebSvc;
                    return registrationResults;
                }

                bool WebSvcSucceeded = (webServiceReturnObj.ErrorMessage == null && webServiceReturnObj.PCToken != System.Guid.Empty && webServiceReturnObj.UserToken != System.Guid.Empty);

                if(WebSvcSucceeded) {
                    registrationResults.NewState = ApplicationConstants.CYDATIAStates.SignedIn;
                    registrationResults.IoTDeviceToken = webServiceReturnObj.IoTDeviceToken;

                    PersistedObjects.SKUserData userData = PersistedClientData.GetUserData();

                    var migrationSettings = (UserMigrationSettings)webServiceReturnObj.Message;

                    if(ClientStateDataInMemory.CurrentPollingInterval<= AppSettings.DefaultClientPollingIntervalInMilliseconds) {
                        ClientStateDataInMemory.CurrentPollingInterval=AppSettings.DefaultClientPollingIntervalInMilliseconds;
                    }
                    ClientPollingDelayTill = DateTime.MinValue;

                    if(!string.IsNullOrEmpty(userData.WindowsUser) && userData.WindowsUser != WindowsUserName) {
                        ClientAppLogging.Log(string.Format("Overwrite existing WindowsUser '{0}' with new WindowsUser '{1}'", userData.WindowsUser, WindowsUserName), TraceEventType.Warning);
                    }
                    userData.WindowsUser = WindowsUserName;

                    if(!string.IsNullOrEmpty(userData.BravoTroUserName) && userData.BravoTroUserName != CVUserName) {
                        ClientAppLogging.Log(string.Format("Overwriting existing username '{0}' with new name '{1}'", userData.BravoTroUserName, CVUserName), TraceEventType.Warning);
                    }
                    userData.BravoTroUserName = CVUserName;

                    userData.BravoTroPassword = pw;

                    if(userData.UserToken != System.Guid.Empty && userData.UserToken != webServiceReturnObj.UserToken) {
                        ClientAppLogging.Log(string.Format("Overwrite existing userToken '{0}' with new userToken '{1}'", userData.UserToken, webServiceReturnObj.UserToken), TraceEventType.Warning);
                    }
                    userData.UserToken = webServiceReturnObj.UserToken;

                    if(userData.PCToken != webServiceReturnObj.PCToken) {
                        ClientAppLogging.Log(string.Format("Overwrite existing PCToken '{0}' with new PCToken '{1}'", userData.PCToken, webServiceReturnObj.PCToken), TraceEventType.Warning);
                        if(!string.IsNullOrEmpty(ClientStateDataInMemory.ProfileToMigrate)) {
                            ClientStateDataInMemory.ProfileToMigrate = string.Empty;
                            ClientStateDataInMemory.StoreToMigrate = string.Empty;
                        }
                        if(ClientStateDataInMemory.MigrationCompleted) {
                            ClientAppLogging.Log("Reset the MigrationCompleted status and preparing action states", TraceEventType.Warning);

                            ClientStateDataInMemory.MigrationCompleted = false;
                            ClientStateDataInMemory.VerifyPassword = PersistedObjects.ClientStateData.ActionState.NotStarted;
                            ClientStateDataInMemory.VerifyAutodiscover = PersistedObjects.ClientStateData.ActionState.NotStarted;
                            ClientStateDataInMemory.ProfileCreation = PersistedObjects.ClientStateData.ActionState.NotStarted;
                        }
                        ClientStateDataInMemory.PCToken = webServiceReturnObj.PCToken;
                    } else {
                        if(ClientStateDataInMemory.MigrationCompleted) {
                            registrationResults.NewState = ApplicationConstants.CYDATIAStates.IsIdle;
                        } else {
                            if(migrationSettings?.ConfigurationSettings?.MarkedManuallyComplete == true) {
                                registrationResults.NewState = ApplicationConstants.CYDATIAStates.IsError;
                            }
                            else {
                                if((ClientStateDataInMemory.SaveSignedInCYDATIAState != ApplicationConstants.CYDATIAStates.OpeningMain) && (ClientStateDataInMemory.SaveSignedInCYDATIAState != ApplicationConstants.CYDATIAStates.ClosedMain)) {
                                    registrationResults.NewState = ClientStateDataInMemory.SaveSignedInCYDATIAState;
                                } else {
                                    registrationResults.NewState = ApplicationConstants.CYDATIAStates.SignedIn;
                                }
                            }
                        }
                    }

                    userData.PCToken = webServiceReturnObj.PCToken;

                    var currentSID = CurrentUserSID;
                    var homePath = CurrentUserRootFolder;

                    var pathFromRegistry = RegistryHelper.SafeGetProfilePathForSid(currentSID, homePath);

                    userData.AppDataFolderPath = userData.Folder;
                    userData.SID = currentSID;
                    userData.ProfilePath = pathFromRegistry;
                    userData.IoTSasToken = registrationResults.IoTDeviceToken;

                    userData.SaveDataToFile();
                    var tmp = ClientStateDataInMemory;
                    tmp.SaveDataToFile();

                    if(!homePath.Equals(pathFromRegistry, StringComparison.InvariantCultureIgnoreCase)) {
                        ClientAppLogging.Log(string.Format("HomePath: '{0}' is different than ProfilePath: '{1}' for WindowsUser: '{3}' with SID: '{2}'", homePath, pathFromRegistry, currentSID, WindowsUserName), TraceEventType.Warning);
                    }
                    if(migrationSettings != null) {
                        UpdateMigrationSettings(migrationSettings);
                    }
                }
                ClientAppLogging.Log(string.Format("Authentication {0} for user {1}", WebSvcSucceeded ? "succeeded" : "failed", CVUserName), TraceEventType.Information);
                registrationResults.Successful = WebSvcSucceeded;
                registrationResults.Error = webServiceReturnObj.ErrorMessage;

                if(WebSvcSucceeded) {
                    registrationResults.RegisteredDateTime = DateTime.UtcNow;
                    GALLANIX.RALDEZO.Common.Logging.LogManager.ContextVariables.Remove("BravoTroUser");
                    GALLANIX.RALDEZO.Common.Logging.LogManager.ContextVariables.Add("BravoTroUser", CVUserName);
                }

                return registrationResults;
            } catch(Exception ex) {
                ClientAppLogging.Log("Exception during Registration attempt", ex,TraceEventType.Error, 1000043);
                registrationResults.Successful = false;
                registrationResults.Error = new CVWebServiceError();
                registrationResults.Error.Description = "Exception during Registration attempt";
                registrationResults.Error.ErrorCode = 88888;
                registrationResults.Exception=ex;
                return registrationResults;
            }
        }
        /// <summary>
        /// Check if we are registering is there is a valid organization key
        /// If there is a key we should retry after we get an error and not
        /// reset our machines as being unable to migrate.
        /// </summary>
        /// <returns></returns>
        public bool RegisterOrganizationUserShouldRetry() {
            if(DateTime.UtcNow<ClientStateDataInMemory.RetryOrgKeyRegistrationUntilDateTime) {
                return true;
            }
            if(ClientMigrationDataInMemory.MigrationDate>DateTime.UtcNow.AddHours(-2)) { //only for 2 hours after migration configured
                if(ClientStateDataInMemory.RetryOrgKeyRegistrationUntilDateTime<DateTime.UtcNow.AddHours(-24)) {
                    //if not already retrying - set it to retry
                    //for the next 10 minutes to see if the organization key will eventually work after corrections are made to it
                    ClientStateDataInMemory.RetryOrgKeyRegistrationUntilDateTime=DateTime.UtcNow.AddMinutes(10);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Whenever we go below the registering path - we want to have free key retries for the number of days
        /// This only has an impact if there is a valid organization key.
        /// </summary>
        public void ResetRegisterOrganizationUserRetryForNumberOfDays(int numDays) {
            ResetRegisterOrganizationUserRetryUntilDateTime(DateTime.UtcNow.AddDays(numDays));
        }

        /// <summary>
        /// Sets the time until which the organization key registration is retried and saves it
        /// </summary>
        public void ResetRegisterOrganizationUserRetryUntilDateTime(DateTime dateTime) {
            ClientStateDataInMemory.RetryOrgKeyRegistrationUntilDateTime = dateTime;
            ClientAppLogging.Log(string.Format("Set retryOrgKeyRegistrationUntilDateTime to {0:yyyyMMddHHmm} UTC", ClientStateDataInMemory.RetryOrgKeyRegistrationUntilDateTime),TraceEventType.Verbose);
            (ClientStateDataInMemory).SaveDataToFile();
        }

        /// <summary>
        /// Registers the organization key (or re-registers them) and saves the settings to userData.xml if the user is successfully registered.
        /// </summary>
        /// <param name="OrganizationKey"></param>
        /// <param name="UserDomainName">desktop user's domain name</param>
        /// <param name="MachineID">The seed that gets hashed to make up the machine ID</param>
        public RegistrationResult RegisterOrganizationUser(string OrganizationKey, string UserDomainName, string MachineID, string WindowsUserName) {
            var registrationResults = new RegistrationResult();
            registrationResults.Username = UserDomainName;

            var MACAddressCollection = MachineHelper.ConcatenatedMACAddressList;
            registrationResults.MACAddressCollection = MACAddressCollection;
            try {

                CVWebServiceReturn webServiceReturnObj = null;
                var MachineName = System.Environment.MachineName;
                var version = AppSettings.AppVersion;

                var o = new UserRegistrationRequest(UserDomainName, "ORGKEY: "+ OrganizationKey, MachineID, WindowsUserName, MACAddressCollection, MachineName, version);

                try {
                    webServiceReturnObj = WebServiceClient.RegisterUser(o);
                } catch(Exception exWebSvc) {
                    //if the web service is down, we don't want to be lenient. Any further calls will fail as well, so let's tell the user.
                    ClientAppLogging.Log("Authentication: Failed to complete Web Service call due to web service exception",TraceEventType.Error, 1000042);
                    registrationResults.Successful = false;
                    registrationResults.Error = new CVWebServiceError();
                    registrationResults.Error.ErrorCode = 6666;
                    registrationResults.Error.Description = "Authentication Failed to connect to BravoTro web service";
                    registrationResults.Exception = exWebSvc;
                    return registrationResults;
                }

                bool WebSvcSucceeded = (webServiceReturnObj.ErrorMessage == null && webServiceReturnObj.PCToken != System.Guid.Empty && webServiceReturnObj.UserToken != System.Guid.Empty);

                if(WebSvcSucceeded) {
                    registrationResults.IoTDeviceToken = webServiceReturnObj.IoTDeviceToken;                    

                    PersistedObjects.SKUserData userData = PersistedClientData.GetUserData();

                    if(!string.IsNullOrEmpty(userData.WindowsUser)) {
                        if(userData.WindowsUser != WindowsUserName) {
                            ClientAppLogging.Log(string.Format("Overwrite existing WindowsUser '{0}' with new WindowsUser '{1}'", userData.WindowsUser, WindowsUserName), TraceEventType.Warning);
                        }
                        if(userData.UserToken != webServiceReturnObj.UserToken) {
                            ClientAppLogging.Log(string.Format("Overwrite existing userToken '{0}' with new userToken '{1}'", userData.UserToken, webServiceReturnObj.UserToken), TraceEventType.Warning);
                            if(!string.IsNullOrEmpty(ClientStateDataInMemory.ProfileToMigrate)) {
                                ClientStateDataInMemory.ProfileToMigrate = string.Empty;
                                ClientStateDataInMemory.StoreToMigrate = string.Empty;
                            }
                        }
                        if(userData.PCToken != webServiceReturnObj.PCToken) {
                            ClientAppLogging.Log(string.Format("Overwrite existing PCToken '{0}' with new PCToken '{1}'", userData.PCToken, webServiceReturnObj.PCToken), TraceEventType.Warning);
                        }
                    }

                    userData.WindowsUser = WindowsUserName;
                
                    userData.BravoTroPassword = string.Empty;

                    userData.UserToken = webServiceReturnObj.UserToken;

                    userData.PCToken = webServiceReturnObj.PCToken;

                    var migrationSettings = (UserMigrationSettings)webServiceReturnObj.Message;
                    //use name from configsettings if migrationsettings, fallback to userDomainName
                    if(migrationSettings!=null) {
                        UpdateMigrationSettings(migrationSettings);
                        userData.BravoTroUserName = migrationSettings.ConfigurationSettings.UserName365;
                    } else {
                        userData.BravoTroUserName = UserDomainName;
                    }
                    var currentSID = CurrentUserSID;
                    var homePath = CurrentUserRootFolder;
                    var pathFromRegistry = RegistryHelper.SafeGetProfilePathForSid(currentSID, homePath);

                    userData.AppDataFolderPath = userData.Folder;
                    userData.SID = currentSID;
                    userData.ProfilePath = pathFromRegistry;

                    if(!homePath.Equals(pathFromRegistry, StringComparison.InvariantCultureIgnoreCase)) {
                        ClientAppLogging.Log(string.Format("HomePath: '{0}' is different than ProfilePath: '{1}' for WindowsUser: '{3}' with SID: '{2}'", homePath, pathFromRegistry, currentSID, WindowsUserName), TraceEventType.Warning);
                    }
                    userData.SaveDataToFile();

                    if(ClientStateDataInMemory.CurrentPollingInterval==0) {
                        ClientStateDataInMemory.CurrentPollingInterval=AppSettings.DefaultClientPollingIntervalInMilliseconds;
                    }
                    ClientStateDataInMemory.SaveDataToFile();

                    ClientPollingDelayTill = DateTime.MinValue;
                    registrationResults.Username = userData.BravoTroUserName;

                }
                ClientAppLogging.Log(string.Format("Registration {0} for organization user {1}", WebSvcSucceeded ? "succeeded" : "failed", registrationResults.Username), TraceEventType.Information);
                registrationResults.Successful = WebSvcSucceeded;
                registrationResults.Error = webServiceReturnObj.ErrorMessage;

                if(WebSvcSucceeded) {
                    registrationResults.RegisteredDateTime = DateTime.UtcNow;
                    GALLANIX.RALDEZO.Common.Logging.LogManager.ContextVariables.Remove("BravoTroUser");
                    GALLANIX.RALDEZO.Common.Logging.LogManager.ContextVariables.Add("BravoTroUser", registrationResults.Username);

                }
                return registrationResults;
            } catch(Exception ex) {
                ClientAppLogging.Log("Exception during Registration attempt", ex,TraceEventType.Error, 1000043);
                registrationResults.Successful = false;
                registrationResults.Error = new CVWebServiceError();
                registrationResults.Error.Description = "Exception during Registration attempt";
                registrationResults.Error.ErrorCode = 88888;
                registrationResults.Exception = ex;
                return registrationResults;
            }
        }

        /// <summary>
        /// Updates the client migration data file with the migration settings retrieved from the web service.
        /// Any existing user settings is replaced with the new ones, therefore sensitive user settings such as passwords gets wiped out. 
        /// Hence the top-level client can call PersistedClientData.UpdateUserMigrationSettings() instead 
        /// if they have user details such as password to save along with the migration settings.
        /// </summary>
        /// <param name="newMigrationSettings">userMigrationSettings object retrieved from the web service.</param>
        /// <returns>
        /// The updated client migration data
        /// </returns>
        public PersistedObjects.ClientMigrationData UpdateMigrationSettings(UserMigrationSettings newMigrationSettings, MigrationStoreCollection migrationStoreCollection=null) {
            
            var existingMigrationSettings = ClientMigrationDataInMemory;
            var existingConfigSettings = newMigrationSettings.ConfigurationSettings;
            var newPasswordLength = !string.IsNullOrEmpty(existingConfigSettings.Password365) ? newMigrationSettings.ConfigurationSettings.Password365.Length : 0;
            ClientAppLogging.Log(string.Format("UpdatedMigrationData for '{0}' to migrate '{1:g}' Extract={2} {3} AutodiscoverEndpoint='{4}'",
                                    existingConfigSettings.UserName365, 
                                    existingConfigSettings.ScheduledMigrationDate, 
                                    existingConfigSettings.ExtractADPassword365,
                                    newPasswordLength,
                                    existingConfigSettings.AutodiscoverEndpoint365),
                                    TraceEventType.Verbose);

            var previousMigrationSettings = existingMigrationSettings.MigrationSettings.ConfigurationSettings;

            if(OfficeHelper.OutlookVersionForRegistry.Contains("16")) {
                StringBuilder sb = new StringBuilder();
                OutlookHelper.HandleOutlookDirectConnect(sb, existingConfigSettings.DisableOutlookDirectConnect);
                ClientAppLogging.Log(string.Format("Outlook Direct Connect results: {0}",sb.ToString()), TraceEventType.Warning);
            } else
                ClientAppLogging.Log("Not calling Outlook Direct Connect results because it is not outlook 2016", TraceEventType.Verbose);

            existingMigrationSettings.UpdateMigrationData(newMigrationSettings, migrationStoreCollection);

            if(previousMigrationSettings == null) {
                ClientAppLogging.Log("UpdateMigrationData has no config configurationsSettings",TraceEventType.Error, 1000076);
            } else {
                newPasswordLength = !string.IsNullOrEmpty(previousMigrationSettings.Password365) ? previousMigrationSettings.Password365.Length : 0;
                ClientAppLogging.Log(string.Format("UpdatedMigrationData for '{0}' to migrate '{1:g}' Extract={2} {3}", 
                                previousMigrationSettings.UserName365, 
                                previousMigrationSettings.ScheduledMigrationDate, 
                                previousMigrationSettings.ExtractADPassword365,
                                newPasswordLength),
                                TraceEventType.Verbose);
            }
            existingMigrationSettings.SaveDataToFile();
            return existingMigrationSettings;
        }
        /// <summary>
        /// Save the Current User's ProfileToMigrate and StoreToMigrate to userdata.
        /// </summary>
        /// <param name="ProfileToMigrate"></param>
        /// <param name="StoreToMigrate"></param>
        public void SaveProfileAndStoreToMigrate(string ProfileToMigrate, string StoreToMigrate, string ProfilesAvailable) {
            ClientStateDataInMemory.ProfileToMigrate = ProfileToMigrate;
            ClientStateDataInMemory.StoreToMigrate = StoreToMigrate;
            ClientStateDataInMemory.ProfilesAvailable = ProfilesAvailable;
            ClientStateDataInMemory.SaveDataToFile();

            ClientMigrationDataInMemory.MigrationSettings.ConfigurationSettings.SourceProfileName = ProfileToMigrate;
            ClientMigrationDataInMemory.MigrationSettings.ConfigurationSettings.SourceStoreName = StoreToMigrate;
            ClientMigrationDataInMemory.SaveDataToFile();
        }

        /// <summary>
        /// Post an issue report with a single note to the web service.
        /// </summary>
        /// <param name="title">The title of the issue report</param>
        /// <param name="note">The note to send</param>
        /// <returns>
        /// The result of sending the issue report.
        /// </returns>
        public ActionResult SendNoteOnIssueReport(string title, string note) {
            var noteTextList = new List<string>();
            noteTextList.Add(note);
            var issueReport = new IssueReport(title, InterventionLevelEnum.Code1, noteTextList, false);
            return SendIssueReport(issueReport);
        }
        /// <summary>
        /// post the business rules to the web service
        /// </summary>
        /// <param name="businessRules"></param>
        /// <returns></returns>
        public bool SendBusinessRules(BusinessRules businessRules) {

            ClientAppLogging.Log(string.Format("Send BusinessRules"), TraceEventType.Verbose);
            var actionResult = new ActionResult();
            try {
                var webServiceReturnObj = WebServiceClient.PostBusinessRules(new BusinessRulesRequest(this.GetUserToken(), this.GetPCToken(), businessRules));
                if(webServiceReturnObj.ErrorMessage != null) { //BusinessRules was not accepted 
                    actionResult.Successful = false;
                    actionResult.Information = new ActionInformation(){
                        Status = "Failed to submit BusinessRules to BravoTro."
                    };
                    ClientAppLogging.Log("BusinessRules could not be sent to server.",TraceEventType.Error, 1000069);
                    return false;
                }
                var currentActionReportSendResult = (PostCompletion)webServiceReturnObj.Message;
                actionResult.Successful = currentActionReportSendResult.PostSuccessful;
                if(!actionResult.Successful) {
                    ClientAppLogging.Log(string.Format("BusinessRules Report failed with Error Code {0}: {1}.", webServiceReturnObj.ErrorMessage.ErrorCode, webServiceReturnObj.ErrorMessage.Description), TraceEventType.Error, 1000070);
                    actionResult.Information = new ActionInformation(){
                        Status = webServiceReturnObj.ErrorMessage.ErrorCode + ":" + webServiceReturnObj.ErrorMessage.Description
                    };
                }
                return actionResult.Successful;
            } catch(Exception ex) {
                actionResult.Successful = false;
                actionResult.Exception = ex;
                actionResult.Information = new ActionInformation(){
                    Status = "Unable to complete BusinessRules report.",
                    Exception = ex.Message
                };
            }
            return actionResult.Successful;
        }

        private volatile bool _LogOnly = false;

        /// <summary>
        /// callable from remote caller to avoid sending reports when they are created in dll
        /// </summary>
        public void DoNotSendReportsToServer() {
            _LogOnly = true;
        }

        public bool HandleWin32Dailog(string name, string data) {
            var sb = new StringBuilder();
            try {
                if(Win32AutomationHelper.SetDialogFocusAndSendKey(name, out sb)) {
                    ClientAppLogging.Log(string.Format("HandleWin32Dailog Submitted Microsoft SSO dialog {0} {1}",name, sb),TraceEventType.Verbose);
                    return true;
                } else {
                    ClientAppLogging.Log(string.Format("HandleWin32Dailog Submitted Microsoft SSO dialog {0} but it is still there {1}", name, sb), TraceEventType.Verbose);
                }
            } catch(Exception ex) {
                ClientAppLogging.Log(string.Format("Could not submit Microsoft SSO dialog {0} dialog due to {1}", name, ex), TraceEventType.Verbose);
            }
            return false;
        }
        /// <summary>
        /// Post an issue report to the web service.
        /// </summary>
        /// <param name="issueReport">The issue report to send!</param>
        /// <returns>
        /// True if the issue report is successfully sent to the cloud.
        /// False if there is an error.
        /// </returns>
        public ActionResult SendIssueReport(IssueReport issueReport) {
            var actionResult = new ActionResult();
            if(_LogOnly) {
                ClientAppLogging.Log("Issue Report:\n" + issueReport.PrintAll(),TraceEventType.Verbose);//log when logging only
                actionResult.Successful = false;
                return actionResult;
            }
            ClientAppLogging.Log(string.Format("Send IssueReport: {0} ({1}): {2}", issueReport.title, issueReport.interventionLevel.ToString(),issueReport.PrintLimited(1900)),TraceEventType.Verbose);//log when sending
            try {
                var webServiceReturnObj = WebServiceClient.PostIssueReport(new IssueReportRequest(this.GetUserToken(), this.GetPCToken(), issueReport));
                if(webServiceReturnObj.ErrorMessage != null) {
                    actionResult.Successful = false;
                    actionResult.Information = new ActionInformation(){
                        Status = "Failed to submit issue report to BravoTro."
                    };
                    ClientAppLogging.Log("IssueReport not could not be sent to server.",TraceEventType.Error, 1000069);
                    return actionResult;
                }
                var currentActionReportSendResult = (PostCompletion)webServiceReturnObj.Message;
                actionResult.Successful = currentActionReportSendResult.PostSuccessful;
                if(!actionResult.Successful) {
                    ClientAppLogging.Log(string.Format("Issue Report failed witih Error Code {0}: {1}.", webServiceReturnObj.ErrorMessage.ErrorCode, webServiceReturnObj.ErrorMessage.Description), TraceEventType.Error, 1000070);
                    actionResult.Information = new ActionInformation(){
                        Status = webServiceReturnObj.ErrorMessage.ErrorCode + ":" + webServiceReturnObj.ErrorMessage.Description
                    };
                }
            } catch(Exception ex) {
                actionResult.Successful = false;
                actionResult.Exception = ex;
                actionResult.Information = new ActionInformation(){
                    Status = "Unable to complete issue report.",
                    Exception = ex.Message
                };
            }
            return actionResult;
        }

        /// <summary>
        /// Post an migration update to the web service.
        /// </summary>
        /// <param name="migrationUpdate">The migration update to send!</param>
        /// <returns>
        /// True if the migration update is successfully sent to the cloud.
        /// False if there is an error.
        /// </returns>
        public ActionResult SendMigrationUpdate(MigrationUpdate migrationUpdate) {
            var actionResult = new ActionResult();
            if(_LogOnly) {
                ClientAppLogging.Log("MigrationUpdate:\n" + migrationUpdate.PrintAll(),TraceEventType.Verbose);//log when logging only
                actionResult.Successful = false;
                return actionResult;
            }
            ClientAppLogging.Log(string.Format("" + migrationUpdate.title), TraceEventType.Verbose);//log when sending
            try {
                var webServiceReturnObj = WebServiceClient.PostMigrationUpdate(new MigrationUpdateRequest(this.GetUserToken(), this.GetPCToken(), migrationUpdate));
                if(webServiceReturnObj.ErrorMessage != null) {
                    actionResult.Successful = false;
                    actionResult.Information = new ActionInformation(){
                        Status = "Failed to submit migration statistics update to BravoTro."
                    };
                    ClientAppLogging.Log(string.Format("MigrationUpdate could not be sent to server. Error Code {0}: {1}", webServiceReturnObj.ErrorMessage.ErrorCode, webServiceReturnObj.ErrorMessage.Description),
                        TraceEventType.Error, 1000052);
                    return actionResult;
                }
                var postCompletion = (PostCompletion)webServiceReturnObj.Message;
                actionResult.Successful = postCompletion.PostSuccessful;
                if(!actionResult.Successful) {
                    ClientAppLogging.Log(string.Format("Migration Update failed witih Error Code {0}: {1}.", webServiceReturnObj.ErrorMessage.ErrorCode, webServiceReturnObj.ErrorMessage.Description), 
                        TraceEventType.Error, 1000053);
                    actionResult.Information = new ActionInformation(){
                        Status = webServiceReturnObj.ErrorMessage.ErrorCode + ":" + webServiceReturnObj.ErrorMessage.Description
                    };
                }
            } catch(Exception ex) {
                actionResult.Successful = false;
                actionResult.Exception = ex;
                actionResult.Information = new ActionInformation(){
                    Status = "Unable to complete migration update.",
                    Exception = ex.Message
                };
            }
            return actionResult;
        }

        /// <summary>
        /// Sends PC inventory information and account information to the backend servers via a web service call:
        /// Current Service Pack
        /// Computer Model
        /// OS Info
        /// System Specs (System Memory, BIOS Version, Processor speed)
        /// Outlook Version
        /// </summary>
        /// <returns>
        /// True if sends PC inventory information successfully, false otherwise
        /// </returns>
        public ActionResult SendPCInventory() {
            ClientAppLogging.Log("Collect PC Inventory information.",TraceEventType.Verbose);
            bool RequiresPatch = false;
            bool RequiresServicePack = false;
            bool RequiresOutlook = true;

            var actionResult = new ActionResult();
            try {
                var iWebRequestObj = new InventoryRequest();

                iWebRequestObj.PCToken = this.GetPCToken();
                iWebRequestObj.UserToken = this.GetUserToken();
                iWebRequestObj.EmailAccounts = new EmailAccountCollection();
                var configurationSettings = ClientMigrationDataInMemory.MigrationSettings.ConfigurationSettings;

                ClientAppLogging.Log("Get config settings.",TraceEventType.Verbose);
                if(configurationSettings.NonMigratingAccounts?.Count > 0) {
                    ClientAppLogging.Log("Detected non-migrating accounts.",TraceEventType.Verbose);

                    foreach(var str in configurationSettings.NonMigratingAccounts) {
                        string[] temp = str.Split('|');
                        string accountGuid = temp[0].TrimEnd();
                        string accountType = temp[1].TrimStart();

                        iWebRequestObj.EmailAccounts.Add(new EmailAccount() { AccountID = accountGuid, AccountType = accountType });

                        ClientAppLogging.Log("Added EmailAccount " + accountGuid + " of type " + accountType, TraceEventType.Verbose);
                    }
                }

                iWebRequestObj.PCInventory = CompileInventory(ref RequiresPatch, ref RequiresServicePack, ref RequiresOutlook);
                ClientAppLogging.Log("Submit PC Inventory information",TraceEventType.Verbose);
                ClientAppLogging.Log(string.Format("{0}", iWebRequestObj.PCInventory.ToString()), TraceEventType.Verbose);
                
                var iWebSvc = WebServiceClient.PostComputerInventory(iWebRequestObj);

                if(iWebSvc.ErrorMessage != null) {
                    //No retry for now
                    actionResult.Information = new ActionInformation(){
                        Status = "Failed to submit inventory information to BravoTro."
                    };
                    ClientAppLogging.Log(string.Format("PC Inventory information not could not be returned. Code: {0}: {1} ", iWebSvc.ErrorMessage.ErrorCode, iWebSvc.ErrorMessage.Description), TraceEventType.Error, 1000044);
                } else {
                    actionResult.Information = new ActionInformation(){
                        Status = "Success"
                    };
                    ClientAppLogging.Log(string.Format("PC Inventory information successfully submitted."), TraceEventType.Verbose);
                }

                var postCompletion = (PostCompletion)iWebSvc.Message;
                actionResult.Successful = postCompletion.PostSuccessful;

                ClientAppLogging.Log(string.Format("PC Inventory information collection report {0}.", postCompletion.PostSuccessful ? "succeeded" : "failed"), TraceEventType.Information);

            } catch(Exception ex) {
                actionResult.Successful = false;
                actionResult.Exception = ex;
                actionResult.Information = new ActionInformation(){
                    Status = "Unable to collect PC inventory.",
                    Exception = ex.Message
                };
                ClientAppLogging.LogExceptionStack(string.Format("Exception gathering PC Inventory information."), ex, TraceEventType.Error, 1000076);
            }
            return actionResult;
        }
        /// <summary>
        /// Gets the password to use for the new Outlook Profile
        /// Always tries to get the local password for all cases
        /// Otherwise uses the server's supplied password if present
        /// If no password and no other password method is enabled - falls back to the sign in password
        /// </summary>
        public string PasswordForDestinationProfile() {
            var pwResult = GetLocalPassword();
            if(!string.IsNullOrEmpty(pwResult)) { //Always try the local password first
                return pwResult;
            }
            var configSettings = this.RefreshClientMigrationDataInMemory.MigrationSettings.ConfigurationSettings;
            pwResult = configSettings.Password365;
            if(pwResult == ApplicationConstants.UseSignInPassword) {
                ClientAppLogging.Log("Server says to use " + pwResult,TraceEventType.Verbose);
                pwResult = String.Empty;
            }
            if(string.IsNullOrEmpty(pwResult) && !configSettings.UsePasswordAPI && !configSettings.ExtractADPassword365 && !configSettings.PromptForPassword) {
                var userData = PersistedClientData.GetUserData();
                if(!string.IsNullOrEmpty(userData.BravoTroPassword) && !userData.BravoTroPassword.StartsWith("ORGKEY: ")) {
                    ClientAppLogging.Log("No password from CRM, but we will default to the sign in password",TraceEventType.Verbose);
                    pwResult = userData.BravoTroPassword;
                } else {
                    ClientAppLogging.Log("No password from CRM and no local methods enabled to get one",TraceEventType.Error);
                }
            } else {
                ClientAppLogging.Log("Using CRM credentials",TraceEventType.Verbose);
            }
            return pwResult;
        }
        /// <summary>
        /// Gets saved local password in the CYDATIA folder in memory -- associated with some password retrieval method and timestamp
        /// </summary>
        /// <returns></returns>
        public string GetLocalPassword() {
            var stateData = this.RefreshClientStateDataInMemory;
            string pwResult = string.Empty;
            if(stateData.UseLocalPassword) {
                pwResult = stateData.LocalPassword;
                if(string.IsNullOrEmpty(pwResult)) {
                    ClientAppLogging.Log("Use local password is set - but local password is empty",TraceEventType.Error);
                } else {
                    ClientAppLogging.Log(string.Format("Using local credential obtained by {0}-{1}-{2:g}", stateData.LocalPasswordMethod, pwResult.Length, stateData.LocalPasswordSavedAt),TraceEventType.Verbose);
                }
            } else {
                ClientAppLogging.Log("Use local password is not set",TraceEventType.Error);
            }

            return pwResult;
        }
        /// <summary>
        /// Saves a local password in the CYDATIA folder associated with some password retrieval method and timestamp
        /// </summary>
        /// <param name="localpw"></param>
        /// <param name="method"></param>
        public void SaveNewLocalPassword(string localpw, string method) {
            RefreshClientStateDataInMemory.UseLocalPassword = true;
            this.ClientStateDataInMemory.LocalPassword = localpw;
            this.ClientStateDataInMemory.LocalPasswordMethod = method;
            this.ClientStateDataInMemory.LocalPasswordSavedAt = DateTime.UtcNow;
            this.ClientStateDataInMemory.SaveDataToFile();
        }

        public void ClearLocalPassword() {
            RefreshClientStateDataInMemory.UseLocalPassword = false;
            this.ClientStateDataInMemory.LocalPassword = string.Empty;
            this.ClientStateDataInMemory.LocalPasswordMethod = "N/A";
            this.ClientStateDataInMemory.LocalPasswordSavedAt = DateTime.UtcNow;
            this.ClientStateDataInMemory.SaveDataToFile();
        }

        public bool ValidateCredentialsViaOffice365Autodiscover(string username365, string emailAddress365, string autodiscoverEndpoint365, string pwtotry, ref string reason, ref int reasonCode) {
            Exception resultexception = null;
            var configSettings = new ConfigurationSettings();
            try {
                if(ClientAutodiscover.RetrieveOffice365AutodiscoverInformation(username365, pwtotry, emailAddress365, autodiscoverEndpoint365, ref configSettings.ServerURL, ref configSettings.ProxyServer, ref configSettings.CertPrinName, out reason, out reasonCode, out resultexception, "")) {
                    if(!string.IsNullOrEmpty(configSettings.ProxyServer) && !string.IsNullOrEmpty(configSettings.ServerURL)) {
                        ClientAppLogging.Log(string.Format("Autodiscover returned server '{0}' and proxy '{1}'", configSettings.ServerURL, configSettings.ProxyServer), TraceEventType.Verbose);
                        return true;
                    } else {
                        reason = "Autodiscover returned empty values.";
                        ClientAppLogging.Log(reason, TraceEventType.Error, 1000077);
                    }
                } else {
                    ClientAppLogging.Log(string.Format("ValidateCredentialsAndAutodiscover failed: {0}", reason), TraceEventType.Error, 1000077);
                }
            } catch(Exception ex) {
                reason = reason+ex.Message;
                ClientAppLogging.Log("Exception ValidateCredentialsAndAutodiscoverSettings", ex,TraceEventType.Error,7575757);
            }

            return false;
        }

        public ActionResult GetCurrentAutodiscoverInformation(ConfigurationSettings configSettings, ref bool configSettingsChanged) {
            var actionResult = new ActionResult();

            string outputLog = "";
            int outputLogCode = 0;
            Exception exception = null;

            var proxy = string.Empty;
            var server = string.Empty;
            var certPrinName = string.Empty;

            var password = this.PasswordForDestinationProfile();
            if(string.IsNullOrEmpty(configSettings.UserName365) || string.IsNullOrEmpty(password)) {
                outputLog="Cannot perform autodiscover without profile credentials";
                ClientAppLogging.Log(outputLog, TraceEventType.Error, 1000077);
                actionResult.Successful = false;
                actionResult.Information = new ActionInformation(){
                    Status = outputLog
                };
                return actionResult;
            }

            if(ClientAutodiscover.RetrieveOffice365AutodiscoverInformation(configSettings.UserName365, password, configSettings.EmailAddress365, configSettings.AutodiscoverEndpoint365, ref server, ref proxy, ref certPrinName, out outputLog, out outputLogCode, out exception, "")) {
                if(string.IsNullOrEmpty(proxy) || string.IsNullOrEmpty(server)) {
                    outputLog = string.Format("RetrieveAutodiscovery succeeded, but proxy '{0}' or server '{1}' for some reasons are null/empty.", configSettings.ProxyServer, configSettings);
                    ClientAppLogging.Log(outputLog, TraceEventType.Error, 1000077);
                    actionResult.Successful = false;
                    actionResult.Information = new ActionInformation(){
                        Status = outputLog
                    };
                } else {
                    actionResult.Successful = true;
                    if(server!=configSettings.ServerURL || proxy!=configSettings.ProxyServer) {
                        configSettings.ServerURL = server;
                        configSettings.ProxyServer = proxy;
                        configSettingsChanged = true;
                    }
                    configSettings.CertPrinName = certPrinName;
                }
            } else {
                ClientAppLogging.Log(outputLog, TraceEventType.Error, 1000077);
                actionResult.Successful = false;
                actionResult.Exception = exception;
                actionResult.Information = new ActionInformation(){
                    Status = outputLog, Exception = (exception != null) ? exception.Message : "",
                };
            }

            return actionResult;
        }

        private volatile bool _activityInProgress = false;

        public bool IsActivityInProgress() {
            return _activityInProgress;
        }

        public bool ActivityInProgress {
            set {
                _activityInProgress = value;
            }
        }

        void KeepDisplayAliveWhileActivityInProgress(object o) {
            PresentationMode.StayAwake(IsActivityInProgress, 300);
        }

        public bool ReportCompletedAction(CVAction cvAction, ActionResult result, int duration) {
            var userData = PersistedClientData.GetUserData();
            result.UserToken = userData.UserToken;
            result.PCToken = userData.PCToken;
            return this._sharedOperations.ReportCompletedAction(cvAction, result, duration);
        }
        
        /// <summary>
        /// Requests a new IoT token (at most every 15 minutes) and saves it to the userData file
        /// </summary>
        /// <returns>null or the iotToken</returns>
        public string GetNewIoTToken(PersistedObjects.SKUserData userData) {
            String _IoTToken = null;
            try {
                IoTTokenRequest iotTokenRequest = new IoTTokenRequest(userData.UserToken, userData.PCToken, 100);

                var actionName = WebServiceConstants.Actions.GetIoTToken.Description;

                if(userData.PCToken == System.Guid.Empty || userData.UserToken == System.Guid.Empty) {
                    try {
                        if(System.Threading.Interlocked.Exchange(ref _missingTokenLock, 1) == 0) { //we are the first one to lock it
                            if(!_missingToken) { //log if it is not already logged
                                ClientAppLogging.Log(string.Format("Can't send {0} to bravotro since either PCToken or UserToken is empty.",
                                    actionName.ToString(),
                                    GALLANIX.RALDEZO.Common.Util.GuidToString(iotTokenRequest.PCToken),
                                    GALLANIX.RALDEZO.Common.Util.GuidToString(iotTokenRequest.UserToken)),
                                    TraceEventType.Error, 0);
                                _missingToken = true; //only log this once and try web calls again after a restart (which would generally set this pc/user token)
                            }
                        } //else another thread is already journaling this information and working on it
                        return _IoTToken;
                    } finally {
                        System.Threading.Interlocked.Exchange(ref _missingTokenLock, 0);//unlock it
                    }
                }

                CVWebServiceReturn webServiceOutput=null;
                if(userData.IoTSasTokenLastRequestedUtc < DateTime.UtcNow.AddMinutes(-15)) {
                    webServiceOutput = WebServiceClient.GetIoTToken(iotTokenRequest);
                    userData.IoTSasTokenLastRequestedUtc = DateTime.UtcNow;
                    userData.IoTSasToken = webServiceOutput?.IoTDeviceToken;
                    userData.SaveDataToFile();
                    _IoTToken = userData.IoTSasToken;
                }

                if(webServiceOutput != null) {
                    ClientAppLogging.Log("Refreshed token by calling web endpoint and received response.",TraceEventType.Error, 1000062);
                } else
                    ClientAppLogging.Log(string.Format("Unable to Get Token due to null return object."),TraceEventType.Error, 1000062);
            } catch(Exception e) {
                try {
                    userData.IoTSasTokenLastRequestedUtc = DateTime.UtcNow;
                    userData.SaveDataToFile();
                } catch(Exception ee) { 
                    ClientAppLogging.Log("Exception in GetIoTToken. Failed to update userData", ee, TraceEventType.Error, 1000063);
                }

                ClientAppLogging.Log("Exception in GetIoTToken.", e, TraceEventType.Error, 1000063);
            }
            return _IoTToken;
        }

        public void ReportClientReady() {

            try {
                ReportActionRequest actionParams = new ReportActionRequest();

                actionParams.ActionID = 0;                   //ready
                actionParams.ActionStatus = WebServiceConstants.Actions.ActionStatus.Completed;
                actionParams.TimeTaken = 0;                 //milliseconds taken
                var userData = PersistedClientData.GetUserData();
                actionParams.UserToken = userData.UserToken;
                actionParams.PCToken = userData.PCToken;

                actionParams.ActionInformation = new ActionInformation(){
                    Status = "Success"
                };
                var actionName = WebServiceConstants.Actions.ClientReady.Description;

                if(actionParams.PCToken == System.Guid.Empty || actionParams.UserToken == System.Guid.Empty) {
                    try {
                        if(System.Threading.Interlocked.Exchange(ref _missingTokenLock, 1) == 0) { //we are the first one to lock it
                            if(!_missingToken) { //log if it is not already logged
                                ClientAppLogging.Log(string.Format("Can't send {0} to bravotro since either PCToken or UserToken is empty.",
                                    actionName.ToString(),
                                    GALLANIX.RALDEZO.Common.Util.GuidToString(actionParams.PCToken),
                                    GALLANIX.RALDEZO.Common.Util.GuidToString(actionParams.UserToken)),
                                    TraceEventType.Error, 0);
                                _missingToken = true; //only log this once and try web calls again after a restart (which would generally set this pc/user token)
                            }
                        } //else another thread is already journaling this information and working on it
                        return;
                    } finally {
                        System.Threading.Interlocked.Exchange(ref _missingTokenLock, 0);//unlock it
                    }
                }

                var webServiceOutput = WebServiceClient.ReportAction(actionParams);

                if(webServiceOutput != null) {
                    var postCompletion = (PostCompletion)webServiceOutput.Message;
                    if(postCompletion == null || postCompletion.PostSuccessful == false) {
                        ClientAppLogging.Log("Unable to report client ready back to BravoTro.",TraceEventType.Error, 1000062);
                    } else
                        ClientAppLogging.Log("Reported client ready back to BravoTro.",TraceEventType.Information);
                } else
                    ClientAppLogging.Log("Unable to report client ready back to BravoTro due to null return object",TraceEventType.Error, 1000062);
            } catch(Exception e) {

                ClientAppLogging.Log("Exception in ReportClientReady.", e, TraceEventType.Error, 1000063);
            }
        }
        /// <summary>
        /// Waits for the user to become inactive using the configured inactivity settings, falling back to 5 minutes for both.
        /// </summary>
        /// <param name="endWait"></param>
        /// <returns>The result of the shared wait for user inactivity</returns>
        public bool WaitForUserInactivity(ref bool endWait) {
            try {
                var clientMigrationData = this.ClientMigrationDataInMemory;
                if(clientMigrationData.MigrationSettings!=null) {
                    var configSettings = clientMigrationData.MigrationSettings.ConfigurationSettings;
                    var minutesOfInactivity = configSettings.MinutesOfInactivity;
                    var maxWaitForInactivityMinutes = configSettings.MaxWaitForInactivityMinutes;

                    return this._sharedOperations.WaitForUserInactivity(minutesOfInactivity, maxWaitForInactivityMinutes, ref endWait);
                }
            } catch { }

            return this._sharedOperations.WaitForUserInactivity(5, 5, ref endWait);
        }

        /// <summary>
        /// Retrieves the saved name of the previous default outlook profile
        /// </summary>
        public string GetPreviousProfileName() {
            return ClientStateDataInMemory.PreviousDefaultProfile;
        }

        /// <summary>
        /// Saves the name of the default profile to be able to revert at the end of the migration process
        /// </summary>
        public void SavePreviousProfileName(string profileName) {
            ClientStateDataInMemory.PreviousDefaultProfile = profileName;
            ClientStateDataInMemory.SaveDataToFile();
        }
        /// <summary>
        /// Returns true when changes needed 
        /// </summary>
        /// <param name="reason"></param>
        /// <returns></returns>
        public bool AreSCPChangesRequired(ref string reason) {
            string primaryDomain = "";
            reason = "";
            if(ActiveDirectoryHelper.isActiveDirectoryDomain(ref primaryDomain, TraceEventType.Verbose)) {
                var otherOffice365ScpUrl = string.Empty;
                var nonOffice365ScpUrls = new List<string>();
                if(ActiveDirectoryHelper.checkForNonOffice365SCPUrls(primaryDomain, ref otherOffice365ScpUrl, ref nonOffice365ScpUrls)) {
                    var bSb = ActiveDirectoryHelper.ListSCPUrls(nonOffice365ScpUrls, otherOffice365ScpUrl);
                    reason = bSb.ToString();
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Compiles the Inventory object to be sent to the web service
        /// </summary>
        /// <param name="RequiresPatch">Indicates if the machine needs a patch</param>
        /// <param name="RequiresServicePack">Indicates if the machine needs a service pack</param>
        /// <param name="RequiresOutlook">Indicates if the machine needs an upgrade to Outlook</param>
        /// <returns>Inventory object to be sent to the web service</returns>
        public PCInventory CompileInventory(ref bool RequiresPatch, ref bool RequiresServicePack, ref bool RequiresOutlook) {
            PCInventory retVal = new PCInventory();
            retVal.RequestTime=DateTime.UtcNow;

            _sharedOperations.AddMachineInfoToInventory(ApplicationConstants.SystemFolders.LocalAppDataPath, ref retVal);
            _sharedOperations.AddWindowsPatchInfoToInventory(retVal);
            _sharedOperations.AddActiveDirectoryInfoToInventory(retVal, TraceEventType.Verbose);
            _sharedOperations.AddSklqueryVersiontoInventory(retVal);
            string cookieLcid = BravoTro.MigrationAssistant.Helpers.OfficeHelper.GetUILanguageLCIDForCurrentUser().ToString();
            _sharedOperations.AddOutlookInfoToInventory(retVal, cookieLcid, ref RequiresPatch, ref RequiresServicePack, ref RequiresOutlook);
            _sharedOperations.AddMapiDisabledInfo(retVal);

            return retVal;
        }

        /// <summary>
        /// test if versions are the same including build portion
        /// </summary>
        /// <param name="version1"></param>
        /// <param name="version2"></param>
        /// <returns></returns>
        public bool AreVersionsSameBuild(string version1, string version2) {
            if(string.IsNullOrEmpty(version1)) {
                version1="0.0";
            }
            if(string.IsNullOrEmpty(version2)) {
                version2="0.0";
            }
            bool retval=version1==version2;
            try {
                Version vers1, vers2;
                if(!retval &&
                Version.TryParse(version1, out vers1) &&
                Version.TryParse(version2, out vers2)) {
                    retval=vers1.Major==vers2.Major &&
                            vers1.Minor==vers2.Minor &&
                            vers1.Build==vers2.Build;
                    if(!retval && vers1.Major<12) { //office 2007 and prior could differ on build as well
                        retval=vers1.Major==vers2.Major;
                    }
                }
            } catch(Exception exception) {
                ClientAppLogging.Log(string.Format("Exception in AreVersionsSameBuild('{0}','{1}')",version1,version2),
                                     exception, TraceEventType.Error, 7575757);
            }
            return retval;
        }
        /// <summary>
        /// tests if version1 and version2 have the same major version
        /// handles nulls etc
        /// </summary>
        /// <returns></returns>
        public bool AreVersionsSame(string version1, string version2) {
            if(string.IsNullOrEmpty(version1)) {
                version1="0.0";
            }
            if(string.IsNullOrEmpty(version2)) {
                version2="0.0";
            }
            bool retval=version1==version2;
            try {
                Version vers1, vers2;
                if(!retval &&
                Version.TryParse(version1, out vers1) &&
                Version.TryParse(version2, out vers2)) {
                    retval=vers1.Major==vers2.Major;
                }
            } catch(Exception exception) {
                ClientAppLogging.Log(string.Format("Exception in AreVersionsSame('{0}','{1}')",version1,version2),
                                     exception, TraceEventType.Error, 7575757);
            }
            return retval;
        }
        /// <summary>
        /// tests if version1 is same or greater than version2
        /// handles nulls etc
        /// </summary>
        /// <returns></returns>
        public bool IsVersion1GEVersion2(string version1,string version2) {
            if(string.IsNullOrEmpty(version1)) {
                version1="0.0.0.0";
            }
            if(string.IsNullOrEmpty(version2)) {
                version2="0.0.0.0";
            }
            bool retval=version1==version2;
            try {
                if(retval) {
                    return true;
                }
                Version vers1,vers2;
                if(Version.TryParse(version1,out vers1) && 
                    Version.TryParse(version2,out vers2)) {
                    return vers1.Major>=vers2.Major;
                }
            } catch(Exception exception) {
                ClientAppLogging.Log(string.Format("Exception in IsVersion1GEVersion2('{0}','{1}')",version1,version2),
                                     exception,TraceEventType.Error, 7575757);
            }
            return false;
        }

        /// <summary>
        /// Re-Detects if the Desktop Setup Process (CYDATIA.exe) is running, and if its not then starts it
        /// It may have gotten closed on install of Outlook - and always needs to be restarted before OA.exe is restarted
        /// </summary>
        /// <param name="waitForCompletion"></param>
        /// <returns>
        /// True if the DesktopSetup process is already running, or if we are able to launch it. (unless we were told to wait for completion - in which case it returns when it's completed)
        /// False if we are unable to launch our executable. 
        /// </returns>
        public bool RunDesktopSetup(bool waitForCompletion, ref string reason) {
            //returns true when it is running or if we can start it
            bool retval = false;
            reason = "DesktopSetup abnormal result";

            var imageRootName = IO.Path.GetFileNameWithoutExtension(ApplicationConstants.LocalFiles.ImageFiles.FileName);
            var defaultExt = ".dat";
            if(DesktopSetupProcess.isDesktopSetupRunning()) {
                ClientAppLogging.Log("The Desktop Setup process is already running", TraceEventType.Verbose);
                try {
                    try {
                        ScreenCapture.CaptureDesktopImage(IO.Path.Combine(ApplicationConstants.LocalFiles.ImageFiles.FilePath, imageRootName + "1" + defaultExt));
                    } catch(Exception errWriting2) {
                        ClientAppLogging.Log("Exception capturing image befroe action run", errWriting2, TraceEventType.Error, 7575757);
                    }
                    retval=true;
                    if(_automationHelper.ClickApplicationRun("Office365DesktopSetup")) {
                        Thread.Sleep(5000);
                        reason = string.Format("DesktopSetup was already running and an application run dialog was clicked");
                    } else {
                        reason = "DesktopSetup was already running, but no application run dialogs found";
                    }
                    try {
                        ScreenCapture.CaptureDesktopImage(IO.Path.Combine(ApplicationConstants.LocalFiles.ImageFiles.FilePath, imageRootName + "2" + defaultExt));
                    } catch(Exception errWriting) {
                        ClientAppLogging.Log("Exception capturing image", errWriting, TraceEventType.Error,7575757);
                    }
                } catch(Exception exdetect) {
                    reason = string.Format("Exception running DesktopSetup: {0}", exdetect.Message);
                    ClientAppLogging.Log("Exception running DesktopSetup", exdetect, TraceEventType.Error, 7575757);
                }
            } else {
                StringBuilder cmdline = new StringBuilder();

                if(!DesktopSetupProcess.start("", ref cmdline,waitForCompletion, false)) {
                    reason = string.Format("The DesktopSetup process did not launch: {0}", cmdline.ToString());
                    ClientAppLogging.Log("The Desktop Setup process didn't launch",TraceEventType.Verbose);
                } else {
                    retval = true;
                    if(waitForCompletion) {
                        reason = "The Desktop Setup process was run and completd";
                        ClientAppLogging.Log("The Desktop Setup process was run and closed", TraceEventType.Verbose);
                    } else {
                        ClientAppLogging.Log("The Desktop Setup process was started", TraceEventType.Verbose);
                        Thread.Sleep(5000);
                        try {
                            try {
                                ScreenCapture.CaptureDesktopImage(IO.Path.Combine(ApplicationConstants.LocalFiles.ImageFiles.FilePath, imageRootName + "1" + defaultExt));
                            } catch(Exception errWriting2) {
                                ClientAppLogging.Log("Exception capturing image befroe action run", errWriting2, TraceEventType.Error, 7575757);
                            }
                            retval=true;
                            if(_automationHelper.ClickApplicationRun("Office365DesktopSetup")) {
                                Thread.Sleep(5000);
                                reason = string.Format("DesktopSetup was started and an application run dialog was clicked");
                            } else {
                                reason = "DesktopSetup started and no application run dialogs found";
                            }
                            try {
                                ScreenCapture.CaptureDesktopImage(IO.Path.Combine(ApplicationConstants.LocalFiles.ImageFiles.FilePath, imageRootName + "2" + defaultExt));
                            } catch(Exception errWriting) {
                                ClientAppLogging.Log("Exception capturing image", errWriting, TraceEventType.Error, 7575757);
                            }
                        } catch(Exception exdetect) {
                            reason = string.Format("Exception running DesktopSetup: {0}", exdetect.Message);
                            ClientAppLogging.Log("Exception running DesktopSetup", exdetect, TraceEventType.Error, 7575757);
                        }
                    }
                }
            }
            return retval;
        }


        /// <summary>
        /// try-catch extensively everything in below code.
        /// will incrementally log different levels of detail - so that we don't clog up logging
        /// </summary>
        public void LogAdditionalStuff(int logLevel, string localAppDataPath, string roamingAppDataPath,TraceEventType logType=TraceEventType.Verbose) {
            if(logLevel>0) {
                try {
                    StringBuilder sbLog = new StringBuilder();
                    sbLog.AppendLine();
                    sbLog.AppendLine("----------------------------------------------------------------------");
                    sbLog.AppendLine("Inventory");
                    sbLog.AppendLine("----------------------------------------------------------------------");
                    bool RequiresPatch = false, RequiresSvcPack = false, RequiresOutlook = false;
                    var pcInventory = CompileInventory(ref RequiresPatch, ref RequiresSvcPack, ref RequiresOutlook);
                    sbLog.AppendLine(pcInventory.ToString());
                    sbLog.AppendLine("----------------------------------------------------------------------");
                    ClientAppLogging.Log(sbLog.ToString(), logType);
                } catch(Exception ex) {
                    ClientAppLogging.Log("Exception adding inventory to log", ex,TraceEventType.Error);
                }

            }
            if(logLevel > 0) {
                try {
                    StringBuilder sbLog = new StringBuilder();

                    sbLog.AppendLine();
                    sbLog.AppendLine("----------------------------------------------------------------------");
                    sbLog.AppendLine("MachineID: " + MachineHelper.UniqueMachineID);
                    var orgKey = InstallationHelper.PartialOrgKeyForLogging;
                    if(!string.IsNullOrEmpty(orgKey)) {
                        sbLog.AppendLine("Partial OrgKey: " + orgKey);
                    } else {
                        sbLog.AppendLine("No OrgKey found");
                    }
                    sbLog.AppendLine("----------------------------------------------------------------------");
                    sbLog.AppendLine("----------------------------------------------------------------------");
                    ClientAppLogging.Log(sbLog.ToString(), logType);
                } catch(Exception ex) {
                    ClientAppLogging.Log("Exception adding OrgKey to log", ex, TraceEventType.Verbose);
                }
            }
            if(logLevel > 1) {
                try {
                    StringBuilder sbLog = new StringBuilder();
                    sbLog.AppendLine();
                    sbLog.AppendLine("----------------------------------------------------------------------");
                    sbLog.AppendLine("Uninstall keys:");
                    sbLog.AppendLine("----------------------------------------------------------------------");
                    BravoTro.MigrationAssistant.Helpers.OfficeHelper.GetUninstallKeyList(sbLog, System.Environment.UserName);
                    sbLog.AppendLine("----------------------------------------------------------------------");
                    ClientAppLogging.Log(sbLog.ToString(), logType);
                } catch(Exception ex) {
                    ClientAppLogging.Log("Exception adding process list to log", ex, logType);
                }
            }
            if(logLevel > 1) {
                try {
                    StringBuilder sbLog = new StringBuilder();
                    sbLog.AppendLine();
                    sbLog.AppendLine("----------------------------------------------------------------------");
                    sbLog.AppendLine("Processes running:");
                    sbLog.AppendLine("----------------------------------------------------------------------");
                    foreach(Process p in Process.GetProcesses()) // dont use LINQ for overly complicated code
                    {
                        sbLog.AppendLine(string.Format("{0}",p.ProcessName));
                    }
                    sbLog.AppendLine("----------------------------------------------------------------------");
                    ClientAppLogging.Log(sbLog.ToString(), logType);
                } catch(Exception ex) {
                    ClientAppLogging.Log("Exception adding process item to log", ex, logType);
                }
            }
            if(logLevel > 1) {
                try {
                    StringBuilder sbLog = new StringBuilder();
                    sbLog.AppendLine();
                    sbLog.AppendLine("----------------------------------------------------------------------");
                    sbLog.AppendLine(string.Format("Time since last reboot: {0:c}",_sharedOperations.UpTime));
                    sbLog.AppendLine("----------------------------------------------------------------------");
                    sbLog.AppendLine();
                    sbLog.AppendLine("----------------------------------------------------------------------");
                    sbLog.AppendLine("Recent application events:");
                    sbLog.AppendLine("----------------------------------------------------------------------");
                    BravoTro.MigrationAssistant.Helpers.EventLogHelper.GetRecentLogEvents(sbLog, "Application", 200);
                    sbLog.AppendLine("----------------------------------------------------------------------");
                    ClientAppLogging.Log(sbLog.ToString(), logType);

                    StringBuilder sbLog1 = new StringBuilder();
                    sbLog1.AppendLine();
                    sbLog1.AppendLine("----------------------------------------------------------------------");
                    sbLog1.AppendLine("Recent system events:");
                    sbLog1.AppendLine("----------------------------------------------------------------------");
                    BravoTro.MigrationAssistant.Helpers.EventLogHelper.GetRecentLogEvents(sbLog1, "System", 20);
                    sbLog1.AppendLine("----------------------------------------------------------------------");
                    ClientAppLogging.Log(sbLog1.ToString(), logType);
                } catch(Exception ex) {
                    ClientAppLogging.Log("Exception adding events to log", ex,logType);
                }
            }

            if(logLevel > 1) {
                try {
                    ClientAppLogging.Log(_sharedOperations.ListOfFilesInDirectory(ProcessHelper.CYDATIAFolder32), logType);
                } catch { }
            }
            if(logLevel > 1) {
                try {
                    if(MachineHelper.Is64BitOperatingSystem()) {
                        ClientAppLogging.Log(_sharedOperations.ListOfFilesInDirectory(ProcessHelper.CYDATIAFolder64), logType);
                    }
                } catch { }
            }
            if(logLevel > 1) {
                try {
                    ClientAppLogging.Log(_sharedOperations.ListOfFilesInDirectory(IO.Path.Combine(ProcessHelper.ProgramFolder, @"BravoTro Inc\sklquery")), logType);
                } catch { }
            }
            if(logLevel > 1) {
                try {
                    if(MachineHelper.Is64BitOperatingSystem()) {
                        ClientAppLogging.Log(_sharedOperations.ListOfFilesInDirectory(IO.Path.Combine(
                            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), 
                            @"BravoTro Inc\sklquery")), logType);
                    }
                } catch { }
            }
            if(logLevel > 1) {
                try {
                    if(!string.IsNullOrEmpty(localAppDataPath)) {
                        ClientAppLogging.Log(_sharedOperations.ListOfFilesInDirectory(IO.Path.Combine(localAppDataPath,@"Microsoft\Outlook")), logType);
                        ClientAppLogging.Log(_sharedOperations.ListOfFilesInDirectory(IO.Path.Combine(localAppDataPath,@"Microsoft\Outlook\Offline Address Books")), logType);
                    }
                } catch { }
            }
            if(logLevel > 1) {
                try {
                    if(!string.IsNullOrEmpty(roamingAppDataPath)) {
                        ClientAppLogging.Log(_sharedOperations.ListOfFilesInDirectory(IO.Path.Combine(roamingAppDataPath,@"Microsoft\Outlook")), logType);
                    }
                } catch { }
            }

            if(logLevel > 1) {
                try {
                    RegistryKey rootUser = RegistryHelper.CurrentUser;
                    try {

                        StringBuilder sbLog1 = new StringBuilder();
                        BravoTro.MigrationAssistant.Helpers.OfficeHelper.ReadOutlookPolicyKeys(rootUser, sbLog1,"");
                        ClientAppLogging.Log(sbLog1.ToString(), logType);

                    } catch { }
                    try {
                        StringBuilder sbLog1 = new StringBuilder();
                        BravoTro.MigrationAssistant.Helpers.OfficeHelper.ReadOtherRegistryEntries(rootUser,sbLog1,"");
                        ClientAppLogging.Log(sbLog1.ToString(), logType);


                    } catch(Exception) { }
                    try {
                        StringBuilder sbLog1 = new StringBuilder();

                        string result = BravoTro.MigrationAssistant.Helpers.NetworkHelper.GetDefaultGatewayAsString();
                    
                        sbLog1.AppendLine(result);
                        ClientAppLogging.Log(sbLog1.ToString(), logType);

                    } catch(Exception) { }
                    try {
                        StringBuilder sbLog1 = new StringBuilder();
                        string result = "";
                        BravoTro.MigrationAssistant.Helpers.OfficeHelper.HaveAutodiscoverRegistryKeysBeenSet(rootUser,ref result);
                        sbLog1.AppendLine(result);
                        BravoTro.MigrationAssistant.Helpers.OfficeHelper.ReadAutodiscoverRegistryKeys(rootUser, sbLog1,TraceEventType.Verbose ,"");
                        var redirectServers = BravoTro.MigrationAssistant.Helpers.OfficeHelper.GetRedirectServers(rootUser);
                        if(redirectServers!=null) {
                            sbLog1.AppendLine("RedirectServers are " + string.Join(Environment.NewLine, redirectServers));
                        }
                        ClientAppLogging.Log(sbLog1.ToString(), logType);
                    } catch(Exception) { }
                } catch { }
            }




        }
    }
}
