/*
 * Runs an Outlook profile migration through Redemption and reports it to a client. The constructor
 * builds a RedemptionEngine, forwards its updates to the communications object and sets the
 * culture used by the shared resources. Small helpers send progress, milestone and completion
 * messages the same way. Static members read the Outlook version, create the ProfMan.Profiles COM
 * object on demand with one retry, and attach a Redemption session to a running Outlook to read
 * its profile. PerformMigrationScopes turns keyword strings into a ConfigurationSettings with one
 * store and hands it to the overload that takes that configuration.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using Redemption;
using MigrationEngine;
using MigrationEngine.Arguments;
using GALLANIX.Common.Types;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Reflection;

using Microsoft.CSharp.RuntimeBinder;
using Binder = Microsoft.CSharp.RuntimeBinder.Binder;

using BravoTro.MigrationAssistant.Common;
using BravoTro.MigrationAssistant.Helpers;
using BravoTro.MigrationAssistant.Helpers.Automation;
using BravoTro.MigrationAssistant.Helpers.Logging;
using BravoTro.MigrationAssistant.ClientFramework;
using GALLANIX.RALDEZO.EventManagement;
using BravoTro.MigrationAssistant.WebServiceObjects;

namespace Outlook2016Migrator
{
    public partial class RedemptionManager
    {
        /// <summary>
        /// Default for the totalNumberOfTasks parameter of UpdateProgress, so progress reads as
        /// task n of 10 unless a caller passes another total.
        /// </summary>
        private const int TOTAL_NUMBER_OF_MIGRATION_TASKS = 10;
        private string DeletedFolderID;   //Need to know deleted folder ID for deletion-on-copy.
        private string SentFolderID;        //Need to know sent folder ID for mailbox import.

        private readonly IEventDispatcher _eventDispatcher;
        private readonly Common.ICommunications _communications;
        private readonly IAutomationHelper _automationHelper;
        private readonly Common.IRedemptionHelper _redemptionHelper;
        private readonly ISharedOperations _sharedOperations;
        private readonly IDialogSearchHelper _dialogSearchHelper;
        /// <summary>
        /// Assigned only when the constructor receives a non-null culture; otherwise it stays null.
        /// </summary>
        private CultureInfo migrationCulture;
        /// <summary>
        /// The migration engine whose folder copy (MigrateFolders) this manager runs, with its
        /// progress sent on to the client.
        /// </summary>
        private readonly RedemptionEngine _folderMigrationEngine;


        /// <summary>
        /// Static, so the type is shared by every instance and assigned once by the
        /// ProfManClassType getter.
        /// </summary>
        private static Type _ProfManClassType;
        /// <summary>
        /// Static; overwritten with a freshly created instance every time ProfManProfiles is read,
        /// so it holds the most recent one.
        /// </summary>
        private static ProfMan.Profiles _Profiles;

        /// <summary>Fires an event when an update is available</summary>
        public event EventHandler OnUpdate;

        public event EventHandler OnMilestone;

        public event EventHandler OnError;

        public event EventHandler OnMigrationComplete;

        private double noLimitToMailBytes = Double.MaxValue;
        /// <summary>
        /// On each iteration of a loop through a store's folders, writes which folder we're on.
        /// </summary>
        private bool showMoreDetailedProgress = false;

        /// <summary>
        /// The engine is created before the other fields are assigned, and its handler uses the
        /// communications parameter captured by the lambda rather than the field. _eventDispatcher
        /// is assigned last, after the culture block has finished or has handled a
        /// CultureNotFoundException.
        /// </summary>
        public RedemptionManager(IEventDispatcher eventDispatcher, Common.ICommunications communications,
            IAutomationHelper automationHelper, Common.IRedemptionHelper redemptionHelper,
            ISharedOperations sharedOperations, IDialogSearchHelper dialogSearchHelper,
            IClientOperations clientOperations, CultureInfo culture = null)
        {
            _folderMigrationEngine = new RedemptionEngine(clientOperations, automationHelper, sharedOperations, dialogSearchHelper, culture);
            // The handler casts args to UpdateArgs, so an OnUpdate raised with any other EventArgs
            // type throws InvalidCastException inside the engine's raise.
            _folderMigrationEngine.OnUpdate += (sender, args) => communications.SendHelperMigrationUpdate((UpdateArgs)args);
            _communications = communications;
            _automationHelper = automationHelper;
            _redemptionHelper = redemptionHelper;
            _sharedOperations = sharedOperations;
            _dialogSearchHelper = dialogSearchHelper;
            try
            {
                // A given culture is applied both to the constructing thread's UI culture and to
                // the shared Resources class, so localized strings and logging agree.
                if (culture != null)
                {
                    migrationCulture = culture;

                    // Only the thread running the constructor is affected; other threads keep
                    // their own UI culture.
                    Thread.CurrentThread.CurrentUICulture = migrationCulture;
                    BravoTro.MigrationAssistant.Common.Properties.Resources.Culture = migrationCulture;
                    ClientAppLogging.Log(
                        string.Format("MigrationEngine Culture set to {0}",
                        Thread.CurrentThread.CurrentUICulture.Name),
                    TraceEventType.Information);
                }
                else // set resources to default culture as defined in Resources.Designer.cs
                {
                    // With no culture given, the resources follow the current UI culture and the
                    // thread itself is left unchanged.
                    BravoTro.MigrationAssistant.Common.Properties.Resources.Culture = CultureInfo.CurrentUICulture;
                    ClientAppLogging.Log(
                             string.Format("MigrationEngine Culture defaulting to {0}",
                             Thread.CurrentThread.CurrentUICulture.Name),
                         TraceEventType.Information);
                }
            }
            catch (CultureNotFoundException cnfe)
            {
                // The exception is logged and swallowed, so construction continues with whatever
                // culture the thread already had; the second log line records that culture.
                ClientAppLogging.Log(
                           string.Format("MigrationEngine Unable to instantiate culture {0}", cnfe.InvalidCultureName),
                           cnfe, TraceEventType.Error, 7575757);
                ClientAppLogging.Log(
                            string.Format("MigrationEngine Culture defaulting to {0}",
                            Thread.CurrentThread.CurrentUICulture.Name),
                        TraceEventType.Information);
            }

            _eventDispatcher = eventDispatcher;
        }

        /// <summary>
        /// Builds one UpdateArgs stamped with the current UTC time and sends it straight to the
        /// client; currentPercent defaults to 0 and the task number to 1.
        /// </summary>
        void UpdateProgress(string currentTask, double currentPercent = 0,
            int currentTaskNamber = 1, int totalNumberOfTasks = TOTAL_NUMBER_OF_MIGRATION_TASKS, bool bringToFront = false, bool nolog = false)
        {
            _communications.SendHelperMigrationUpdate(new MigrationEngine.UpdateArgs
            {
                CurrentTask = currentTask,
                PercentComplete = currentPercent,
                CurrentTaskNumber = currentTaskNamber,
                TotalNumberOfTasks = totalNumberOfTasks,
                BringToFront = bringToFront,
                LastUpdate = DateTime.UtcNow
            });
        }
        /// <summary>
        /// The milestone is sent to the client first and then written to the log with a fixed
        /// prefix.
        /// </summary>
        void UpdateMilestones(string message, bool passed, bool bringToFront)
        {
            _communications.SendHelperMigrationMilestone(new MilestoneArgs()
            {
                Message = message,
                Passed = passed,
                BringToFront = bringToFront
            });


            ClientAppLogging.Log(string.Format("RedemptionEngine Milestone: {0}", message), TraceEventType.Information);
        }

        /// <summary>
        /// Sends a single completion message carrying the success flag and the detailed results to
        /// the client.
        /// </summary>
        void TriggerMigrationComplete(bool success, DetailedResults detailedMigrationResults, bool bringToFront, ClientMigrationStatistics statistics = null)
        {
            _communications.SendHelperMigrationComplete(new MigrationEngine.CompletedArgs()
            {
                Success = success,
                DetailedResults = detailedMigrationResults,
                BringToFront = false
            });
        }

        /// <summary>
        /// Using Redemption, returns the first outlook version found
        /// Returns '1.1' if no version was found, which should be able be parsed into a 'Version'
        /// </summary>
        /// <returns>version number</returns>
        private static string GetOutlookVersionThroughRedemption()
        {
            // Stays "0.0" if creating the session or reading its profiles throws before
            // OutlookVersion is read.
            string retVal = "0.0";
            try
            {
                RDOSession session = RedemptionLoader.new_RDOSession();
                // The profile count is read only for the log line below.
                int profileCount = session.Profiles.Count;

                ClientAppLogging.Log(
                    string.Format(
                        "Created new RDOSession in GetOutlookVersionThroughRedemption with {0} profiles available",
                        profileCount), TraceEventType.Verbose);

                // The version string is assigned before it is parsed, so a string Version cannot
                // parse (for example "abc") is still returned after the FormatException is logged.
                retVal = session.OutlookVersion;

                Marshal.ReleaseComObject(session);

                // Parsing acts as a check only: a malformed string throws here and lands in the
                // catch below; the parsed value itself is not used.
                var version = new Version(retVal);

            }
            catch (Exception e)
            {
                ClientAppLogging.Log("Exception accessing outlook exe version", e, TraceEventType.Error, 1000114);
            }
            if (string.IsNullOrEmpty(retVal))
                retVal = "1.1";

            return retVal;
        }

        /// <summary>
        /// Opens the currently active Outlook session and extracts ProfileName and ConnectionMode properties.
        /// </summary>
        /// <param name="activeSession">Redemption session from previous Outlook connection</param>
        /// <param name="profileName">Out: Profile name as if from session.ProfileName</param>
        /// <param name="connectionMode">Out: Outlook connection mode as if from session.ExchangeConnectionMode</param>
        /// <returns></returns>
        public bool GetActiveProfileFromOutlookSession(RDOSession activeSession, out string profileName, out rdoExchangeConnectionMode connectionMode)
        {
            // These defaults are what callers get when Outlook is not running or attaching to it
            // fails; the return value then stays false.
            profileName = string.Empty;
            connectionMode = rdoExchangeConnectionMode.olNoExchange;
            bool done = false;

            //1. Try Assume Outlook is open and get its session
            int profileCount = activeSession.Profiles.Count;
            // The profile count is read only to be logged.
            ClientAppLogging.Log(
                string.Format(
                    "Created new RDOSession activeSession with {0} profiles available", profileCount),
                TraceEventType.Verbose);


            // Only a running Outlook is tried; otherwise the method returns false without touching
            // activeSession.MAPIOBJECT.
            if (OutlookProcess.isOutlookOpen())
            {
                try
                {
                    ClientAppLogging.Log(
                        string.Format(
                            "Outlook is open GetActiveProfileFromOutlookSession"),
                        TraceEventType.Verbose);

                    //Old-style COM object - This is the proper replacement for: 'new Microsoft.Office.Interop.Outlook.Application()'
                    Microsoft.Office.Interop.Outlook.Application activeOutlookInstance = (Microsoft.Office.Interop.Outlook.Application)Activator.CreateInstance(
                        typeof(Microsoft.Office.Interop.Outlook.Application));

                    // Activator.CreateInstance on the interop Application type binds to the
                    // running Outlook when one exists, so its Session is the open profile.
                    ClientAppLogging.Log(
                            string.Format(
                                "Attempt to use existing session in GetActiveProfileFromOutlookSession"),
                            TraceEventType.Verbose);
                    // Lending Outlook's MAPI session to the Redemption session makes ProfileName
                    // and ExchangeConnectionMode below describe the profile Outlook is using.
                    activeSession.MAPIOBJECT = activeOutlookInstance.Session.MAPIOBJECT;

                    // Only a non-null MAPI object counts as success; otherwise the outputs keep
                    // their defaults.
                    if (activeSession.MAPIOBJECT != null)
                    {
                        profileName = activeSession.ProfileName;
                        connectionMode = activeSession.ExchangeConnectionMode;
                        done = true;
                        ClientAppLogging.Log(
                                string.Format(
                                    "Existing Outlook session is open in profile '{0}' for GetActiveProfileFromOutlookSession", profileName),
                                TraceEventType.Verbose);
                    }
                    // reset Redemption's session reference
                    try
                    {
                        // Detaching before release leaves the caller's session with a null
                        // MAPIOBJECT, so it does not keep Outlook's session after this call; a
                        // failure here is logged without changing done.
                        activeSession.MAPIOBJECT = null;
                        Marshal.ReleaseComObject(activeOutlookInstance);
                    }
                    catch (Exception e)
                    {
                        ClientAppLogging.Log(
                            string.Format(
                                "Exception releasing ComObject in GetActiveProfileFromOutlookSession"),
                            e, TraceEventType.Error, 7575757);
                    }
                }
                catch (Exception e)
                {
                    // Any failure while attaching is logged and swallowed, and the method returns
                    // false unless the outputs had already been read.
                    ClientAppLogging.Log(
                            string.Format(
                                "Attempt to use existing session failed in GetActiveProfileFromOutlookSession"),
                            e, TraceEventType.Error, 7575757);
                }
            }

            return done;
        }


        #region ProfileManager
        /// <summary>
        /// Gets set when ProfileClassType is called, before exception can be thrown. 
        /// Once set, it will not change.
        /// </summary>
        private static void InitializeProfManClassType()
        {
            // Reading the property forces the one-time assignment of _ProfManClassType; the value
            // itself is discarded.
            var x = ProfManClassType;
        }


        private static bool IsInitializeProfManClassType
        {
            get
            {
                // True once the ProfManClassType getter has run at least once.
                return !(_ProfManClassType == null);
            }
        }


        /// <summary>
        /// Returns the ClassType of our COM object 'ProfMan.Profiles'
        /// If called before assigned, it is assigned.
        /// </summary>
        /// <exception cref="Exception">
        /// Throws an exception if the COM object isn't registered.
        /// </exception>
        private static Type ProfManClassType
        {
            get
            {

                // The first read assigns the type and logs it; later reads return the cached value
                // without logging.
                if (_ProfManClassType == null)
                {
                    ClientAppLogging.Log(
                        string.Format(
                            "Get ClassType of ProfMan.Profiles"),
                        TraceEventType.Verbose);

                    // The class of the ProgID "ProfMan.Profiles"; a missing registration shows up
                    // when it is created. Once set, the value is never reset.
                    _ProfManClassType = typeof(ProfMan.Profiles);

                    ClientAppLogging.Log(
                    string.Format(
                        "ClassType of ProfMan.Profiles = {0}", (_ProfManClassType == null ? "" : _ProfManClassType.ToString()) ),
                    TraceEventType.Verbose);
                }

                // Creating an instance from this type through ProfManProfilesRaw is where an
                // unregistered class shows up.
                return _ProfManClassType;
            }
        }



        /// <summary>
        /// If Outlook isn't on the machine, this will throw a COMException
        /// </summary>
        /// <returns>Returns ProfMan.Profiles instance</returns>
        private static ProfMan.Profiles GetProfManProfiles()
        {
            // Wraps ProfManProfiles so a COMException is logged separately from other failures;
            // both kinds are rethrown to the caller.
            try
            {
                return ProfManProfiles;
            }
            catch (COMException e)
            {
                ClientAppLogging.Log(
                    string.Format(
                        "COMException in ProfManProfiles. Class not found in registry."),
                    e, TraceEventType.Error, 2000379);
                throw e;
            }
            catch (Exception e)
            {
                ClientAppLogging.Log(
                    string.Format(
                        "Exception in GetProfManProfilesRaw."),
                    e, TraceEventType.Error, 2000379);
                throw e;
            }
        }



        /// <summary>
        /// This instance's set of profiles. There could presumably be more than one profile used during a migration.
        /// </summary>
        /// <exception cref="Exception">Throws an exception if the profile collection fails to open</exception>
        /// <exception cref="COMException">
        /// Throws an exception if COM objects can't be instantiated
        /// </exception>
        private static ProfMan.Profiles ProfManProfiles
        {
            get
            {
                // Each read creates a new instance rather than reusing the cached one, and stores
                // it in the static field before checking it.
                _Profiles = ProfManProfilesInstance();
                if (_Profiles == null)
                {
                    ClientAppLogging.Log(
                        string.Format(
                            "Failed to open profile collection."),
                        TraceEventType.Error, 2000373);
                    // A null from the factory becomes a generic Exception, which
                    // GetProfManProfiles logs and rethrows.
                    throw new Exception("Failed to open profiles collection.");
                }
                return _Profiles;
            }
        }


        private static ProfMan.Profiles ProfManProfilesInstance()
        {
            // Retry rule: a COMException or InvalidComObjectException gets exactly one more
            // attempt, and whatever that attempt throws propagates; TypeLoadException and any
            // other exception are logged and rethrown without a retry.
            try
            {
                return ProfManProfilesRaw();
            }
            catch (COMException e)
            {
                ClientAppLogging.Log(
                    string.Format(
                        "Exception in ProfManProfilesInstance. COMException. Re-register DLLs and try again. ClassType: '{0}'", ProfManClassType),
                    e, TraceEventType.Error, 2000373);
                // Second and last attempt; an exception here is not caught by this method.
                return ProfManProfilesRaw();
            }
            catch (InvalidComObjectException e)
            {
                ClientAppLogging.Log(
                    string.Format(
                        "Exception in ProfManProfilesInstance. InvalidComObjectException. Re-register DLLs and try again. ClassType: '{0}'", ProfManClassType),
                    e, TraceEventType.Error, 2000373);
                return ProfManProfilesRaw();
            }
            catch (TypeLoadException e)
            {
                ClientAppLogging.Log(
                    string.Format(
                        "Exception in ProfManProfilesInstance. TypeLoadException. Re-register DLLs and try again. ClassType: '{0}'", ProfManClassType),
                    e, TraceEventType.Error, 2000373);
                // No retry for a type-load failure, because creating the same type again would hit
                // the same error.
                throw e;
            }
            catch (Exception e)
            {
                ClientAppLogging.Log(
                    string.Format(
                        "Exception in ProfManProfilesInstance. Unexpected Type. Re-register DLLs and try again."),
                    e, TraceEventType.Error, 2000373);
                throw e;
            }
        }


        /// <summary>
        /// Returns an instance of the profile management COM object (handle to registered .NET DLL: ProfMan.Profiles)
        /// </summary>
        /// <returns></returns>
        private static ProfMan.Profiles ProfManProfilesRaw()
        {
            // A null result is turned into a COMException, so ProfManProfilesInstance treats it
            // like a failed creation and tries once more.
            ProfMan.Profiles profiles = (ProfMan.Profiles)Activator.CreateInstance(ProfManClassType);
            if (profiles == null)
            {
                throw new COMException("(ProfMan.Profiles)Activator.CreateInstance(ProfManClassType) returned null");
            }

            // Count is read on the new object only for the log line; an exception from it
            // propagates like a failed creation.
            ClientAppLogging.Log(
                string.Format(
                    "Created ProfMan.Profiles instance containing {0} profiles", profiles.Count),
                TraceEventType.Verbose);

            return profiles;
        }

        #endregion


        #region Newest migration process


        /// <summary>
        /// Builds a ConfigurationSettings from plain strings, maps keywords in scopes to scope
        /// names on a single store, runs the configuration overload and clears the password fields
        /// afterwards.
        /// </summary>
        public DetailedResults PerformMigrationScopes(string sourceProfileName, string sourceStoreName, string sourcepw,
            string destinationProfileName, string destinationEmailAddress, string destinationUserName, string destpw,
            string scopes, string options)
        {


            var config = new ConfigurationSettings();
            config.CacheModeOff = false;
            config.ProfileName = destinationProfileName;
            config.UserName365 = destinationUserName;
            config.EmailAddress365 = destinationEmailAddress;
            config.Password365 = destpw;
            config.SourceProfileName = sourceProfileName;
            config.SourceStoreName = sourceStoreName;
            config.SourcePassword = sourcepw; 
            // The raw keyword string is kept as well as the parsed scope list built below.
            config.MigrationSourceProtocol = scopes; //"MAIL, TASKS, NOTES, CALENDAR, CONTACT";  (up to 8 scopes can fit in this long.)
            // The destination session is always created fresh, because the destination profile is
            // made during the copy.
            config.UseExistingSessionOnDestination = false; //Creating the destination profile on the copy will fail if this is true.
            config.AddCredsToCredentialManager = true;

            config.KillOutlookIfItDoesNotClose = true; //We don't have a way to clear it out of RAM yet.
            // Options are matched by case-sensitive substring, so "avoidtemporarymailboxdialog" in
            // lower case does not set the flag, and a null options string throws
            // NullReferenceException.
            config.AvoidTemporaryMailboxDialog = options.Contains("AVOIDTEMPORARYMAILBOXDIALOG");
            config.OSTFileRename = options.Contains("OSTFILERENAME");
            config.StoreSettings = new MigrationStoreCollection();
            var storeConfig = new MigrationStore();
            // Each keyword is a case-sensitive substring test, so "NOTE" also matches "NOTES".
            // Scopes are added in the order of these checks, not the order they appear in the
            // string; for example "SENTITEMS, MAIL, NOTES" yields Mail, Notes, Sent Items.
            if (scopes.Contains("SWITCH"))
                storeConfig.Scopes.Add("Switch Profile");
            if (scopes.Contains("MAIL"))
                storeConfig.Scopes.Add("Mail");
            if (scopes.Contains("TASKS"))
                storeConfig.Scopes.Add("Tasks");
            if (scopes.Contains("CALENDAR"))
                storeConfig.Scopes.Add("Calendar");
            if (scopes.Contains("CONTACT"))
                storeConfig.Scopes.Add("Contacts");
            if (scopes.Contains("NOTE"))
                storeConfig.Scopes.Add("Notes");
            if (scopes.Contains("DELETED"))
                storeConfig.Scopes.Add("Deleted Items");
            if (scopes.Contains("SENTITEMS"))
                storeConfig.Scopes.Add("Sent Items");
            if (scopes.Contains("JOURNAL"))
                storeConfig.Scopes.Add("Journal Items");
            if (scopes.Contains("CATEGORIES"))
                storeConfig.Scopes.Add("Categories");
            if (scopes.Contains("RULE"))
                storeConfig.Scopes.Add("Rules");
            if (scopes.Contains("ATTACHPST"))
                storeConfig.Scopes.Add("PST Files");
            if (scopes.Contains("ATTACHSHARED"))
                storeConfig.Scopes.Add("Shared Mailboxes");
            if (scopes.Contains("AUTOCOMPLETE"))
                storeConfig.Scopes.Add("AutoComplete Data");
            // "CALOPTS" does not contain "CALENDAR", so Calendar Options can be chosen without
            // Calendar and the reverse.
            if (scopes.Contains("CALOPTS"))
                storeConfig.Scopes.Add("Calendar Options");
            if (scopes.Contains("SIGNATURE"))
                storeConfig.Scopes.Add("Signature Settings");
            if (scopes.Contains("JUNKOPTS"))
                storeConfig.Scopes.Add("Junk-Mail Options");


            // All chosen scopes go into this one store entry; the collection holds no other
            // stores.
            config.StoreSettings.Add(storeConfig);

            // The empty results object is passed in, and the variable is then replaced by whatever
            // the configuration overload returns.
            var detailedMigrationResults = new DetailedResults();
            // The results, scope by scope, go back to the caller, which hands them to the client.
            detailedMigrationResults = PerformMigrationScopes(config, detailedMigrationResults);
            // Once the migration returns, both password fields on the local config are replaced
            // with a fixed run of spaces before the results go back to the caller.
            config.Password365 = "                                                            ";
            config.SourcePassword = "                                                            ";
            return detailedMigrationResults;
        }
        #endregion

    }
}
