using System.Collections.Generic;
using System;
using System.IO;
using System.Linq;

namespace BravoTro.MigrationAssistant.Common.Constants
{
    /// <summary>
    /// Shared names, paths, endpoints and message texts used by the client, service and helper
    /// processes. The fields are static and not readonly, so every process reads the same value
    /// unless one is reassigned at run time.
    /// </summary>
    public static class ApplicationConstants
    {
        // Expected MSIs
        public static string ProductID = "{0574177D-C129-4E32-A894-5DFE8901E60E}";

        //Process Names
        public static string Go365ProcessName = "Outlook Setup Assistant";
        public static string Go365ProcessExeName = "Go365Outlook.exe";
        public static string ClientProcessName = "OutlookAssistant";
        public static string ClientProcessExeName = "OutlookAssistant.exe";
        public static string ProcessNameOutlookAssistantSCM = "OutlookAssistantSCM";
        public static string ProcessExeOutlookAssistantSCM = "OutlookAssistantSCM.exe";
        public static string ProcessNameMAPI64Helper = "MAPI64Helper";
        public static string ProcessExeMAPI64Helper = "MAPI64Helper.exe";
        public static string ProcessNameMAPI32Helper = "MAPI32Helper";
        public static string ProcessExeMAPI32Helper = "MAPI32Helper.exe";
        public static string ProcessNameOfficeUpdate = "OfficeClickToRun";
        public static string ProcessExeOfficeUpdate = "OfficeClickToRun.exe";
        public static string ProcessNameOutlook2016ProfileCreator = "Outlook2016ProfileCreator";
        public static string ProcessExeOutlook2016ProfileCreator = "Outlook2016ProfileCreator.exe";
        public static string ProcessNameOutlook2016Migrator = "Outlook2016Migrator";
        public static string ProcessExeOutlook2016Migrator = "Outlook2016Migrator.exe";

        // Service Names
        public static string ServiceName = "Outlook Assistant Service";

        /// <summary>
        /// The Global\ prefix puts these handles in the machine-wide namespace, so the service
        /// session and user sessions can open the same handle by name. Every process must use the
        /// identical string.
        /// </summary>
        public static string ActionWaitHandle = @"Global\BravoTro.ActionQueue.WaitHandle";
        public static string COWaitHandle = @"Global\BravoTro.CO.WaitHandle";
        public static string HandshakeWaitHandle = @"Global\BravoTro.Handshake.WaitHandle";
        public static string HelperWaitHandle = @"Global\BravoTro.MAPIHelper.Handle";

        /// <summary>
        /// The {0} placeholder takes the user name and is filled with string.Format. The value
        /// should be URL-encoded, because it goes straight into the query string.
        /// </summary>
        public static string ZentaFenPasswordUrl = "https://sso.hostingpartner.example/account/migration-reset?realm=pass&app=productivity&username={0}&path=migration%2Fsendpasswordresetemail";
        public static string ZentaFenPasswordTestUrl = "https://sso.test-hostingpartner.example/account/migration-reset?realm=pass&app=productivity&username={0}&path=migration%2Fsendpasswordresetemail";

        public static string MicrosoftSupportAndRecoveryAssistantUrl = "https://diagnostics.outlook.com";
        public static string MicrosoftSupportAndRecoveryAssistantUrlTitle = "Fix Outlook and Office 365 problems with Microsoft Support and Recovery Assistant for Office 365";

        public static string MicrosoftUpdateInstructionsUrl = "https://support.microsoft.com/en-us/help/2625547/how-to-install-the-latest-applicable-updates-for-microsoft-outlook-us";
        public static string MicrosoftUpdateInstructionsUrlTitle = "How to install the latest applicable updates for Microsoft Outlook";

        public static string ZentaFenOutlookUpdateInstructionsUrl = "https://support.office.com/en-us/article/install-office-updates-2ab296f3-7f03-43a2-8e50-46de917611c5";
        public static string ZentaFenOutlookUpdateInstructionsUrlTitle = "Click here to learn how to install Office Updates";

        public static class ZentaFenAPIEndPoints
        {
            public static string WebServiceBaseUrl = @"https://productivityservices.hostingpartner.example/public.webapi/v1/";
            /// <summary>
            /// Built by concatenation, so the base URL must keep its trailing slash. For example,
            /// ".../v1/" + "skoaactivation" gives ".../v1/skoaactivation".
            /// </summary>
            public static string PostCYDATIAActivation = WebServiceBaseUrl + "skoaactivation";
        }
        public static class WebServiceEndPoints
        { 
            // For the Urls below, the AppSettings.WebServiceRoot must end with a slash
            public static string WebServiceBaseUrl = AppSettings.WebServiceRoot + "CVMigration.svc/";
            public static string CydatiaIsAliveUrl = AppSettings.WebServiceRoot + "skoaisalive.aspx";

            public static string VerifyCommunication = WebServiceBaseUrl + "VerifyCommunication";
            public static string AuthenticateUser = WebServiceBaseUrl + "AuthenticateUser";
            public static string RegisterUser = WebServiceBaseUrl + "RegisterUser";
            public static string PostProfileAndStore = WebServiceBaseUrl + "PostProfileAndStore";
            public static string PostInventory = WebServiceBaseUrl + "PostComputerInventory";

            public static string GetActions = WebServiceBaseUrl + "GetActions"; //Pull Model
            public static string GetClientActions = WebServiceBaseUrl + "GetClientActions"; //Pull Model
            public static string GetServiceActions = WebServiceBaseUrl + "GetServiceActions"; //Pull Model

            public static string ReportAction = WebServiceBaseUrl + "ReportAction";
            public static string PostMeasurementReport = WebServiceBaseUrl + "PostMeasurementReport";
            public static string PostMigrationUpdate = WebServiceBaseUrl + "PostMigrationUpdate";
            public static string PostIssueReport = WebServiceBaseUrl + "PostIssueReport";
            public static string PostBusinessRules = WebServiceBaseUrl + "PostBusinessRules";

            public static string GetIoTToken = WebServiceBaseUrl + "GetIoTToken";

            /// <summary>
            /// The angle-bracket token sits in the path as written, so requests go to that exact
            /// path until a real token replaces it.
            /// </summary>
            public static string LogglyInputUrl = @"https://logs-01.loggly.com/inputs/<LOGGLY_CUSTOMER_TOKEN>/tag/CYDATIA";

        }

        public static List<string> WhiteListedDownloadLinks = new List<string>
        {
            "https://softwarestorage.example/",
            "https://download.vendor.example"
        };

        /// <summary>
        /// List of allowed MSI filenames, after download folder prefix.
        /// </summary>
        static List<string> WhiteListedMSIs = new List<string>
        {
            "sklquery_x32.msi",
            "sklquery_x64.msi",
            "mapi64helper.msi",
            "outlookassistant.msi",
            "outlookassistantCC.msi",
            "outlookassistantGD.msi"
        };

        /// <summary>
        /// Accepts only a listed MSI file name sitting directly in the download folder on any
        /// drive. For example, "C:\ProgramData\BravoTro\OutlookAssistant\mapi64helper.msi" passes,
        /// but a subfolder or another name fails. Null or empty input returns false.
        /// </summary>
        public static bool IsWhiteListedMSI(string msiPath)
        {
            string downloadFolder = @":\ProgramData\BravoTro\OutlookAssistant\";
            if (string.IsNullOrEmpty(msiPath))
            {
                return false;
            }
            // Surrounding quotes are removed first, because paths passed on a command line are
            // often quoted and the drive letter must then be the first character.
            string msiNormalized = msiPath.Trim('"');

            //Drop the drive letter
            msiNormalized = msiNormalized.Substring(1);
            // The drive letter was dropped just before this, so the check starts at ":\" and any
            // drive is accepted. Both this prefix test and the list lookup are case-sensitive, so
            // the casing must match exactly, for example "outlookassistantCC.msi".
            if (msiNormalized.StartsWith(downloadFolder))
            {
                // What is left after the folder prefix must equal a list entry exactly. Any extra
                // subfolder keeps the backslash in the name and fails the lookup.
                string msiFilenameNormalized = msiNormalized.Substring(downloadFolder.Length);
                if (WhiteListedMSIs.Contains(msiFilenameNormalized))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Trailing backslashes are removed so that "...\OutlookAssistant\" and
        /// "...\OutlookAssistant" match alike. Only the per-user and the machine-wide
        /// OutlookAssistant folders are accepted, by exact, case-sensitive string equality.
        /// </summary>
        public static bool IsWhiteListedFolder(string filePath)
        {
            string filePathNormalized = filePath.TrimEnd('\\');
            if (filePathNormalized == ApplicationConstants.SystemFolders.CYDATIAAppDataFolder)
            {
                return true;
            }

            if (filePathNormalized == ApplicationConstants.SystemFolders.CYDATIAServiceDataFolder)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Accepts only the .xml extension, in any casing. For example, "a.XML" is accepted, while
        /// "a.xml.bak" and "a" (no extension) are not. Null or whitespace returns false.
        /// </summary>
        public static bool IsWhiteListedFileExtension(string fileName)
        {
            if (String.IsNullOrWhiteSpace(fileName))
            {
                return false;
            }
            //Only XML is accepted
            if (Path.GetExtension(fileName).TrimStart('.').ToUpperInvariant() == "XML")
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Allowed characters are letters, digits, marks, connector punctuation, space, quotes and
        /// _.&amp;@|/%+=-. The email pattern below drops | and /, and the name pattern also drops
        /// @. Each pattern is anchored at both ends and needs at least one character.
        /// </summary>
        public const string regexArgumentChars = @"^[_.&@|/%+=\-\p{Ll}\p{Lu}\p{Lt}\p{Lo}\p{Nd}\p{Pc}\p{Lm}\p{Mn}\p{Nd} '""]+$";
        public const string regexEmailChars =    @"^[_.&@%+=\-\p{Ll}\p{Lu}\p{Lt}\p{Lo}\p{Nd}\p{Pc}\p{Lm}\p{Mn}\p{Nd} '""]+$";
        public const string regexNameChars =     @"^[_.&%+=\-\p{Ll}\p{Lu}\p{Lt}\p{Lo}\p{Nd}\p{Pc}\p{Lm}\p{Mn}\p{Nd} '""]+$";
        /// <summary>
        /// Only checks characters, not layout. Braces, hyphens and any letter or digit are accepted
        /// in any order and count.
        /// </summary>
        public const string regexGuid =          @"^[{}\-0-9A-Za-z]+$";

        /// <summary>
        /// Returns true only for a bare file name with no directory, drive or parent reference. On
        /// failure, reason holds a short text saying which check tripped; on success it is empty.
        /// </summary>
        public static bool IsFileNeutral(string fileName, out string reason)
        {
            reason = String.Empty;
            //Simple tests that filename isn't relative or full path
            if (String.IsNullOrWhiteSpace(fileName))
            {
                reason = "fileName is null";
                return false;
            }

            if (fileName.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
            {
                reason = "fileName contains invalid characters";
                return false;
            }

            // Any double dot is rejected, so a plain name such as "a..b.xml" also fails, not only
            // a "..\" parent reference.
            if (fileName.Contains(".."))
            {
                reason = "fileName contains path reversal";
                return false;
            }

            if (fileName.Contains(Path.DirectorySeparatorChar))
            {
                reason = "fileName contains directory separator";
                return false;
            }

            if (fileName.Contains(Path.AltDirectorySeparatorChar))
            {
                reason = "fileName contains alternate directory separator";
                return false;
            }

            if (fileName.Contains(Path.PathSeparator))
            {
                reason = "fileName contains path separator";
                return false;
            }

            // On Windows this is ':', which rules out drive-qualified names such as "C:x.xml" and
            // alternate data stream names.
            if (fileName.Contains(Path.VolumeSeparatorChar))
            {
                reason = "fileName contains volume separator";
                return false;
            }

            return true;
        }


        public static class SystemFolders
        {
            public static string LocalAppDataPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

            /// <summary>
            /// CYDATIAFolderPath is declared in the enclosing class. It must stay a relative path,
            /// because Path.Combine would otherwise discard the special folder.
            /// </summary>
            public static string CYDATIAAppDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), CYDATIAFolderPath);
            public static string CYDATIAServiceDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), CYDATIAFolderPath);
            
            public static string InstallationTempFolderTemplate = "{0}\\AppData\\Local\\Microsoft\\Windows\\INetCache\\IE";

            public static string TempFolderPath = Path.GetTempPath();
        }

        public static string SendClearActionQueueCommand = "SendClearActionQueueCommand";
        public static string SentClearActionQueueCommand = "SentClearActionQueueCommand";

        public static string VerifyAutodiscoverCommand = "VerifyAutodiscoverCommand";
        public static string UseSignInPassword = "<UseSignInPassword>";

        public static int NUM_DAYS_TO_RESET_ORGKEYREGISTRATION = 7;
        public static int NUM_DAYS_TO_TRY_ORGKEYREGISTRATION = 14;

        /// <summary>
        /// At these defaults, the start phase gives about 8 polls (2 min at 15 s each), and the
        /// fast phase gives about 40 polls (20 min at 30 s each).
        /// </summary>
        public static double DEFAULT_STARTPOLL_MILLISECONDS = 15000;
        public static double DEFAULT_STARTPOLL_DURATION_MINUTES = 2;
        public static double DEFAULT_FASTPOLL_MILLISECONDS = 30000;
        public static double DEFAULT_FASTPOLL_DURATION_MINUTES = 20;


        public static class LocalFiles
        {
            public static class SKUserDataXMLFile
            {
                public static string FileName = "skuserdata.xml";
                /// <summary>
                /// Encrypt marks whether the file is stored encrypted. Changing it for an existing
                /// file makes data written under the old setting read differently.
                /// </summary>
                public static bool Encrypt = true;
            }
            public static class ClientStateDataXMLFile
            {
                public static string FileName = "clientstatedata.xml";
                public static bool Encrypt = true;
            }
            public static class ClientMigrationDataXMLFile
            {
                public static string FileName = "clientmigrationdata.xml";
                public static bool Encrypt = true;
            }
            public static class EmailProfilesDataXMLFile
            {
                public static string FileName = "emailprofilesdata.xml";
                public static bool Encrypt = false;
            }
            public static class IoTClientStateFile
            {
                /// <summary>
                /// Derived from the process name, giving "OutlookAssistantSCMStateFile.json".
                /// Renaming that process name also renames this file.
                /// </summary>
                public static string FileName = ApplicationConstants.ProcessNameOutlookAssistantSCM + "StateFile.json";
                public static bool Encrypt = false;
            }
            public static class ServiceActivityDataXMLFile
            {
                public static string FileName = "serviceactivitydata.xml"; //for Service
                public static bool Encrypt = false;
            }
            public static class PCDataXMLFile
            {
                public static string FileName = "pcdata.xml";
                public static bool Encrypt = false;
            }

           
            public static class LogFileIoTClient
            {
                /// <summary>
                /// Combined with FilePath this gives
                /// "&lt;LocalAppData&gt;\BravoTro\OutlookAssistant\OutlookAssistantSCM.log".
                /// </summary>
                public static string FileName = $"{ApplicationConstants.ProcessNameOutlookAssistantSCM}.log";
                public static string FilePath = ApplicationConstants.SystemFolders.CYDATIAAppDataFolder;
                /// <summary>
                /// Computed once, when this class is first used. A later change to FilePath is not
                /// reflected here.
                /// </summary>
                public static string FilePathAndName = $@"{FilePath}\{FileName}";
            }
            public static class LogFileService
            {
                public static string FileName = @"Service.log";
                public static string FilePath = ApplicationConstants.SystemFolders.CYDATIAServiceDataFolder;
                public static string FilePathAndName = $@"{FilePath}\{FileName}";
            }
            public static class LogFileApp
            {
                /// <summary>
                /// IntPtr.Size is 8 only in a 64-bit process, so the 32-bit and 64-bit builds write
                /// separate log files.
                /// </summary>
                public static string FileName = (IntPtr.Size == 8) ? "App64_.log" : "App.log";
                public static string FilePath = ApplicationConstants.SystemFolders.CYDATIAAppDataFolder;
                public static string FilePathAndName = $@"{FilePath}\{FileName}";
            }         
            public static class LogFileHelper
            {
                public static string FileName = (IntPtr.Size == 8) ? "Helper64_.log" : "Helper.log";
                public static string FilePath = ApplicationConstants.SystemFolders.CYDATIAAppDataFolder;
                public static string FilePathAndName = $@"{FilePath}\{FileName}";
            }
            public static class LogFileCreator
            {
                public static string FileName = (IntPtr.Size == 8) ? "Creator64_.log" : "Creator.log";
                public static string FilePath = ApplicationConstants.SystemFolders.CYDATIAAppDataFolder;
                public static string FilePathAndName = $@"{FilePath}\{FileName}";
            }
            public static class LogFileMigrator
            {
                public static string FileName = (IntPtr.Size == 8) ? "Migrator64_.log" : "Migrator.log";
                public static string FilePath = ApplicationConstants.SystemFolders.CYDATIAAppDataFolder;
                public static string FilePathAndName = $@"{FilePath}\{FileName}";
            }

            public static class ImageFiles
            {
                /// <summary>
                /// Used as given; the ddHHmm part is a literal text here and is not formatted.
                /// </summary>
                public static string FileName = "debug.ddHHmm.dat";
                public static string FilePath = ApplicationConstants.SystemFolders.CYDATIAAppDataFolder;
                public static string FilePathAndName = $@"{FilePath}\{FileName}";
            }

            /// <summary>
            /// The members line up with the LogFile* classes above, with OutlookAssistantSCM
            /// matching LogFileIoTClient.
            /// </summary>
            public enum LogFiles
            {
                Service,
                App,
                Helper,
                Creator,
                Migrator,
                OutlookAssistantSCM,
            }

            public static class OutlookAutodiscoverLogFile
            {
                public static string FileName = "olkdisc.log";
                public static string FilePath = ApplicationConstants.SystemFolders.TempFolderPath;
                /// <summary>
                /// Unlike the other FilePathAndName members, this is a property, so it is
                /// recomputed on each read.
                /// </summary>
                public static string FilePathAndName => Path.Combine(FilePath, FileName);
            }

        }

        public static class ErrorMessages
        {
            //Verify AD reasons
            public const string VerifyADError_ADHasNonOutlookSCP = "Autodiscover information matched expected despite AD containing non-outlook.com SCP entries.";
            public const string VerifyADError_DifferentServerValueThanCRM = "Autodiscover returned a different server value than was received from CRM";
            public const string VerifyADError_MismatchProxy = "Autodiscover returned a different proxy value  than was received from CRM";
            public const string VerifyADError_Exception = "Exception ValidateCredentialsAndAutodiscoverSettings";

            //Behind web server tricks
            public const string VerifyADError_InvaliCreds = "Could not validate current mailbox credentials by autodiscovery";
            public const string VerifyADError_401 = "The password for the specified Office 365 mailbox is incorrect, the account is not ready, or the mailbox is not properly licensed";
            public const string VerifyADError_404 = "The autodiscover path is not valid";
            public const string VerifyADError_456 = "The Office 365 mailbox account is not discoverable.";
            public const string VerifyADError_50X = "Microsoft autodiscover service returned a 500/50X Error";
            public const string VerifyADError_ConClosed = "Microsoft autodiscover service underlying connection was closed.";
            public const string VerifyADError_CannotResolve = "Microsoft autodiscover service path could not be resolved";
            public const string VerifyADError_CannotConnect = "Unable to connect to Microsoft autodiscover service";
            public const string VerifyADError_NoResponse = "Microsoft autodiscover service did not respond";
            public const string VerifyADError_OWAOnly  = "Microsoft autodiscover service found the account, but it may be OWA Only";
            public const string VerifyADError_RedirectAddr = "Microsoft autodiscover service returned a <RedirectAddr> response";
            public const string VerifyADError_ParseFailed  = "Microsoft autodiscover service found the account, but it could not be parsed";
            public const string VerifyADError_MailboxMissing = "Microsoft autodiscover service did not find the mailbox.";
            public const string VerifyADError_OwaUrl = "Microsoft autodiscover service found the account, but the autodiscover.xml contains OWAUrl";
            public const string VerifyADError_GenericException = "Microsoft autodiscover service returned an exception";

            //Profile creation errors
            public const string CreationError_MissingDestPassword = "Profile setup cannot proceed without credentials";
            public const string CreationError_InvalidDestPassword = "Profile setup cannot proceed because destination credentials are incorrect";
            public const string CreationError_AutodiscoverFailed = "Failed to get autodiscover information";
            public const string CreateError_CacheModeNotDetermined = "CacheMode cannot be determined";
            public const string CreateError_MultipleProfiles = "Profile name conflict";
            public const string CreateError_PatchesCannotBeInstalled = "No patches can be applied by CYDATIA";
            public const string CreateError_InvalidCredsDirSync = "Dirsync changing credentials or email address in O365";
            public const string CreateError_InvalidCredsPasswordSync = "PW Sync changing credentials or email address in O365";
            public const string CreateError_AutodiscoverInvalidCredsGeneric = "autodiscover reports invalid creds";
            public const string CreateError_AutodiscoverDataMismatch = "Autodiscover data on mismatch";
            public const string CreateError_AutodiscoverProxyIssue = "Profile Creation cannot be completed and PC cannot access Office 365 autodiscovery service";
            public const string CreateError_WSAECONNRESET = "Profile creation error due to WSAECONNRESET Connection reset";
            public const string CreateError_MAPI_E_AMBIGUOUS_RECIP = "Profile creation failed due to MAPI_E_AMBIGUOUS_RECIP";
            public const string CreateError_RepeatedDialogCancelled = "Failure to repair profile due to repeated credentials dialogs which were cancelled resulting in MAPI_E_NETWORK_ERROR.";
            public const string CreateError_RepairProfile = "Failure to repair profile due to exception MAPI_E_NETWORK_ERROR.";

            public const string CreationError_InvalidDestCredsSklQueryAD = "SetupProfileAction could not access AD credentials";
            public const string CreationError_RequestToHelperFailed = "Request to Helper failed";
            public const string CreationError_RequestToCreatorFailed = "Request to Creator failed";
            public const string CreationError_MapiDisabledRegKeyDeleteFailed = "MAPI over HTTP disabled registry could not be deleted";
            
            
            public const string PasswordWas = "Password was";
            public const string PrefixForElapsedTime = "in '";
            public const string SuffixForElapsedTime = "' ms.";

            //Migration and Preparation Errors
            public const string PreMigrationError_PreCheckFailed = "pre-check failed due to exception while signing in to new profile";


            //Migration errors
            public const string MigrationError_Hung = "Migrateprofile may be hung";
            public const string MigrationError_StillHung = "Migrateprofile still hung.";
            public const string ProcessStartError = "process cannot be started";

            public const string MigrationError_PromptIgnored = "Migrate Profile prompt apparently did not reach either countdown or get clicked or get abandoned.";
            public const string MigrationError_Cancelled = "Migrate Profile prompt cancelled other than the user signing out.";
            public const string MigrationError_Signedout = "Migrate Profile prompt was responded to by the user signing out";
            public const string MigrationError_ExceptionSettingupProfile = "Exception in MigrateProfile setting up for migration";
            public const string MigrationError_Failed = "MigrateProfile command failed to complete.";
            public const string MigrationError_MigrationItemsFailed = "One or more of the mailbox types failed to migrate";
            public const string MigrationError_CompleteButNotDetails = "Migration was completed, but DetailedResults were not returned. Review Logs.";
            public const string MigrationError_CacheModeException = "exception while turning off caching mode";

            //New profile validation
            public const string MigrationError_ListProfileFailed = "listprofiles failed";
            public const string MigrationError_NewProfileDllError = "New profile cannot be accessed due to DLL error";
            public const string MigrationError_NewProfileMissing = "New profile not available";

            public const string MigrationError_NewProfileGenericAccessError = "New profile cannot be accessed or repaired";
            public const string MigrationError_MAPI_E_TIMEOUT = "Error logging in to the newly provisioned profile due to MAPI_E_TIMEOUT exception";
            public const string MigrationError_OutlookOpenInWrongProfile = "Outlook is still running in source profile and has not been restarted";

            //HandsFree discovery errors
            public const string SklqueryError_InstalledWontStart = "sklquery process was missing, installed and still won't start";
            public const string SklqueryError_CannotInstall = "sklquery process is missing and cannot be installed";
            public const string SklqueryError_WontStart = "sklquery process cannot be started";
            public const string SklqueryError_XPNotSupported = "sklquery process is not supported on Windows XP";
            public const string SklqueryError_WillNotBeAutomaticallyInstalled = "sklquery process is missing and will not be automatically installed";
            public const string SklqueryError_WorksOnActiveDirButNotOnO365 = "HandsFree credentials verified on an active directory domain - but does not authenticate with Office 365";

            //Autodiscover errors
            public const string AutodiscoverError_GenericNonCred = "Autodiscover failed but not because of bad credentials ";
            public const string AutodiscoverError_GenericNonCredFromCient  = "mailbox credentials because autodiscover failed";
            public const string AutodiscoverError_ClientServerMismatch = "Autodiscover got different values on client and web server";
            public const string AutodiscoverError_ServerFailed = "Server side autodiscover failed";
            public const string AutodiscoverError_RegistrySettingFailed = "Set autodiscover registry keys failed.";
            public const string AutodiscoveryError_AccessedInvalidCreds = "Could not validate accessed credentials by autodiscovery";
            public const string AutodiscoveryError_CurrentCredsInvalid = "Could not validate current credentials by autodiscovery";
            public const string AutodiscoveryError_SetupProfileAD = "SetupProfileAction could not access AD credentials for the email user";

            public const string WaitingForDestinationPasswordToBeSet = "WaitingForDestinationPasswordToBeSetInO365AndOnContact";
            public const string ThereIsNoDestinationPassword = "There is no destination password and UseLocalPW is not set, so profile creation cannot proceed";

            public const string Error_OutlookVersionChanged = "Detected new version of outlook";
            public const string Error_ClientHung = "Client appears to have hung";
            public const string Error_CydatiaUninstallFailed = "CYDATIA uninstallation failed";
            public const string Error_WDigestFailed = "SetWDigest_UseLogonCreds Failed";
            public const string Error_ResetAutodiscoveryFailed = "ResetAutodiscoverRegistryKeys Reversal Failed";
            public const string Error_SetAutodiscoveryFailed = "SetAutodiscoverRegistryKeys Failed";
            public const string Error_ResetWdigestLoginFailed = "ResetWDigest_UseLogonCreds Reversal Failed";

            public const string Error_RemovingMAPIoverHTTPDisableKey = "Delete MapiHttpDisabled failed";

            public const string Error_MissingExtractor = "sklquery process is missing. CYDATIA service will not attempt to install it automatically.";

            public const string Error_WrongBitness = "detected wrong bitness";
            
       
            public const string Message_MapiHttpDisabledRegKeyDeleted = "Mapi disabled registry key has been deleted";

            //Remotion reporting
            public const string Note_ManuallyCompleted = "ManuallyCompleted";
        }

        public static class IssueReportTitles
        {
            public const string ProfileCreationCompleted   = "Profile Creation Completed";
            public const string ProfileCreationFailed      = "Profile Creation Failed";
            public const string ProfileRepairFailed        = "Profile Repair Failed";
            public const string ProfileRepairCompleted     = "Profile Repair Completed";
            public const string CydatiaUninstall              = "CYDATIA uninstallation";
            public const string EmailConfiguration         = "Email Configuration Report"; 
            public const string MigrationSwitchedNotComplete = "Migration Issue Report: Profile Switched, but did not complete.";
            public const string MigrationMissingConfiguration = "Migration Issue Report - missing configuration";
            public const string MigrationNoSwtich          = "Migration Issue Report for non-switch scopes not completed";
            public const string MigrationInComplete        = "Migration Issue Report for migration not completed";

            public const string StoreNotSelected            = "No store selected to migrate";
            public const string StoreNotAvailable           = "No store available to migrate";
            public const string StoreExchangeIgnoreScopes   = "Selected store is Exchange - data scopes ignored.";
            public const string MigrationIssues             =  "Review Migration Issue(s)";
        }

        public static class TaskTitles
        {
            public const string AutodiscoverPathFailed = "Autodiscover is not providing correct response and registry settings failed";
        }

        public static class Pipe
        {
            public static class Names
            {
                /// <summary>
                /// Pipe names must match exactly between each server and its clients, or the
                /// connection fails.
                /// </summary>
                public static string CommonClientServicePipe = "CVIPCServiceOutlookAssistantSCM";
                public static string MAPIHelperPipe = "CVIPCMAPIHelperPipe";
                public static string CreatorPipe = "CVIPCCreatorPipe";
                public static string OutlookAssistantSCMPipe = "CVIPCOutlookAssistantSCM";
            }

            public static class Targets
            {
                public static string OutlookAssistantSCM = "OUTLOOKASSISTANTSCM";
                public static string Service = "SERVICE";
                public static string Client = "CLIENT";
                public static string Helper = "HELPER";
                public static string Migrator = "MIGRATOR";
                public static string Creator = "CREATOR";
            }

            public static class CommandToClient
            {
                public const string OutlookAssistantSCM = "StartOutlookAssistantSCM";
                public const string PollNow = "PollNow";
                public const string RefreshToken = "RefreshToken";
                public const string ShowAndFocusClient = "ShowAndFocusClient";
                public const string Handshake = "Handshake";
                public const string GetEmailData = "GetEmailData"; //Tell SK Go365 to GetEmailData
                public const string PromptForInstallGoAhead = "PromptForInstallGoAhead";
                public const string ShowInstallationActionRequired = "ShowInstallationActionRequired";
                public const string ShowInstallSuccess = "ShowInstallSuccess";
                public const string ShowInstallFailure = "ShowInstallFailure";
                public const string ScanCompletedNormally = "ScanCompletedNormally";
                public const string TerminateActivity = "TerminateActivity";
                public const string Exit = "Exit";
            }

            public static class CommandToService
            {
                public const string GetEmailDataActionCompleted = "GetEmailDataActionCompleted";
                public const string PromptForInstallGoAheadActionCompleted  = "PromptForInstallGoAheadActionCompleted";
                public const string ActivityTerminated = "ActivityTerminated";
                public const string Exit                 = "Exit";
                public const string Handshake            = "Handshake";
                public const string Signout              = "Signout";
                public const string StartServicePollingForUser = "StartServicePollingForUser";
                public const string StopServicePollingForUser = "StopServicePollingForUser";
                public const string SendPCInventory = "SendPCInventory";
                public const string SetAutodiscoverRegistryKeys = "SetAutodiscoverRegistryKeys";
                public const string ResetAutodiscoverRegistryKeys = "ResetAutodiscoverRegistryKeys";
                public const string SetWDigest_UseLogonCreds      = "SetWDigest_UseLogonCreds";
                public const string ResetWDigest_UseLogonCreds    = "ResetWDigest_UseLogonCreds";
                public const string SetOffice2013C2RPatchRegistryKeys = "SetOffice2013C2RPatchRegistryKeys";

                public const string StartAutoCredentialGather = "StartAutoCredentialGather";
                public const string DisableWindowsSearchForOutlook = "DisableWindowsSearchForOutlook";
                public const string DeleteMAPIoverHTTPDisableKey = "DeleteMAPIoverHTTPDisableKey";

                public const string RegisterIoT = "Register";
                public const string SendMessageToIoT = "SendMessageToIoT";
            }

            public static class MAPIHelperRequest
            {
                public const string CalculateStoreSize = "CalculateStoreSize";
                public const string CaptureEmailData = "CaptureEmailData";
                public const string CreateProfile = "CreateProfile";
                public const string DeleteExistingProfile = "DeleteExistingProfile";
                public const string GetActiveProfileFromOutlookSession = "GetActiveProfileFromOutlookSession";
                public const string GetBusinessRules = "GetBusinessRules";
                public const string GetEmailConfigurationReport = "GetEmailConfigurationReport";
                public const string GetListOfProfiles = "GetListOfProfiles";
                public const string GetNamesOfStoresAvailableOnProfile = "GetNamesOfStoresAvailableOnProfile";
                public const string GetAllAccountsInSourceProfile = "GetAllAccountsInSourceProfile";
                public const string GetOutlookVersionViaRedemption = "GetOutlookVersionViaRedemption";
                public const string IsBravoTroInvitationInProfile = "IsBravoTroInvitationInProfile";
                public const string MakeProfileDefault = "MakeProfileDefault";
                public const string ValildateDestinationProfile = "ValidateDestinationProfile";

                //Creator
                public const string PerformMigrationScopes = "PerformMigrationScopes";
                public const string PreMigrationCheck = "PreMigrationCheck";
                public const string RepairProfile = "RepairProfile";

                /// <summary>
                /// The value differs from the member name on purpose. Messages must carry
                /// "ExitDueToSignout", not "Exit".
                /// </summary>
                public const string Exit = "ExitDueToSignout"; //Cannot use constant as both  client and migrator defined within the same constants file and can't be overridden
            }

            public static class MAPIHelperResponse
            {
                public const string HelperActionResultData = "HelperActionResultData";

                public const string MigrationUpdate = "MigrationUpdate";
                public const string MigrationMilestone = "MigrationMilestone";
                public const string MigrationCompleted = "MigrationCompleted";
                public const string MigrationError = "MigrationError";
                public const string IssueReport = "IssueReport";
                public const string MigrationMigrationUpdate = "MigrationMigrationUpdate";

                public const string HandleSigninDialog = "HandleSigninDialog"; //Ask client to respond
            }
        }

        public static string CYDATIAFolderPath = "BravoTro\\OutlookAssistant";

        public static class MigratorOptions
        {
            public const string AvoidTemporaryMailboxDialog = "AVOIDTEMPORARYMAILBOXDIALOG";
            /// <summary>
            /// The value is passed as an option ID to the migration component and must keep this
            /// exact spelling.
            /// </summary>
            public const string OSTFileRename = "OSTFILERENAME"; //Recognized by Redemption code  <OptionID>OSTFILERENAME=[0for AutoDiscover,1forNewPathForOST,2If,3IfOSTAvailable,4For</OptionID>
        }

        /// <summary>
        /// Each value is given explicitly, so reordering or inserting members does not shift the
        /// numbers. Keep existing numbers unchanged when stored or exchanged state depends on them.
        /// </summary>
        public enum CYDATIAStates
        {
            Undefined = 0,

            SignedOut = 1,
            SignedIn = 2,
            SetupIssues = 3,
            NoSupportedOutlook = 4,

            Preparing = 5,
            WrongBitness = 6,

            PromptingInstallation = 7,
            InstallationInProgress = 8,
            InstallationActionSucceeded = 9,
            InstallationActionFailed = 10,
            InstallationActionRequired = 11,

            AwaitingMigration = 12,
            PromptingMigrationStart = 13,
            MigrationStarting = 14,
            MigrationInProgress = 15,
            MigrationCompleted = 16,
            NullMigrationCompleted = 17,
            MigrationFailed = 18,
            MarkedManuallyComplete = 19,

            NoOutlookFound = 20,
            IameUpdated = 21,
            NotReady = 22,
            ClientLogin = 23,
            PreparingIssues = 24,
            AwaitingMigrationDate = 25,
            MigratingUser = 26,
            MigrationSuccessful = 27,
            ClientSuccessful = 28,
            UserNeedsToSignIn = 29,
            MigrationOfferedState = 30,
            WaitAsUserSuspended = 31,
            WaitingForServer = 32,
            JustCompleted = 33,
            AllSet = 34,
            Verifying = 35,
            Migrating = 36,
            VerificationComplete = 37,
            Ready = 38,
            OutlookNotUpToDate = 39,
            OfficeNotInstalled = 40,
            OutlookPatchInstall = 41,
            IsNotSetupComplete = 42,
            IsIdle = 43,
            IsError = 44,
            OpeningMain = 45,
            ClosedMain = 46,
        }
    }
}
