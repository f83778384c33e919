/*
 * Defines the labels and numbers that the client and the web service share: message types,
 * numbered actions with descriptions, action statuses, error codes and migration error event ids.
 * Each action is a nested static class holding a const integer ID and a description string.
 * GetActionName turns an incoming integer back into a name by testing it against each of those ID
 * constants in turn. The string fields are static but neither const nor readonly, so any code can
 * reassign them at run time, and every later reader then sees the new text. The IDs and codes are
 * const and cannot change at run time.
 */
namespace BravoTro.MigrationAssistant.Common.Constants
{
    /// <summary>
    /// Values here are exchanged with the web service, so changing them breaks matching on the
    /// other side.
    /// </summary>
    public static class WebServiceConstants
    {
        /// <summary>
        /// Each value here equals its field name, so MessageType.Settings reads as "Settings".
        /// Comparisons with incoming text are case-sensitive unless the caller chooses otherwise.
        /// </summary>
        public static class MessageType
        {
            public static string Error = "Error";
            public static string Settings = "Settings";
            public static string Actions = "Actions";
            public static string Confirmation = "Confirmation";
        }

        /// <summary>
        /// The numeric IDs are shared with the server and must stay unique and unchanged.
        /// </summary>
        public static class Actions
        {
            ///<summary>
            /// Gets the name of the Action based off Actionid
            /// </summary>
            /// <param name="iActionId">Action Id</param>
            public static string GetActionName(int iActionId)
            {
                // The comparisons are only against constants and cannot throw, so the catch branch
                // is never reached in practice.
                try
                { 
                    // The first matching ID wins, so a duplicated ID would always map to the
                    // earlier name.
                    if (iActionId == ReportError.ID)        //Actionid -1
                        return "ReportError";

                    //Actionid assignable by WCF Service.
                    if (iActionId == ClientReady.ID)        //Actionid 0
                        return "ClientReady";
                    // Every test compares against a const field whose value is fixed at build
                    // time. The branches can be reordered without any effect as long as no two
                    // classes share an ID.
                    if (iActionId == DelayPolling.ID)       //Actionid 1
                        return "DelayPolling";
                    if (iActionId == RequestInventory.ID)   //Actionid 2
                        return "RequestInventory";
                    if (iActionId == SetupProfile.ID)       //Actionid 3
                        return "SetupProfile";
                    if (iActionId == DeleteProfile.ID)      //Actionid 4
                        return "DeleteProfile";
                    if (iActionId == MigrateProfile.ID)     //Actionid 5
                        return "MigrateProfile";
                    if (iActionId == UpdateApplication.ID)  //Actionid 6
                        return "UpdateApplication";
                    if (iActionId == ChangePollingInterval.ID) //Actionid 7
                        return "ChangePollingInterval";
                    if (iActionId == RestartClient.ID) //Actionid 8
                        return "RestartClient";
                    // IDs 9 to 38 follow in sequence without inline markers.
                    if (iActionId == ResumeMigration.ID)  
                        return "ResumeMigration";
                    // Worked example: GetActionName(10) fails every earlier test (-1, then 0
                    // through 9) and returns "MeasureBandwidth" here. GetActionName(39) fails them
                    // all and falls through to "Unknown".
                    if (iActionId == MeasureBandwidth.ID)  
                        return "MeasureBandwidth";
                    if (iActionId == PreMigrationCheck.ID)  
                        return "PreMigrationCheck";
                    if (iActionId == DisplayMessageOnClient.ID)
                        return "DisplayMessageOnClient";
                    if (iActionId == RetrieveLogs.ID)
                        return "RetrieveLogs";
                    if (iActionId == InstallMSI.ID)
                        return "InstallMSI";
                    if (iActionId == ClearActionQueue.ID)
                        return "ClearActionQueue";
                    if (iActionId == GetBusinessRules.ID)
                        return "GetBusinessRules";
                    if (iActionId == GetProfileSelection.ID)
                        return "GetProfileSelection";
                    if (iActionId == RevertToOriginalProfile.ID)
                        return "RevertToOriginalProfile";
                    if (iActionId == RepairProfile.ID)
                        return "RepairProfile";
                    if (iActionId == UpdateMigrationData.ID)
                        return "UpdateMigrationData";
                    if (iActionId == GetEmailConfiguration.ID)
                        return "GetEmailConfiguration";
                    if (iActionId == SignOutUser.ID)
                        return "SignOutUser";
                    if (iActionId == RequestUserSignIn.ID)
                        return "RequestUserSignIn";
                    if (iActionId == VerifyAutodiscover.ID)
                        return "VerifyAutodiscover";
                    if (iActionId == RequestUserDestPassword.ID)
                        return "RequestUserDestPassword";
                    if (iActionId == SetAutodiscoverRegistryKeys.ID)
                        return "SetAutodiscoverRegistryKeys";
                    if (iActionId == ResetAutodiscoverRegistryKeys.ID)
                        return "ResetAutodiscoverRegistryKeys";
                    if (iActionId == SetOffice2013C2RRegistryKeys.ID)
                        return "SetOffice2013C2RRegistryKeys";
                    if (iActionId == RetrieveUserEmailPassword.ID)
                        return "RetrieveUserEmailPassword";
                    if (iActionId == SetUseLocalCredentialsRegistryKeys.ID)
                        return "SetUseLocalCredentialsRegistryKeys";
                    if (iActionId == ResetUseLocalCredentialsRegistryKeys.ID)
                        return "ResetUseLocalCredentialsRegistryKeys";
                    if (iActionId == RunDesktopSetup.ID)
                        return "RunDesktopSetup";
                    if (iActionId == TroubleshootPassword.ID)
                        return "TroubleshootPassword";
                    if (iActionId == EnableOutlookLogging.ID)
                        return "EnableOutlookLogging";
                    if (iActionId == DisableOutlookLogging.ID)
                        return "DisableOutlookLogging";
                    if (iActionId == RestartOutlook.ID)
                        return "RestartOutlook";
                    // Each branch returns a string literal, so renaming an action class does not
                    // change the name reported for it. The literal must be edited by hand as well.
                    if (iActionId == VerifyPassword.ID)
                        return "VerifyPassword";
                    // The returned name differs from the class name; callers that log or compare
                    // names will see "GenerateNewSCMToken".
                    if (iActionId == GetIoTToken.ID)
                        return "GenerateNewSCMToken";

                    // Any ID without a matching action class ends up here, including new ones left
                    // out of this chain.
                    return "Unknown";
                }
                catch
                {
                    return "Invalid Actionid";
                }
            }

            /// <summary>
            /// Reporting this ID tells the server the client has nothing pending.
            /// </summary>
            public static class ClientReady
            {
                /// <summary>
                /// C# copies const values into every assembly that reads them at compile time.
                /// Changing an ID therefore needs those callers rebuilt, or they keep comparing
                /// against the old number.
                /// </summary>
                public const int ID = 0;
                /// <summary>
                /// GetActionName returns its own literals and never reads Description. A
                /// description can therefore differ from the reported name, as with ID 6, whose
                /// description is "Update/Uninstall CYDATIA" while its name is "UpdateApplication".
                /// </summary>
                public static string Description = "Client is ready for action";
            }

            /// <summary>
            /// Report Application Error Event to WCF Service. 
            /// </summary>
            public static class ReportError
            {
                /// <summary>
                /// Negative, so it can never clash with the IDs the service hands out, which start
                /// at 0.
                /// </summary>
                public const int ID = -1;
                /// <summary>
                /// Because this field is assignable, code elsewhere can replace the text reported
                /// for error events without rebuilding this library.
                /// </summary>
                public static string Description = "Report Application Error";
            }

            /// <summary>
            /// Default Action. Otherwise ClientReady.
            /// </summary>
            public static class DelayPolling
            {
                /// <summary>
                /// Its summary names this the default action, but nothing in this class picks a
                /// default. ClientReady and DelayPolling are just adjacent IDs, 0 and 1.
                /// </summary>
                public const int ID = 1;
                public static string Description = "Delay polling";
            }

            /// <summary>
            /// Actionid 2: Client will use Post to send inventory.
            /// </summary>
            public static class RequestInventory
            {
                public const int ID = 2;
                /// <summary>
                /// The description names the Post inventory method, while GetActionName reports
                /// this action only as "RequestInventory".
                /// </summary>
                public static string Description = "Send PC information via Post inventory method";
            }

            /// <summary>
            /// From ClientReady onward the IDs rise by one per class in declaration order, ending
            /// at 38, so the next free value is 39. Nothing in the code checks that two classes
            /// hold different IDs, and a duplicate compiles without warning.
            /// </summary>
            public static class SetupProfile
            {
                public const int ID = 3;
                public static string Description = "Setup profile in Outlook";
            }

            public static class DeleteProfile
            {
                public const int ID = 4;
                public static string Description = "Delete profile in Outlook";
            }

            public static class MigrateProfile
            {
                public const int ID = 5;
                public static string Description = "Migrate mail to new profile";
            }

            public static class UpdateApplication
            {
                public const int ID = 6;
                public static string Description = "Update/Uninstall CYDATIA";
            }

            public static class ChangePollingInterval
            {
                public const int ID = 7;
                public static string Description = "Change polling interval";
            }

            public static class RestartClient
            {
                public const int ID = 8;
                public static string Description = "Restart Client";
            }

            public static class ResumeMigration
            {
                public const int ID = 9;
                public static string Description = "Resume Migration";
            }

            public static class MeasureBandwidth
            {
                public const int ID = 10;
                public static string Description = "Measure Bandwidth";
            }

            public static class PreMigrationCheck
            {
                public const int ID = 11;
                public static string Description = "Pre-migration Check";
            }

            public static class DisplayMessageOnClient
            {
                public const int ID = 12;
                public static string Description = "Display Message On Client";
            }

            public static class RetrieveLogs
            {
                public const int ID = 13;
                public static string Description = "Retrieve Logs";
            }

            public static class InstallMSI
            {
                public const int ID = 14;
                public static string Description = "Install MSI";
            }

            public static class ClearActionQueue
            {
                public const int ID = 15;
                public static string Description = "Clear Action Queue";
            }

            public static class GetBusinessRules
            {
                public const int ID = 16;
                public static string Description = "Get Business Rules";
            }

            public static class GetProfileSelection
            {
                public const int ID = 17;
                /// <summary>
                /// From here through ID 20, and again for IDs 33 to 35, the description repeats the
                /// class name with no spaces. Most other descriptions are spaced words.
                /// </summary>
                public static string Description = "GetProfileSelection";
            }

            public static class RevertToOriginalProfile
            {
                public const int ID = 18;
                public static string Description = "RevertToOriginalProfile";
            }

            public static class RepairProfile
            {
                public const int ID = 19;
                public static string Description = "RepairProfile";
            }

            public static class UpdateMigrationData
            {
                public const int ID = 20;
                public static string Description = "UpdateMigrationData";
            }

            public static class GetEmailConfiguration
            {
                public const int ID = 21;
                public static string Description = "Get Email Configuration";
            }

            public static class SignOutUser
            {
                public const int ID = 22;
                public static string Description = "Sign Out User";
            }

            public static class RequestUserSignIn
            {
                public const int ID = 23;
                public static string Description = "Request User Sign In";
            }

            public static class VerifyAutodiscover
            {
                public const int ID = 24;
                public static string Description = "Verify Autodiscover";
            }

            public static class RequestUserDestPassword
            {
                public const int ID = 25;
                /// <summary>
                /// Only the text here describes how the password is obtained. The ID and the name
                /// from GetActionName carry no such detail.
                /// </summary>
                public static string Description = "Request User Destination Password via Prompt";
            }

            public static class SetAutodiscoverRegistryKeys
            {
                public const int ID = 26;
                public static string Description = "Set Autodiscover Registry Keys";
            }

            public static class ResetAutodiscoverRegistryKeys
            {
                public const int ID = 27;
                public static string Description = "Reset Autodiscover Registry Keys";
            }

            public static class SetOffice2013C2RRegistryKeys
            {
                public const int ID = 28;
                /// <summary>
                /// The version number appears only inside the description and the class name. The
                /// ID itself is just 28 in the sequence.
                /// </summary>
                public static string Description = "Set Office 2013 C2R Registry Keys";
            }

            public static class RetrieveUserEmailPassword
            {
                public const int ID = 29;
                public static string Description = "Retrieve User Email Password via CredMgr";
            }

            public static class SetUseLocalCredentialsRegistryKeys
            {
                public const int ID = 30;
                /// <summary>
                /// The description's wording, "UseLocalCredential", is singular while the class
                /// name says "Credentials". Any code that matches on this text must use the
                /// description's exact spelling.
                /// </summary>
                public static string Description = "Set UseLocalCredential Registry Keys";
            }

            public static class ResetUseLocalCredentialsRegistryKeys
            {
                public const int ID = 31;
                public static string Description = "Reset UseLocalCredential Registry Keys";
            }

            public static class RunDesktopSetup
            {
                public const int ID = 32;
                public static string Description = "Run DesktopSetup";
            }

            public static class TroubleshootPassword
            {
                public const int ID = 33;
                public static string Description = "TroubleshootPassword";
            }

            public static class EnableOutlookLogging
            {
                public const int ID = 34;
                public static string Description = "EnableOutlookLogging";
            }

            public static class DisableOutlookLogging
            {
                public const int ID = 35;
                public static string Description = "DisableOutlookLogging";
            }

            public static class RestartOutlook
            {
                public const int ID = 36;
                public static string Description = "Restart Outlook";
            }

            public static class VerifyPassword
            {
                public const int ID = 37;
                public static string Description = "Verify Password";
            }

            public static class GetIoTToken
            {
                public const int ID = 38;
                /// <summary>
                /// This description and GetActionName's returned name both refer to an SCM token,
                /// while the class is named GetIoTToken. Code that looks the action up by class
                /// name and code that reads the reported name will therefore see different words.
                /// </summary>
                public static string Description = "Generate new SCM Token";
            }

            /// <summary>
            /// Status strings reported back for each action the client receives.
            /// </summary>
            public static class ActionStatus
            {
                /// <summary>
                /// These statuses sit inside Actions, so they are reached as
                /// WebServiceConstants.Actions.ActionStatus.Completed. Like the other strings, they
                /// are assignable fields and not const.
                /// </summary>
                public static string Completed = "Completed";
                public static string Failed = "Failed";
                public static string Pending = "Pending";
                public static string Ignored = "Ignored";
            }
        }

        /// <summary>
        /// The spelling of UnknowError and its value are left as they are, since other code may
        /// match the exact text.
        /// </summary>
        public static class ErrorCodes
        {
            /// <summary>
            /// The value contains a space ("Unknow Error") while the field name does not. Because
            /// it is const, its text is copied into callers at compile time, just like the action
            /// IDs.
            /// </summary>
            public const string UnknowError = "Unknow Error";
            /// <summary>
            /// Numeric code for a failed sign-in; it is outside the action ID range.
            /// </summary>
            public const int AuthenticationFailCode = 1000;
        }

        /// <summary>
        /// Event ids of the migration failures the client logs; the values are the ones its
        /// migrator logs for the same failures.
        /// </summary>
        public static class Client2App
        {
            /// <summary>
            /// The enum's underlying type is int, so (int)Errors.SourceScanFailed gives 2000402.
            /// Every member has an explicit value, which leaves the gap from 2000405 to 2000430
            /// unused.
            /// </summary>
            public enum Errors
            {
                MigrationKnownFailWithMessage = 2000400,
                MigrateStoreGetFailed = 2000401,
                SourceScanFailed = 2000402,
                DestinationPreScanFailed = 2000403,
                DestinationPostScanFailed = 2000404,
                /// <summary>
                /// A member added after this one without an explicit value would take the previous
                /// value plus one, 2000432. Setting each value explicitly keeps the numbers from
                /// shifting when members are inserted or reordered.
                /// </summary>
                MigrateStoreMigrateFolderFailed = 2000431
            }
        }
    }
}
