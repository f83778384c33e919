/*
 * Runs as a helper process that carries out one command named on its command line and reports the
 * outcome over a pipe. Main resolves its dependencies from a Ninject kernel into static fields and
 * sets up logging. It then reads the action and the response pipe name, and for MIGRATE it reads
 * eight more arguments and passes them to RedemptionManager.PerformMigrationScopes. Every outcome,
 * whether success, failure or a usage error, is written into one HelperActionResultData, which
 * SendActionResultData serializes to Base64 and sends to the client. The process then stays alive
 * for five more minutes.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using AsyncPipes;
using GALLANIX.RALDEZO.Common;
using GALLANIX.RALDEZO.EventManagement;
using Ninject;
using BravoTro.MigrationAssistant.ClientFramework;
using BravoTro.MigrationAssistant.Common;
using BravoTro.MigrationAssistant.Common.Constants;
using BravoTro.MigrationAssistant.Helpers;
using BravoTro.MigrationAssistant.Helpers.Automation;
using BravoTro.MigrationAssistant.Helpers.Logging;
using BravoTro.MigrationAssistant.Helpers.Storage;
using Common;

[assembly: CYDATIA.Client.Events.Model.Attributes.EventOrigin(CYDATIA.Client.Events.Model.EventOrigin.Migrator)]

namespace Outlook2016Migrator
{
    internal class Program
    {
        /// <summary>
        /// Filled once at the start of Main. The MigrationEngine getter passes these to the
        /// RedemptionManager constructor, so all of them must be set before that getter is first
        /// read.
        /// </summary>
        private static IEventDispatcher _eventDispatcher;
        private static ICommunications _communications;
        private static IAutomationHelper _automationHelper;
        private static IRedemptionHelper _redemptionHelper;
        private static ISharedOperations _sharedOperations;
        private static IDialogSearchHelper _dialogSearchHelper;
        private static IClientOperations _clientOperations;
        private static string ApplicationTitle = "Outlook 2016 Migrator";
        /// <summary>
        /// IntPtr.Size is 8 in a 64-bit process and 4 in a 32-bit one, so this reports how the
        /// process is running; it is used only in the startup log line.
        /// </summary>
        private static bool IsCompiledAs64Bit = IntPtr.Size == 8;
        /// <summary>
        /// Null until MigrationEngine is first read; from then on that same instance is returned.
        /// </summary>
        private static volatile RedemptionManager _migrationEngine;

        private static void Main(string[] args)
        {
            #region Initial Logging

            // The event dispatcher must be resolved before SetupLogging, because it is passed in
            // there.
            var myKernel = NinjectKernelConfig.GenerateKernel();
            _eventDispatcher = myKernel.Get<IEventDispatcher>();
            _communications = myKernel.Get<ICommunications>();
            _automationHelper = myKernel.Get<IAutomationHelper>();
            _redemptionHelper = myKernel.Get<IRedemptionHelper>();
            _sharedOperations = myKernel.Get<ISharedOperations>();
            _dialogSearchHelper = myKernel.Get<IDialogSearchHelper>();
            _clientOperations = myKernel.Get<IClientOperations>();

            LoggingHelper.SetupLogging(ApplicationConstants.LocalFiles.LogFiles.Migrator, _eventDispatcher);
            // Makes sure an exit line is logged whenever the process ends, including after the
            // final sleep.
            AppDomain.CurrentDomain.ProcessExit += CurrentDomain_ProcessExit;

            ClientAppLogging.Log(
                "====================================================================================================",
                TraceEventType.Verbose);

            ClientAppLogging.Log(
                $"Starting BravoTro {ApplicationTitle} Version: {AppSettings.AppVersion} Dated: {AppSettings.AppVersionDate:yyyy.MM.dd} running as {(IsCompiledAs64Bit ? "x64" : "x86")} LogFiles at {ApplicationConstants.SystemFolders.CYDATIAAppDataFolder}",
                TraceEventType.Information);

            #endregion

            // All responses and actions sent to this one action. That way all results and responses are handled the same.
            var helperActionResultData = new HelperActionResultData("N/A", Guid.Empty) { success = false };

            // args[0] is the action and args[1] is the response pipe name. Any action needs at
            // least these two.
            var numberOfFirstParameters = 2;
            if (args.Count() < numberOfFirstParameters)
            {
                // The action is never set on this path, so the result is sent with the initial
                // action "N/A" and success false.
                DisplayUsage();
                helperActionResultData.reason = "Missing command line parameters";
            }
            else
            {
                // Upper-casing lets "migrate" or "Migrate" match the MIGRATE case.
                var action = args[0].ToUpperInvariant();
                // Stored before the switch so that usage errors inside the switch are still sent
                // to this pipe further down.
                ProcessHelper.responsePipeName = args[1];

                // All responses and actions sent to this one action. That way all results and responses are handled the same.
                helperActionResultData.action = action;

                switch (action)
                {
                    case "MIGRATE":
                        // MIGRATE needs arguments at indexes 2 to 9, so ten in total; an eleventh
                        // is optional. With exactly 10 arguments this passes, and MigrationOption
                        // becomes "".
                        if (args.Count() < numberOfFirstParameters + 8)
                        {
                            DisplayUsage();
                            helperActionResultData.success = false;
                            helperActionResultData.reason = $"Too few MIGRATE parameters: {args.Count()}";
                        }
                        else
                        {
                            // Catches failures while reading the arguments, for example in
                            // DecryptWithUserScope, that happen before the migration call starts.
                            try
                            {
                                #region Process Parameters

                                ClientAppLogging.Log("Parse the arguments", TraceEventType.Verbose);
                                // Argument layout after the two fixed ones: source address, source
                                // user, encrypted source password, destination address,
                                // destination user, destination auth type, encrypted destination
                                // password, profile name, and an optional option string.
                                string migrateFromEmailAddress = args[numberOfFirstParameters];
                                string migrateFromUserName = args[numberOfFirstParameters + 1];
                                string migrateFromPassword = StorageHelper.DecryptWithUserScope(args[numberOfFirstParameters + 2]); // Outlook-2016 only works on decrypted passwords
                                string migrateToEmailAddress = args[numberOfFirstParameters + 3];
                                string migrateToUserName = args[numberOfFirstParameters + 4];
                                string migrateToAuthType = args[numberOfFirstParameters + 5];
                                string migrateToPassword = StorageHelper.DecryptWithUserScope(args[numberOfFirstParameters + 6]);
                                string CommandLineProfileName = args[numberOfFirstParameters + 7];
                                // Upper-cased so that option matching downstream does not depend
                                // on how the caller cased it.
                                string MigrationOption = args.Count() > numberOfFirstParameters + 8 ? args[numberOfFirstParameters + 8].ToUpperInvariant() : "";

                                #endregion

                                ClientAppLogging.Log($"Outlook2016Migrator will migrate '{CommandLineProfileName}' from '{migrateFromEmailAddress}' to '{migrateToEmailAddress}'(options: '{MigrationOption}')", TraceEventType.Verbose);
                                ConsoleWriteLine($"Migrate '{CommandLineProfileName}' from '{migrateFromEmailAddress}' to '{migrateToEmailAddress}' (options: '{MigrationOption}')");

                                // The inner try turns a migration exception into a failure result
                                // with a readable reason. The outer try only logs errors from
                                // parsing.
                                try
                                {
                                    // The first read of MigrationEngine creates the
                                    // RedemptionManager with the dependencies resolved in Main.
                                    // The per-scope results it returns travel back to the client
                                    // in detailedResultsDict.
                                    helperActionResultData.detailedResultsDict = MigrationEngine.PerformMigrationScopes(migrateFromEmailAddress, migrateFromUserName, migrateFromPassword, migrateToEmailAddress, migrateToUserName,
                                        migrateToAuthType, migrateToPassword, CommandLineProfileName, MigrationOption);

                                    var successMessage = $"Successfully migrated '{CommandLineProfileName}' from '{migrateFromEmailAddress}' to '{migrateToEmailAddress}'";
                                    ConsoleWriteLine(successMessage);
                                    helperActionResultData.success = true;
                                    helperActionResultData.reason = successMessage;
                                }
                                catch (Exception e)
                                {
                                    // The reason sent to the client holds only this summary. The
                                    // exception text goes to ConsoleWriteLine and not into the
                                    // result.
                                    var failureMessage = $"Failed to migrate '{CommandLineProfileName}' from '{migrateFromEmailAddress}' to '{migrateToEmailAddress}' (options: '{MigrationOption}')";

                                    ConsoleWriteLine(failureMessage);
                                    ConsoleWriteLine(e.ToString());
                                    helperActionResultData.success = false;
                                    helperActionResultData.reason = failureMessage;
                                }
                            }
                            catch (Exception ex)
                            {
                                // On this path success stays false and reason keeps its value from
                                // before, while action is already "MIGRATE". The result is still
                                // sent below.
                                ClientAppLogging.Log(@"Exception in Outlook2016Migrator", ex, TraceEventType.Error, 7575757);
                            }
                        }
                        break;
                    default:
                        DisplayUsage();
                        helperActionResultData.reason = $"unrecognized command {action}";
                        break;
                }
            }

            // Provide the address for any responses, if not from a CommandLine error.
            helperActionResultData.recipient = ProcessHelper.responsePipeName;

            // Logged before sending, so the log records the outcome even if the pipe send fails.
            ClientAppLogging.Log($"Send ResultData with Success = {helperActionResultData.success} for {helperActionResultData.action} reason '{helperActionResultData.reason}' to {helperActionResultData.recipient}", TraceEventType.Information);
            // SendActionResultData catches and logs its own errors, so Main goes on to the sleep
            // whether or not the send worked.
            SendActionResultData(helperActionResultData.action, helperActionResultData);

            // 300000 ms is 5 minutes, which keeps the process running that long after the result
            // is sent, as the next log line says.
            Thread.Sleep(300000);
            ClientAppLogging.Log("Exiting Migrator - 5 minutes after sending result", TraceEventType.Verbose);
        }

        private static void ConsoleWriteLine(string s)
        {
        }

        /// <summary>
        /// Registered in Main; it logs when the process ends.
        /// </summary>
        private static void CurrentDomain_ProcessExit(object sender, EventArgs e)
        {
            ClientAppLogging.Log("Exiting Migrator", TraceEventType.Verbose);
        }

        /// <summary>
        ///     Send to client
        /// </summary>
        /// <param name="action"></param>
        /// <param name="creatorActionResultData"></param>
        public static void SendActionResultData(string action, HelperActionResultData creatorActionResultData)
        {
            try
            {
                // The whole result object, including detailedResultsDict, is serialized to a
                // Base64 string and sent as the body of one pipe message.
                var EncodedToken = creatorActionResultData.SerializeToBase64();
                // Addressed from the Migrator target to the Client target, with
                // "HelperActionResultData" as the message type so the receiver knows how to decode
                // the body.
                ProcessHelper.SendPipeMessage(ProcessHelper.ResponsePipe, ApplicationConstants.Pipe.Targets.Migrator,
                    ApplicationConstants.Pipe.Targets.Client, "HelperActionResultData", EncodedToken);
                ClientAppLogging.Log($"Sent resultData to '{ProcessHelper.ResponsePipe.PipeName}' for action {action} at {DateTime.UtcNow}", TraceEventType.Verbose);
            }
            catch (Exception ex)
            {
                // A failed send is logged here and not rethrown. The caller gets no signal that
                // the client never received the result.
                ConsoleWriteLine($"Unable to send helperActionResultData. {ex.Message} to '{ProcessHelper.ResponsePipe.PipeName}'");
                ClientAppLogging.Log($"Unable to send helperActionResultData. {ex.Message} to '{ProcessHelper.ResponsePipe.PipeName}'", TraceEventType.Error);
            }
        }

        /// <summary>
        ///     GetSingleton
        /// </summary>
        private static RedemptionManager MigrationEngine
        {
            // Builds the RedemptionManager from the static dependencies on first access and passes
            // null as its last constructor argument. Later reads return the same instance.
            get
            {
                // Singleton.
                // Taken from http://en.wikipedia.org/wiki/Singleton_pattern

                if (_migrationEngine == null)
                    _migrationEngine = new RedemptionManager(_eventDispatcher, _communications, _automationHelper, _redemptionHelper,
                        _sharedOperations, _dialogSearchHelper, _clientOperations, null);
                return _migrationEngine;
            }
        }

        private static void DisplayUsage()
        {
        }
    }
}
