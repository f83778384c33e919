using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using BravoTro.MigrationAssistant.ClientFramework;
using BravoTro.MigrationAssistant.Common;
using BravoTro.MigrationAssistant.Helpers;
using BravoTro.MigrationAssistant.Helpers.Logging;
using BravoTro.MigrationAssistant.WebServiceObjects;

namespace MigrationEngine
{
    public partial class RedemptionEngine : IMigrationEngine, IProgressReporter
    {
        /// <summary>
        /// Helper method to access values from the provider ProfSect
        /// </summary>
        private static object GetProviderValue(ProfMan.IProvider provider, Redemption.MAPITags mapiTag)
        {
            // Callers get a marker instead of an exception: the string "null" when the property is
            // absent, and "-" when reading the profile section throws. Both are strings, so a
            // caller has to tell them apart from real values.
            try
            {
                ProfMan.ProfSect profSect = provider.ProfSect;
                var value = profSect[(int)mapiTag];

                if (value != null)
                {
                    return value;
                }
                else
                {
                    return "null";
                }
            }
            catch (Exception ex)
            {
                return "-";
            }
        }
        /// <summary>
        /// attempt to initialize ProfManClassType
        /// </summary>
        private static void InitializeProfManClassType()
        {
            // access and toss away
            var foo = ProfManClassType;
        }

        /// <summary>
        /// is ProfManClassType initialized already
        /// </summary>
        private static Boolean IsInitializeProfManClassType
        {
            get { return !(_ProfManClassType == null); }
        }

        /// <summary>
        /// reset ProfManClassType - remove any memory of it
        /// </summary>
        private static void ResetProfManClassType()
        {
            _ProfManClassType = null;
        }
        /// <summary>
        /// A lazy loader for ProfMan's class type.
        /// </summary>
        private static Type ProfManClassType
        {
            get
            {
                // The resolved Type is cached for the life of the process; ResetProfManClassType
                // is the only way to force it to resolve again.
                if (_ProfManClassType == null)
                {
                    ClientAppLogging.Log($"Get ClassType of ProfMan.Profiles");
                    // The class of the ProgID "ProfMan.Profiles"; a missing registration shows up as
                    // an exception when it is created, which the callers catch and retry.
                    _ProfManClassType = typeof(ProfMan.Profiles);
                    ClientAppLogging.Log($"ClassType of ProfMan.Profiles = {(_ProfManClassType == null ? "" : _ProfManClassType.ToString())}");
                }

                return _ProfManClassType;
            }
        }
        private ProfMan.Profiles GetProfManProfiles()
        {
            try
            {
                return ProfManProfiles;
            }
            catch (COMException e)
            {
                try
                {
                    // Reading the registry is only for diagnostics; any failure here is logged and
                    // the original COMException is still rethrown below.
                    var value = RegistryHelper.ProfManKeyValue; //gets the key value for "ProfMan.Profiles"
                    if (value != null)
                    {
                        ClientAppLogging.Log($"COMException in ProfManProfiles. Class registry: {value}.", e, TraceEventType.Error, 2000379);
                    }
                    else
                    {
                        ClientAppLogging.Log($"COMException in ProfManProfiles. Class not found in registry.", e, TraceEventType.Error, 2000379);
                    }

                }
                catch
                {
                    ClientAppLogging.Log($"COMException in ProfManProfiles. Can't determine if Class is in registry.", e, TraceEventType.Error, 2000379);
                }

                // "throw e" resets the stack trace to this line, so the logged exception above is
                // the only record of where activation first failed.
                throw e;

            }
            catch (Exception e)
            {
                ClientAppLogging.Log($"Exception in GetProfManProfilesRaw.", e, TraceEventType.Error, 2000379);
                throw e;

            }
        }
        /// <summary>
        /// Rebuild and register dll's if needed.
        /// </summary>
        private void RegisterRedemptionDLLs()
        {
            try
            {
                var appLocation = Path.GetDirectoryName(ProcessHelper.ApplicationLocation);
                var is64Bit = (IntPtr.Size == 8);

                // IntPtr.Size is 8 only in a 64-bit process. The modules of the other bitness are
                // unregistered first and then this process's bitness is registered, so the ProgID
                // points at modules this process can load.
                if (is64Bit)
                {
                    //Unregister 32-bit DLL's
                    ClientAppLogging.Log($"Unregister 32-bit DLLs", TraceEventType.Verbose);
                    // The unregister calls here use full paths under the application folder, while
                    // the register calls below pass bare file names, because Path.Combine with one
                    // argument returns the name unchanged.
                    _clientOperations.RegisterDLL(Path.Combine(appLocation, "ProfMan.DLL"), true);
                    _clientOperations.RegisterDLL(Path.Combine(appLocation, "Redemption.DLL"), true);

                    //Register 64-bit DLL's
                    ClientAppLogging.Log($"Register 64-bit DLLs", TraceEventType.Verbose);
                    _clientOperations.RegisterDLL(Path.Combine("ProfMan64.DLL"), false);
                    _clientOperations.RegisterDLL(Path.Combine("Redemption64.DLL"), false);
                }
                else
                {
                    //Unregister 64-bit DLL's
                    ClientAppLogging.Log($"Unregister 64-bit DLLs", TraceEventType.Verbose);
                    _clientOperations.RegisterDLL(Path.Combine("ProfMan64.DLL"), true);
                    _clientOperations.RegisterDLL(Path.Combine("Redemption64.DLL"), true);

                    //Register 32-bit DLL's
                    ClientAppLogging.Log($"Register 32-bit DLLs", TraceEventType.Verbose);
                    _clientOperations.RegisterDLL(Path.Combine("ProfMan.DLL"), false);
                    _clientOperations.RegisterDLL(Path.Combine("Redemption.DLL"), false);
                }
            }
            catch (Exception exx)
            {
                // Registration failures are logged and swallowed so that the caller still makes
                // its retry, and that retry reports the real activation error.
                ClientAppLogging.Log($"Failed to register dlls.", exx, TraceEventType.Error, 2000379);
            }

        }

        /// <summary>
        /// Lazy loader for obtaining profman's profiles collection.  
        /// As a side effect it will throw an exception if the collection can't be obtained.
        /// </summary>
        private ProfMan.Profiles ProfManProfiles
        {
            get
            {
                // A new Profiles instance is created on every read, and the field is overwritten
                // each time, so callers that hold an older collection keep using their own copy.
                _Profiles = ProfManProfilesInstance();
                if (_Profiles == null)
                {
                    ClientAppLogging.Log($"Failed to open profile collection.", TraceEventType.Error, 2000373);
                    throw new Exception("Failed to open profiles collection.");
                }

                return _Profiles;
            }
        }

        private ProfMan.Profiles ProfManProfilesTemp
        {
            get
            {
                var _Profiles = ProfManProfilesInstance();
                return _Profiles;
            }
        }
        /// <summary>
        /// Creates an instance of ProfMan.Profiles, by manual activation of the COM type.
        /// Why? Because ProfMan.Profiles/COM will typically select the lower of 32 and 64 bit modules installed.  
        /// This method is used to accomplish a manual activation of the class to take advantage of COM's fallback functionality to
        /// load the higher bit version if it is available.  
        /// </summary>
        /// <returns>An activated instance of ProfMan.Profiles or null</returns>
        private ProfMan.Profiles ProfManProfilesInstance()
        {
            try
            {
                return ProfManProfilesRaw();
            }
            catch (COMException cex)
            {
                // The message reads the cached field rather than ProfManClassType, so building it
                // does not trigger the lazy lookup before the reset and re-registration run.
                ClientAppLogging.Log($"Exception in ProfManProfilesInstance. COMException. Re-register DLLs and try again. ClassType: '{_ProfManClassType}'", cex, TraceEventType.Error, 2000373);
                // The cached class type is cleared before re-registering so that the retry below
                // resolves the ProgID again and picks up whatever the registration just wrote,
                // instead of reusing a stale Type.
                ResetProfManClassType();
                RegisterRedemptionDLLs();
                // This is the only retry; if the second activation also throws, the exception goes
                // to the caller, where GetProfManProfiles logs it and throws it again.
                return ProfManProfilesRaw();
            }
            catch (InvalidComObjectException icex)
            {
                ClientAppLogging.Log($"Exception in ProfManProfilesInstance. InvalidComObjectException. Re-register DLLs and try again. ClassType: '{ProfManClassType}'", icex, TraceEventType.Error, 2000373);
                ResetProfManClassType();
                RegisterRedemptionDLLs();
                return ProfManProfilesRaw();
            }
            catch (TypeLoadException tlex)
            {
                ClientAppLogging.Log($"Exception in ProfManProfilesInstance. TypeLoadException. Re-register DLLs and try again. ClassType: '{ProfManClassType}'", tlex, TraceEventType.Error, 2000373);
                ResetProfManClassType();
                RegisterRedemptionDLLs();
                return ProfManProfilesRaw();
            }
            catch (Exception e)
            {
                ClientAppLogging.Log("Exception in ProfManProfilesInstance. Unexpected Type. Re-register DLLs and try again.", e, TraceEventType.Error, 2000373);
                ResetProfManClassType();
                RegisterRedemptionDLLs();
                return ProfManProfilesRaw();
            }
        }

        private static ProfMan.Profiles ProfManProfilesRaw()
        {
            // The call to create profiles has been known to throw these exceptions all of which are caught:
            // System.Runtime.InteropServices.COMException: Retrieving the COM class factory for component with CLSID {FC42F71D-531D-425F-902B-BD2DAF959D91} failed due to the following error: 8007007e The specified module could not be found. (Exception from HRESULT: 0x8007007E).
            // System.Runtime.InteropServices.InvalidComObjectException: COM object that has been separated from its underlying RCW cannot be used.
            // System.TypeLoadException: Inconsistent specification of inheritance between type 'Redemption.RDOFolderClass' and its parent.
            ProfMan.Profiles _Profiles = (ProfMan.Profiles)Activator.CreateInstance(ProfManClassType);
            // CreateInstance on the ProfMan class type is not expected to return null, so
            // this throws COMException to make any such case take the same re-register-and-retry
            // path in ProfManProfilesInstance as a failed activation.
            if (_Profiles == null)
            {
                // This is a bad exception to throw, but this code path hasn't been known to occur yet.  If noted in the logs, solutions would need to be revisited.
                throw new COMException("(ProfMan.Profiles)Activator.CreateInstance(ProfManClassType) returned null");
            }
            ClientAppLogging.Log($"Created ProfMan.Profiles instance containing {_Profiles.Count} profiles");
            return _Profiles;
        }
        #region PST Copy and Create
        /// <summary>
        /// Copy a PST to a new location
        /// </summary>
        public bool CopyPST(string sourcePSTPath, string destPSTPath)
        {
            bool pstCopied = false;
            try
            {
                File.Copy(sourcePSTPath, destPSTPath);
                pstCopied = true;
            }
            catch (Exception e)
            {
                ClientAppLogging.Log($"Exception copying a PST from {sourcePSTPath} to {destPSTPath}", e, TraceEventType.Error, 2000483);
            }

            return pstCopied;
        }

        /// <summary>
        /// Create a new PST using redemption
        /// </summary>
        private Redemption.RDOPstStore CreateNewPST(Redemption.RDOSession session, string PSTPath, int type, string name)
        {
            Redemption.RDOPstStore newPST = null;
            try
            {
                newPST = session.Stores.AddPSTStore(PSTPath, type, name);
            }
            catch (Exception e)
            {
                ClientAppLogging.Log($"Exception creating a new PST at the path {PSTPath}", e, TraceEventType.Error, 2000482);
            }

            return newPST;
        }

        #endregion

        #region Public Profile methods
        /// <summary>
        /// Create a new Exchange profile redemption style
        /// </summary>
        /// <param name="newProfileName">Profile name</param>
        public bool CreateProfile(string newProfileName, string userName, string destpw, string emailAddress, string server, string proxy, string certPrinName,
            bool serverIsConnectionPoint, bool cacheModeOff, string sourceProfileName, out string reason, bool automationIsAlreadyStarted = false)
        {
            var success = false;
            reason = "ProfileCreation";

            UpdateProgress(BravoTro.MigrationAssistant.Common.Properties.Resources.UpdateProgress_Creating_new_connection_to_Office_365_The_program_will_enter_your_Office_365_credentials_so_you_dont_have_to,
                0.5, 1, TOTAL_NUMBER_OF_MIGRATION_TASKS, false, false);
            ClientAppLogging.Log($"Profile creation data. User: {userName} Server: {server} Proxy: {proxy} EmailAddress: {emailAddress} CacheMode: {(cacheModeOff ? "Off" : "On")} CertPrinName: {certPrinName}",
                        TraceEventType.Verbose);

            // Only a version string starting with "16" takes the 2016 path, which also signs in
            // once through OpenNewProfile; every other version is configured without signing in.
            var is16 = GetOutlookVersionThroughRedemption().StartsWith("16");


            bool weStartedAutomation = false;
            // When the caller already runs automation, this method neither starts it nor stops it
            // in finally, so ownership stays with whoever started it.
            if (!automationIsAlreadyStarted)
            {
                //Preemptively turn on automation (to click away warning dialogs about unable to verify security certificate) until after account is configured
                StartWindowsAutomationLoop(false);
                weStartedAutomation = true;

            }
            ProfMan.Profile targetProfile = null;
            try
            {
                ClientAppLogging.Log($"Create new profile for Office 365 named '{newProfileName}' if it doesn't exist");

                var profileCollection = GetProfManProfiles();


                // In order to have a unique profile name, we first remove any existing profiles with that name.
                var profileReason = string.Empty;
                // Any profile with the target name is deleted first, so the later copy or Add does
                // not clash with a stale, unvalidated profile.
                var existingNamedProfile = this.FindProfileByName(profileCollection, newProfileName, out profileReason);
                if (existingNamedProfile != null)
                {
                    UpdateProgress(string.Format(BravoTro.MigrationAssistant.Common.Properties.Resources.UpdateProgress_Removing_unvalidated_existing_profile_0, existingNamedProfile.Name), 0.4, 1, TOTAL_NUMBER_OF_MIGRATION_TASKS, false, false);
                    DeleteExistingProfile(existingNamedProfile);
                    SafeReleaseComObject(existingNamedProfile);
                }


                // we need to copy the profile and use it instead of creating a new one.
                // if there wasn't an existing profile with the name of the newProfileName, the original profile
                // will get copied into the newProfileName profile. if there was, then we got what we need.
                if (newProfileName.Contains("_copy_"))
                {
                    if (string.IsNullOrEmpty(sourceProfileName))
                    {
                        ClientAppLogging.Log($"The source profile name is null, so we're unable to copy it to new profile", TraceEventType.Warning);
                    }
                    else
                    {
                        var sourceProfileStatus = "";
                        var outlookProfile = FindProfileByName(profileCollection, sourceProfileName, out sourceProfileStatus);
                        ClientAppLogging.Log($"Copy source profile '{sourceProfileName}' to new profile '{newProfileName}'");
                        if (outlookProfile != null)
                        {
                            try
                            {
                                targetProfile = outlookProfile.Copy(newProfileName);
                                ClientAppLogging.Log($"Copied source profile '{sourceProfileName}' to new profile '{newProfileName}'");
                                if (targetProfile != null)
                                {
                                    ClientAppLogging.Log($"'Repair' new profile copy '{newProfileName}'");
                                    // The final true puts ConfigureProfile into repair mode,
                                    // because the copied profile already has services that need to
                                    // be changed rather than built.
                                    ConfigureProfile(targetProfile, newProfileName, userName, emailAddress, server, proxy, certPrinName,
                                        is16, serverIsConnectionPoint, !cacheModeOff, true);
                                }
                            }
                            catch (Exception e)
                            {
                                ClientAppLogging.Log($"Exception when copying source profile '{sourceProfileName}' to new profile '{newProfileName}'", e, TraceEventType.Error, 7575757);
                            }
                        }
                        else
                        {
                            ClientAppLogging.Log($"Could not find source profile '{sourceProfileName}' to copy to new profile", TraceEventType.Verbose);
                        }
                    }
                }

                if (targetProfile == null)
                {
                    UpdateProgress(string.Format(BravoTro.MigrationAssistant.Common.Properties.Resources.UpdateProgress_Creating_new_profile_0, newProfileName), 0.4, 1, TOTAL_NUMBER_OF_MIGRATION_TASKS, false, false);
                    try
                    {
                        targetProfile = profileCollection.Add(newProfileName, false);
                    }
                    catch (ArgumentException aex)
                    {
                        // This happens when the profile exists on the machine and the caller isn't part of the local administrator group.
                        profileCollection = GetProfManProfiles();
                        // The reason out parameter is overwritten with the lookup status here; if
                        // the profile is found, the branches below replace it again.
                        targetProfile = FindProfileByName(profileCollection, newProfileName, out reason);
                        if (targetProfile == null)
                        {
                            var message = $"Exception adding the new office 365 Outlook profile '{newProfileName}'. User may be not have required permissions.";
                            reason = message;
                            ClientAppLogging.Log(message, aex, TraceEventType.Error, 757575);
                            throw new Exception(message, aex);
                        }
                        else
                        {
                            if (SafeIsProfileDefault(targetProfile) == true)
                            {
                                reason = "Exception adding the new office 365 Outlook profile because it apparently already exists and is the default.";
                                ClientAppLogging.Log(reason, aex, TraceEventType.Error, 757575);
                            }
                            else
                            {
                                reason = "Exception adding the new office 365 Outlook profile because it apparently already exists, but was missed earlier in this method.";
                                ClientAppLogging.Log(reason, aex, TraceEventType.Error, 757575);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        var message = $"Exception adding the new office 365 Outlook profile '{newProfileName}'. Try again with new profiles object.";
                        ClientAppLogging.Log(message, e, TraceEventType.Error, 757575);
                        // A System.Runtime.InteropServices.COMException with message "The operation failed. (Exception from HRESULT: 0x80040111)" has been known to occur when using an old profiles object to call add. .
                        profileCollection = GetProfManProfiles();
                        targetProfile = profileCollection.Add(newProfileName, false);
                        System.Threading.Thread.Sleep(200);

                        ClientAppLogging.Log($"Added profile '{targetProfile.Name}'", TraceEventType.Verbose);
                    }

                    ClientAppLogging.Log($"Profile '{newProfileName}' will be configured to be cachemode: {(cacheModeOff ? "Off" : "On")}", TraceEventType.Verbose);

                    ConfigureProfile(targetProfile, newProfileName, userName, emailAddress, server, proxy, certPrinName,
                        is16, serverIsConnectionPoint, !cacheModeOff);

                    UpdateProgress(BravoTro.MigrationAssistant.Common.Properties.Resources.UpdateProgress_Completed_profile_and_connection_setup_for_Office_365_O365, 1, 1, TOTAL_NUMBER_OF_MIGRATION_TASKS, false, false);
                }

                ClientAppLogging.Log($"Office 365 Outlook profile '{newProfileName}' is provisioned and ready", TraceEventType.Verbose);
                success = true;
            }
            catch (Exception ex)
            {
                //Check if exception from profile creation follows some special cases:
                ClientAppLogging.Log($"Exception provisioning the new office 365 Outlook profile.", ex, TraceEventType.Error, 757575);

                if (ex.InnerException != null)
                {
                    ClientAppLogging.Log($"Error while creating the Office 365 profile {newProfileName} for {userName} ({emailAddress}). {ex.Message}. ",
                           ex.InnerException, TraceEventType.Error, 2000441);
                }
                else
                {
                    ClientAppLogging.Log($"Error while creating the Office 365 profile {newProfileName} for {userName} ({emailAddress}).", ex, TraceEventType.Error, 2000442);
                }

                // On any failure, a profile that was copied or added by this call is deleted, so a
                // half-configured profile is not left behind under the new name.
                if (targetProfile != null)
                {
                    this.DeleteExistingProfile(targetProfile);
                }

                reason = "Failure to create profile due to exception: " + ex.ToString();
                if (ex.InnerException != null)
                {
                    // When there is an inner exception, the full ex.ToString() is appended a
                    // second time; the specific checks below replace the whole reason when they
                    // match.
                    reason += ex.ToString();
                }

                // These matches test message text, so they only work while the underlying
                // libraries keep these substrings in their messages.
                if (ex.Message.Contains("cancelled"))
                {
                    reason = "Failure to create profile due to repeated credentials dialogs which were cancelled resulting in MAPI_E_NETWORK_ERROR." +
                        " This can be caused by invalid Office 365 credentials, missing Office patches, " +
                        "or network issues.";
                }
                else
                {
                    if (ex.InnerException != null && ex.InnerException.Message.Contains("MAPI_E_NETWORK_ERROR"))
                    {
                        reason = "Failure to create profile due to exception MAPI_E_NETWORK_ERROR. This can be caused by missing Office patches, network issues, or a locked screen.";
                        // After a network error, the DNS entries for the proxy are written to the
                        // log to help diagnose it.
                        var str = _sharedOperations.ListDNSHostEntries(proxy);
                        ClientAppLogging.Log(str, TraceEventType.Verbose);
                    }
                    else
                    {
                        if (ex.InnerException != null && ex.InnerException.Message.Contains("WSAECONNRESET"))
                        {
                            reason = "Profile creation error due to WSAECONNRESET Connection reset";
                        }
                        else
                        {
                            if (ex.InnerException != null && ex.InnerException.Message.Contains("MAPI_E_AMBIGUOUS_RECIP"))
                            {
                                reason = "Profile creation failed due to MAPI_E_AMBIGUOUS_RECIP";
                            }
                        }

                    }
                }
            }
            finally
            {
                // Automation is stopped in finally so that it ends whether provisioning succeeds
                // or throws, but only when this call started it.
                if (weStartedAutomation)
                {
                    StopWindowsAutomationLoop(true);
                    weStartedAutomation = false;
                }
            }

            return success;
        }
        #endregion

        private void LogOSTPath(string userName, string profilepw)
        {
            /*
            * Grab OST path
            */
            try
            {
                var ostPath = GetDefaultOSTPathOnProfile(userName, profilepw);

                // The path is only sorted for logging: under "appdata" is expected, and a path
                // containing "progra" is flagged as a bad location. A null path throws here and is
                // logged by the catch.
                if (ostPath.ToLower().Contains("appdata"))
                {
                    ClientAppLogging.Log($"New Exchange Profile Ost file path is at '{ostPath}'", TraceEventType.Information);
                }
                else
                {
                    if (ostPath.ToLower().Contains("progra"))
                    {
                        ClientAppLogging.Log($"The new Outlook profile was created in a bad location '{ostPath}'.", TraceEventType.Warning);
                    }
                    else
                    {
                        ClientAppLogging.Log($"***INTERESTING*** New Exchange Profile Ost file path is at '{ostPath}'", TraceEventType.Warning);
                    }
                }
            }
            catch (Exception e)
            {
                ClientAppLogging.Log("Unable to log new profile location.", e, TraceEventType.Error, 2000449);
            }
        }


        #region Profile Helpers
        /// <summary>
        /// Find the Exchange service
        /// </summary>
        static ProfMan.Service FindServiceByName(ProfMan.Profile destinationProfile, string serviceName)
        {
            ProfMan.Service exchangeServiceOrAlternative = null;
            // ProfMan collections are 1-based, so the loop runs from 1 to Count inclusive.
            for (int i = 1; i <= destinationProfile.Services.Count; i++)
            {
                var targetService = destinationProfile.Services[i];
                //Find the service we're going to edit
                if (targetService.ServiceName == serviceName)
                {
                    return targetService;
                }
                //Alternative service in case the expected one was not present
                if (targetService.Providers.Count > 3)
                {
                    exchangeServiceOrAlternative = targetService;
                }
            }

            //Didn't find profile individually, so return the alternative...or null
            return exchangeServiceOrAlternative;
        }

        /// <summary>
        /// Find the provider service based on resource type
        /// </summary>
        static ProfMan.Provider FindProviderByResourceType(ProfMan.Service service, int resourceType)
        {
            try
            {
                ProfMan.Providers providers = service.Providers;
                var count = providers.Count;
                // The loop is 1-based. A provider that fails to load is logged and skipped so that
                // the rest can still be checked; null means no match or an unreadable collection.
                for (int i = 1; i <= count; i++)
                {
                    try
                    {

                        ProfMan.Provider provider = providers[i];
                        if (provider.ResourceType == resourceType)
                        {
                            return provider;
                        }
                    }
                    catch (Exception e)
                    {
                        // The value logged as the service is the resource type being searched for,
                        // not a service name.
                        ClientAppLogging.Log($"Unable to get service provider#{i} on service '{resourceType}'", e, TraceEventType.Error, 7575757);
                    }
                }
            }
            catch (Exception e)
            {
                ClientAppLogging.Log($"Unable to get service providers.", e, TraceEventType.Error, 7575757);
            }
            return null;
        }

        #endregion

        private void ConfigureProfile(ProfMan.Profile targetProfile, string profileName, string userName, string emailAddress, string server, string proxy, string certPrinName,
            bool outlook2016, bool serverIsConnectionPoint, bool cacheModeOn, bool repairMode = false)
        {
            if (outlook2016)
            {
                Configure2016Profile(targetProfile, profileName, userName, emailAddress, server, proxy, serverIsConnectionPoint, cacheModeOn, repairMode);
                // The 2016 path signs in once right after configuration; the pre-2016 path does
                // not.
                OpenNewProfile(profileName);
            }
            else
            {
                ConfigurePre2016Profile(targetProfile, profileName, userName, emailAddress, server, proxy, certPrinName, serverIsConnectionPoint, cacheModeOn, repairMode);
            }
        }
        /// <summary>
        /// Open the new profile using redemption to create the store for the first time
        /// </summary>
        /// <param name="profileName">The name of the profile that is being opened.</param>
        private bool OpenNewProfile(string profileName)
        {
            // Open and Close the profile with redemption.  This an important step.  I was seeing with v16 that it would 
            // remove the profile after the close.
            var rdoSession = Redemption.RedemptionLoader.new_RDOSession();
            try
            {
                ClientAppLogging.Log($"Signing in after creation of new 2016 profile '{profileName}'.", TraceEventType.Verbose);
                // Turning off the short MAPI timeout gives the first sign-in, which creates the
                // store, more time to finish.
                rdoSession.MAPITimeoutShort = false;

                rdoSession.Logon(profileName);
                rdoSession.Logoff();
                ClientAppLogging.Log($"Office 365 Outlook 2016 profile '{profileName}' is provisioned and ready", TraceEventType.Verbose);
                return true;
            }
            catch (Exception e)
            {

                // attempt to correct pre-configured profile login issue
                if (e.ToString().Contains("MAPI_E_TIMEOUT"))
                {
                    ClientAppLogging.Log($"Timeout exception while signing in after creation of new 2016 profile.", TraceEventType.Error, 2100345);
                    System.Threading.Thread.Sleep(5000);
                    try
                    {
                        ClientAppLogging.Log($"Second attempt (after timeout) to sign in after creation of new 2016 profile.", TraceEventType.Error, 2100346);
                        rdoSession.Logon(profileName);
                        rdoSession.Logoff();
                        ClientAppLogging.Log($"Office 365 Outlook 2016 profile '{profileName}' is provisioned and ready", TraceEventType.Verbose);
                        return true;

                    }
                    catch (Exception ex)
                    {
                        ClientAppLogging.Log($"Exception on second attempt while signing into after creation of new 2016 profile.", ex, TraceEventType.Error, 2100347);
                        throw e;
                    }
                }
                // attempt to correct pre-configured profile login issue
                if (e.ToString().Contains("MAPI_E_CALL_FAILED"))
                {
                    ClientAppLogging.Log($"MAPI_E_CALL_FAILED exception while signing in after creation of new 2016 profile.", TraceEventType.Error, 2100345);
                    System.Threading.Thread.Sleep(5000);
                    try
                    {
                        ClientAppLogging.Log($"Second attempt (after call failed) to sign in after creation of new 2016 profile.", TraceEventType.Error, 2100346);
                        rdoSession.Logon(profileName);
                        rdoSession.Logoff();
                        ClientAppLogging.Log($"Office 365 Outlook 2016 profile '{profileName}' is provisioned and ready", TraceEventType.Verbose);
                        return true;

                    }
                    catch (Exception ex)
                    {
                        ClientAppLogging.Log($"Exception on second attempt while signing into after creation of new 2016 profile.", ex, TraceEventType.Error, 2100347);
                        throw e;
                    }
                }

                // Any other error is logged and rethrown without a retry; the method never returns
                // false.
                ClientAppLogging.Log($"Error while signing in after creation of new 2016 profile.", e, TraceEventType.Error, 2100348);
                throw e;
            }
        }
    }
}
