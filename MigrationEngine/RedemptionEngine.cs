/*
 * Wraps Outlook profile discovery and Redemption (RDO) MAPI access for the migration engine. It
 * reports the Outlook version, lists mail profiles through either ProfMan or Redemption, opens
 * Redemption sessions with a retry that first starts Outlook, finds OST paths, and reads store,
 * account and profile names. The Safe* helpers keep COM exceptions from escaping by returning
 * placeholder strings such as ExceptionInStore, ExceptionInProfileName or "Null" and writing a log
 * entry. Three of them pass the exception message to IsFileNotFoundErrorValid, which checks
 * whether a file named in a Redemption error really exists and clears its read-only flag if so.
 * The constructor stores the injected collaborators and applies the requested UI culture.
 */
using CA = GALLANIX.Common.Types;
using Common;
using GALLANIX.RALDEZO.Common;
using Office = Microsoft.Office.Core;
using Outlook = Microsoft.Office.Interop.Outlook;
using ProfMan;
using Redemption;
using BravoTro.MigrationAssistant.ClientFramework;
using BravoTro.MigrationAssistant.Common;
using BravoTro.MigrationAssistant.Helpers;
using BravoTro.MigrationAssistant.Helpers.Automation;
using BravoTro.MigrationAssistant.Helpers.Logging;
using BravoTro.MigrationAssistant.WebServiceObjects;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO.Compression;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.ServiceModel.Dispatcher;
using System.Security.Principal;
using System.Security;
using System.Text.RegularExpressions;
using System.Threading;

namespace MigrationEngine
{
    public partial class RedemptionEngine : IMigrationEngine, IProgressReporter
    {
        /// <summary>
        /// Initialised to the largest finite double, the same value as Double.MaxValue.
        /// </summary>
        private double noLimitToMailBytes = 1.7976931348623157E+308D;
        private string DeletedFolderID;
        private string SentFolderID;
        private bool showMoreDetailedProgress = false;
        private const int TOTAL_NUMBER_OF_MIGRATION_TASKS = 10;
        private System.Globalization.CultureInfo migrationCulture;
        #region IMigrationEngine Members

        public event EventHandler OnUpdate;
        public event EventHandler OnMilestone;
        public event EventHandler OnError;
        public event EventHandler OnMigrationComplete;
        #endregion

        #region Private variables

        //The migration assistant common code
        private IClientOperations _clientOperations;

        //Autmoation Helper
        private IAutomationHelper _automationHelper;

        //Shared operations utility
        private ISharedOperations _sharedOperations;

        //Dialog Search Helper.
        private IDialogSearchHelper _dialogSearchHelper;

        #endregion

        #region Constructor

        /// <summary>
        /// Default constructor
        /// </summary>
        public RedemptionEngine(IClientOperations clientOperations, IAutomationHelper automationHelper,
            ISharedOperations sharedOperations, IDialogSearchHelper dialogSearchHelper, System.Globalization.CultureInfo culture)
        {
            // The four collaborators are stored exactly as given; the constructor does not
            // null-check them.
            _clientOperations = clientOperations;
            _automationHelper = automationHelper;
            _sharedOperations = sharedOperations;
            _dialogSearchHelper = dialogSearchHelper;

            // Set the culture
            try
            {
                // With a null culture nothing changes, and the thread keeps whatever UI culture it
                // already had; only the log line records which one that is.
                if (culture != null)
                {
                    migrationCulture = culture;

                    // CurrentUICulture is per thread, so only the constructing thread switches
                    // language. The Resources.Culture assignment on the next line is set on the
                    // resource type itself rather than on this instance.
                    Thread.CurrentThread.CurrentUICulture = migrationCulture;
                    BravoTro.MigrationAssistant.Common.Properties.Resources.Culture = migrationCulture;
                    ClientAppLogging.Log(string.Format("MigrationEngine Culture set to {0}", Thread.CurrentThread.CurrentUICulture.Name), System.Diagnostics.TraceEventType.Information);
                }
                else
                    ClientAppLogging.Log(string.Format("MigrationEngine Culture defaulting to {0}", Thread.CurrentThread.CurrentUICulture.Name), System.Diagnostics.TraceEventType.Information);
            }
            catch (System.Globalization.CultureNotFoundException ex)
            {
                // Logs the failure and then falls through to log the thread's unchanged culture,
                // so construction still succeeds without the requested culture.
                ClientAppLogging.Log(string.Format("MigrationEngine Unable to instantiate culture {0}", ex.InvalidCultureName),
                                     ex,
                                     System.Diagnostics.TraceEventType.Error,
                                     BravoTro.MigrationAssistant.Common.Properties.ExceptionIDs.CALL_FAILED);
                ClientAppLogging.Log(string.Format("MigrationEngine Culture defaulting to {0}", Thread.CurrentThread.CurrentUICulture.Name), System.Diagnostics.TraceEventType.Information);
            }
        }
        private static Type _ProfManClassType;

        private ProfMan.Profiles _Profiles;

        #endregion

        /// <summary>
        /// Reads the Outlook version from an existing session. The Version constructor only
        /// validates the string and its result is discarded. If reading OutlookVersion throws,
        /// "0.0" is returned. If only the parse throws, the unparsed string from the session is
        /// still returned. An empty or null version becomes "1.1".
        /// </summary>
        private static string GetOutlookVersionFromSession(RDOSession session)
        {
            string outlookVersion = "0.0";
            try
            {
                // When this read succeeds, its value is kept even if the following Version parse
                // fails.
                outlookVersion = session.OutlookVersion;
                System.Version outlookVersionObj = new System.Version(outlookVersion);
            }
            catch (Exception ex)
            { ClientAppLogging.Log("Exception accessing outlook version", ex, System.Diagnostics.TraceEventType.Error, 1000114); }
            // Reached after both success and failure; "1.1" replaces only a null or empty value,
            // not "0.0".
            if (string.IsNullOrEmpty(outlookVersion))
                outlookVersion = "1.1";
            return outlookVersion;
        }

        /// <summary>
        /// Same result rules as GetOutlookVersionFromSession, but it creates its own session
        /// through RedemptionLoader and releases the COM object once the version string has been
        /// read.
        /// </summary>
        private static string GetOutlookVersionThroughRedemption()
        {
            string outlookVersion = "0.0";
            try
            {
                RDOSession session = Redemption.RedemptionLoader.new_RDOSession();
                outlookVersion = session.OutlookVersion;
                // Releases the session before the version string is validated, so a parse failure
                // on the next line does not skip the release.
                Marshal.ReleaseComObject(session);
                System.Version outlookVersionObj = new System.Version(outlookVersion);
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log("Exception accessing outlook version", ex, System.Diagnostics.TraceEventType.Error, 1000114);
            }
            if (string.IsNullOrEmpty(outlookVersion))
                outlookVersion = "1.1";
            return outlookVersion;
        }

        /// <summary>
        /// Chooses the profile source. Both branches return the default profile first, when one is
        /// chosen, followed by the other profiles in enumeration order.
        /// </summary>
        public List<string> GetListOfProfiles(out string defaultProfile, bool skipBravoTroProfiles = true, bool useProfMan = true)
        {
            if (useProfMan)
                return GetListOfProfilesUsingProfMan(out defaultProfile, skipBravoTroProfiles);
            else
                return GetListOfProfilesUsingRedemption(out defaultProfile, skipBravoTroProfiles);
        }

        /// <summary>
        /// Builds the list from ProfMan. If Outlook is not set to prompt for a profile and the
        /// default is not tool-generated, the default is placed first and reported through
        /// defaultProfile. Every other profile follows, except tool-generated ones when
        /// skipBravoTroProfiles is true. Example: profiles Work (default), Test_sk and Home with
        /// skipping on give [Work, Home] and defaultProfile "Work". If Test_sk were the default,
        /// defaultProfile stays empty and the result is [Work, Home], or [Work, Test_sk, Home] with
        /// skipping off.
        /// </summary>
        private List<string> GetListOfProfilesUsingProfMan(out string defaultProfile, bool skipBravoTroProfiles = true)
        {
            // Set first, so callers get an empty string rather than an unassigned value on every
            // early failure path.
            defaultProfile = string.Empty;

            List<string> profileList = new List<string>();

            ProfMan.Profiles profiles = ProfManProfiles;

            try
            {
                // When Outlook prompts for a profile at logon, no default is reported, and every
                // profile is listed in the loop below.
                if (BravoTro.MigrationAssistant.Helpers.OfficeHelper.IsPickLogonProfile() == false)
                {
                    string defaultProfileName = string.Empty;
                    if (profiles.Count > 0)
                    {
                        try
                        {
                            // A failure reading the default profile is logged here and does not
                            // stop the enumeration that follows.
                            ProfMan.Profile defaultprof = profiles.DefaultProfile;
                            defaultProfileName = defaultprof.Name;
                            if (!string.IsNullOrEmpty(defaultProfileName))
                            {
                                ClientAppLogging.Log(string.Format("Default profile found: {0}", defaultProfileName), System.Diagnostics.TraceEventType.Verbose);
                                // A tool-generated profile is never reported as the default,
                                // whatever skipBravoTroProfiles says. It may still appear later in
                                // the list when skipping is turned off.
                                if (!IsProfileNameBravoTroGenerated(defaultProfileName))
                                {
                                    defaultProfile = defaultProfileName;
                                    profileList.Add(defaultProfileName);
                                }
                                else
                                    ClientAppLogging.Log(string.Format("Will not treat profile created by BravoTro as default: {0}", defaultProfileName), System.Diagnostics.TraceEventType.Verbose);
                            }
                            else
                                ClientAppLogging.Log(string.Format("PickLogonProfile is not set, but default profile is empty."),
                                                         System.Diagnostics.TraceEventType.Verbose);
                        }
                        catch (Exception ex)
                        { ClientAppLogging.Log("Exception getting default profile", ex, System.Diagnostics.TraceEventType.Error, BravoTro.MigrationAssistant.Common.Properties.ExceptionIDs.CALL_FAILED); }
                    }
                    else
                        ClientAppLogging.Log(string.Format("PickLogonProfile is not set and there are no profiles."),
                                             System.Diagnostics.TraceEventType.Verbose);
                }
                else
                    ClientAppLogging.Log(string.Format("PickLogonProfile is set. No default profile can be selected."),
                                         System.Diagnostics.TraceEventType.Verbose);

                // ProfMan's collection is indexed from 1, so the loop runs 1..Count inclusive.
                for (int i = 1; i <= profiles.Count; i++)
                {
                    // The try sits inside the loop, so one unreadable profile is logged and
                    // skipped while the remaining profiles are still listed.
                    try
                    {
                        ProfMan.Profile curProf = profiles[i];
                        string profileName = curProf.Name;

                        //Omit default profile so it isn't repeated when querying for profiles
                        if (string.IsNullOrEmpty(defaultProfile) || !curProf.Name.Equals(defaultProfile))
                        {
                            if (skipBravoTroProfiles && IsProfileNameBravoTroGenerated(profileName))
                            {
                                ClientAppLogging.Log(string.Format("Skipping profile {0}.", profileName), System.Diagnostics.TraceEventType.Verbose);
                                // The continue has no effect beyond the if/else; skipped names are
                                // simply not added.
                                continue;
                            }
                            else
                                profileList.Add(profileName);
                        }
                    }
                    catch (Exception ex)
                    { ClientAppLogging.Log(string.Format("Exception getting profile #{0}", i), ex, System.Diagnostics.TraceEventType.Error, BravoTro.MigrationAssistant.Common.Properties.ExceptionIDs.CALL_FAILED); }
                }
            }
            catch (Exception ex)
            { ClientAppLogging.Log("Exception in GetListOfProfiles", ex, System.Diagnostics.TraceEventType.Error, BravoTro.MigrationAssistant.Common.Properties.ExceptionIDs.CALL_FAILED); }

            // Clears only this local reference; the ProfManProfiles source object is not released
            // here.
            profiles = null;
            return profileList;
        }

        /// <summary>
        /// Matches case-insensitively: a name ending in "_sk" or starting with "O365_" counts as
        /// tool-generated, for example "Finance_SK" or "o365_user". ToLower and ToUpper use the
        /// current culture, and a null name throws.
        /// </summary>
        private static bool IsProfileNameBravoTroGenerated(string profileName)
        {
            return profileName.ToLower().EndsWith("_sk") || profileName.ToUpper().StartsWith("O365_");
        }

        /// <summary>
        /// Redemption-based counterpart of the ProfMan list with the same default-first, skip and
        /// de-duplication rules. Its loop has no per-profile try, so an exception on any item ends
        /// enumeration. The outer catch logs it and the profiles gathered so far are returned.
        /// </summary>
        public List<string> GetListOfProfilesUsingRedemption(out string defaultProfile, bool skipBravoTroProfiles = true)
        {
            defaultProfile = string.Empty;

            List<string> profileList = new List<string>();

            // Creates the RDO session directly through COM activation rather than through
            // RedemptionLoader, and no logon is done; only the profile list is read.
            RDOSession session = (RDOSession)Activator.CreateInstance(typeof(RDOSession));
            RDOProfiles profiles = session.Profiles;

            try
            {
                if (BravoTro.MigrationAssistant.Helpers.OfficeHelper.IsPickLogonProfile() == false)
                {
                    string defaultProfileName = string.Empty;
                    if (profiles.Count > 0)
                    {
                        try
                        {
                            // Any exception here is swallowed silently and leaves the name empty,
                            // which then takes the "default profile is empty" log branch below.
                            defaultProfileName = session.Profiles.DefaultProfileName;
                        }
                        catch (Exception ex)
                        { /** no default profile found. We should not get this far because this should be null. */ }
                        if (!string.IsNullOrEmpty(defaultProfileName))
                        {
                            ClientAppLogging.Log(string.Format("Default profile found: {0}", defaultProfileName), System.Diagnostics.TraceEventType.Verbose);
                            if (!IsProfileNameBravoTroGenerated(defaultProfileName))
                            {
                                defaultProfile = defaultProfileName;
                                profileList.Add(defaultProfileName);
                            }
                            else
                                ClientAppLogging.Log(string.Format("Will not treat profile created by BravoTro as default: {0}", defaultProfileName), System.Diagnostics.TraceEventType.Verbose);
                        }
                        else
                            ClientAppLogging.Log(string.Format("PickLogonProfile is not set, but default profile is empty."),
                                                         System.Diagnostics.TraceEventType.Verbose);
                    }
                    else
                        ClientAppLogging.Log(string.Format("PickLogonProfile is not set and there are no profiles."),
                                             System.Diagnostics.TraceEventType.Verbose);
                }
                else
                    ClientAppLogging.Log(string.Format("PickLogonProfile is set. No default profile can be selected."),
                                         System.Diagnostics.TraceEventType.Verbose);

                for (int i = 1; i <= profiles.Count; i++)
                {
                    // RDOProfiles.Item returns the profile name as a string, again using 1-based
                    // indexes.
                    string profileName = profiles.Item(i);

                    //Omit default profile so it isn't repeated when querying for profiles
                    if (string.IsNullOrEmpty(defaultProfile) || !profileName.Equals(defaultProfile))
                    {
                        if (skipBravoTroProfiles && IsProfileNameBravoTroGenerated(profileName))
                        {
                            ClientAppLogging.Log(string.Format("Skipping profile {0}.", profileName), System.Diagnostics.TraceEventType.Verbose);
                            continue;
                        }
                        else
                            profileList.Add(profileName);
                    }
                }
            }
            catch (Exception ex)
            { ClientAppLogging.Log("Exception in GetListOfProfiles", ex, System.Diagnostics.TraceEventType.Error, BravoTro.MigrationAssistant.Common.Properties.ExceptionIDs.CALL_FAILED); }

            return profileList;
        }

        /// <summary>
        /// Gets a new RDO session. On a COMException it logs, starts Outlook if Outlook is
        /// installed but not running, waits a fixed 10 seconds and tries once more. An exception
        /// thrown by that retry leaves the method directly, because a sibling catch clause does not
        /// handle exceptions raised inside another catch block. Any other exception is logged and
        /// rethrown.
        /// </summary>
        private static RDOSession SafeGetRDOSession()
        {
            try
            {
                return Redemption.RedemptionLoader.new_RDOSession();
            }
            catch (COMException crex)
            {
                ClientAppLogging.Log(string.Format("COMException in SafeGetRDOSession. Re-register DLLs and make sure Outlook is open"),
                                     crex,
                                 System.Diagnostics.TraceEventType.Error,
                                     2000379);

                // If the Outlook path is absent, or Outlook is already open, the retry happens
                // immediately without starting anything or waiting.
                if (BravoTro.MigrationAssistant.Helpers.OfficeHelper.IsOutlookPathPresent())
                {
                    if (!BravoTro.MigrationAssistant.Helpers.OutlookProcess.isOutlookOpen())
                    {
                        ClientAppLogging.Log("Opening Outlook - minimized", System.Diagnostics.TraceEventType.Verbose);
                        if (!BravoTro.MigrationAssistant.Helpers.OutlookProcess.openOutlook())
                        { ClientAppLogging.Log("SafeGetRDOSession failed and Could not open Outlook", System.Diagnostics.TraceEventType.Verbose); }
                        else
                            ClientAppLogging.Log("Opening Outlook minimized to create RDOSession", System.Diagnostics.TraceEventType.Verbose);
                        // The wait runs whether or not openOutlook reported success.
                        Thread.Sleep(10000);
                    }
                }

                return Redemption.RedemptionLoader.new_RDOSession();
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log(string.Format("Exception in SafeGetRDOSession."),
                                     ex,
                                     System.Diagnostics.TraceEventType.Error,
                                     2000379);
                throw ex;
            }
        }

        /// <summary>
        /// Logs on to the Exchange mailbox with the given credentials in a fresh session and reads
        /// the OST path of the store holding the default Inbox. It returns "Unknown" when any step
        /// throws or when that store is not an Exchange mailbox store. An empty OstPath from
        /// Redemption is returned as is.
        /// </summary>
        public string GetDefaultOSTPathOnProfile(string username, string profilepw)
        {
            string ostPath = "Unknown";
            try
            {
                ClientAppLogging.Log(
                     string.Format("GetDefaultOSTPathOnProfile: create session"),
                     System.Diagnostics.TraceEventType.Verbose);
                RDOSession session = Redemption.RedemptionLoader.new_RDOSession();
                // Turns off Redemption's short MAPI timeout for this session, since the logon and
                // store calls that follow may run longer.
                session.MAPITimeoutShort = false;

                ClientAppLogging.Log(
                     string.Format("GetDefaultOSTPathOnProfile: Try to get logged on"),
                     System.Diagnostics.TraceEventType.Verbose);
                session.LogonExchangeMailbox(username, profilepw);

                ClientAppLogging.Log(
                     string.Format("GetDefaultOSTPathOnProfile: Logged on"),
                     System.Diagnostics.TraceEventType.Verbose);

                RDOFolder inbox = session.GetDefaultFolder(rdoDefaultFolders.olFolderInbox);
                // The as cast yields null for non-Exchange stores such as a PST, which leaves
                // ostPath at "Unknown" without throwing.
                RDOExchangeMailboxStore store = inbox.Store as RDOExchangeMailboxStore;
                if (store != null)
                {
                    ostPath = store.OstPath;
                }

                ClientAppLogging.Log(
                     "GetDefaultOSTPathOnProfile: path: " + ostPath,
                     System.Diagnostics.TraceEventType.Verbose);

                // Logoff happens only on the success path; the helper's return value replaces the
                // local reference.
                session = SafeLogOffAndReleaseSession(session, "GetDefaultOSTPathOnProfile");
                ClientAppLogging.Log(string.Format("GetDefaultOSTPathOnProfile: Logged off"),
                     System.Diagnostics.TraceEventType.Verbose);
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log(string.Format("Exception attempting to determine OST path"),
                                     ex,
                                     System.Diagnostics.TraceEventType.Warning,
                                     0);
            }
            return ostPath;
        }

        /// <summary>
        /// Works like GetDefaultOSTPathOnProfile but on a session the caller has already logged on
        /// and still owns. It returns an empty string instead of "Unknown" on failure or for a
        /// non-Exchange store, and it never logs the session off.
        /// </summary>
        private string GetOSTPathForDefaultInbox(RDOSession session)
        {
            string ostPath = string.Empty;
            try
            {
                RDOFolder inbox = session.GetDefaultFolder(rdoDefaultFolders.olFolderInbox);
                RDOExchangeMailboxStore store = inbox.Store as RDOExchangeMailboxStore;
                if (store != null)
                {
                    ostPath = store.OstPath;
                }

                ClientAppLogging.Log(string.Format("GetDefaultOSTPathOnProfile: path: {0}", ostPath), System.Diagnostics.TraceEventType.Verbose);
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log(string.Format("Exception attempting to determine OST path"),
                                     ex,
                                     System.Diagnostics.TraceEventType.Warning,
                                     0);
            }
            return ostPath;
        }

        /// <summary>
        /// Returns the session's profile name, or the ExceptionInProfileName placeholder when
        /// reading it throws. The exception message is passed to IsFileNotFoundErrorValid only for
        /// its logging and read-only side effects; its result is not used.
        /// </summary>
        private static string SafeGetSessionProfileName(RDOSession session)
        {
            //53165: Clean up log messages generated when Redemption throws exceptions
            string profileName = ExceptionInProfileName;
            try
            {
                profileName = session.ProfileName;
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log(string.Format("Exception in SafeGetSessionProfileName()"), ex,
                                        System.Diagnostics.TraceEventType.Verbose,
                                        0);

                string errString = ex.Message;
                IsFileNotFoundErrorValid(errString);
            }
            return profileName;
        }

        /// <summary>
        /// Returns the store's account, or null when the store is null, has no account, or throws.
        /// On an exception it reads StoreKind only to pick the log text: PST stores, Unicode or
        /// ANSI, get a short note, while other stores get the exception logged. The StoreAccount
        /// property is read up to three times, and each read is a separate COM call.
        /// </summary>
        private static RDOAccount SafeGetStoreAccount(RDOStore store, string storename)
        {
            RDOAccount account = null;
            if (store != null)
            {
                try
                {
                    RDOAccount testAccount = store.StoreAccount;
                    if (store.StoreAccount != null)
                    {
                        ClientAppLogging.Log(string.Format("StoreAccount is not null in SafeGetStoreAccount() on {0}", storename), 
                            System.Diagnostics.TraceEventType.Verbose);
                        account = store.StoreAccount;
                        if (account == null)
                        {
                            ClientAppLogging.Log(string.Format("StoreAccount is not an account object in SafeGetStoreAccount() on {0}. It's a {1}", storename, testAccount.GetType().Name),
                                                System.Diagnostics.TraceEventType.Verbose);
                        }
                    }
                    else
                    {
                        ClientAppLogging.Log(string.Format("StoreAccount is null in SafeGetStoreAccount() on {0}", storename),
                                            System.Diagnostics.TraceEventType.Verbose);
                    }
                }
                catch (Exception ex)
                {
                    // StoreKind is read in its own try because the store may fail again. An
                    // unreadable kind stays skUnknown and is logged as a non-PST store.
                    TxStoreKind storeKind = TxStoreKind.skUnknown;
                    try { storeKind = store.StoreKind; }
                    catch { }
                    if (storeKind == TxStoreKind.skPstUnicode || storeKind == TxStoreKind.skPstAnsi)

                    {
                        ClientAppLogging.Log(string.Format("Can't get account on PST store '{0}'. {1}", storename, ex.Message),
                                          System.Diagnostics.TraceEventType.Verbose);
                    }
                    else
                    {
                        ClientAppLogging.Log(string.Format("Exception in SafeGetStoreAccount() on non-PST store '{0}'", storename, storeKind.ToString()), ex,
                                              System.Diagnostics.TraceEventType.Verbose);
                    }
                }
            }
            return account;
        }

        /// <summary>
        /// Returns account.Name, or the ExceptionInProfileName placeholder on any exception. A null
        /// account also lands in the catch through a NullReferenceException.
        /// </summary>
        private static string SafeGetAccountName(RDOAccount account)
        {
            //53165: Clean up log messages generated when Redemption throws exceptions
            string accountName = ExceptionInProfileName;
            try
            {
                accountName = account.Name;
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log(string.Format("Exception in SafeGetAccountName()"), ex,
                                        System.Diagnostics.TraceEventType.Verbose,
                                        0);
            }
            return accountName;
        }

        /// <summary>
        /// Reads store.Name with one direct COM call, returns "Null" for a null store and
        /// ExceptionInStore on any exception. Unlike SafeGetStoreNameBase, it passes a null or
        /// empty name through unchanged and does not look at the error text.
        /// </summary>
        private static string SafeGetStoreNameImmediate(RDOStore store)
        {
            if (store == null)
                return "Null";

            try
            {
                ClientAppLogging.Log(string.Format("Getting store name directly"),
                                        System.Diagnostics.TraceEventType.Verbose);

                return store.Name;
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log(string.Format("Timeout exception in SafeGetStoreName()"), ex,
                                        System.Diagnostics.TraceEventType.Verbose,
                                        0);
                return ExceptionInStore;
            }
        }

        /// <summary>
        /// Returns "Null" for a null store and otherwise defers to SafeGetStoreNameBase. That
        /// method catches its own COM errors, so this outer catch only sees exceptions thrown
        /// outside those inner try blocks.
        /// </summary>
        private static string SafeGetStoreName(RDOStore store)
        {
            if (store == null)
                return "Null";

            try
            {
                ClientAppLogging.Log(string.Format("Call SafeGetStoreName to get storename"),
                                        System.Diagnostics.TraceEventType.Verbose);

                return SafeGetStoreNameBase(store);
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log(string.Format("Timeout exception in SafeGetStoreName()"), ex,
                                        System.Diagnostics.TraceEventType.Verbose,
                                        0);
                return ExceptionInStore;
            }
        }
        /// <summary>
        /// Takes an object so that non-store COM objects can be passed. It returns "Null" for null
        /// and "Not a valid store" when the object is not an RDOStore. Otherwise it returns the
        /// store name, "" for a null or empty name, or ExceptionInStore if reading the name throws.
        /// StoreKind is read only for the log line, and a failure there does not change the result.
        /// </summary>
        private static string SafeGetStoreNameBase(object storeObj)
        {
            string storeName = "Null";
            if (storeObj == null)
            {
                ClientAppLogging.Log(string.Format("SafeGetStoreNameBase() - StoreObj is null - Returning StoreName: '{0}'", storeName),
                                      System.Diagnostics.TraceEventType.Verbose);
                return "Null";
            }

            RDOStore store = storeObj as RDOStore;
            if (store == null)
            {
                ClientAppLogging.Log(string.Format("SafeGetStoreNameBase() - StoreObj is not an RDOStore - It is an: '{0}'", storeObj.GetType().Name),
                                      System.Diagnostics.TraceEventType.Verbose);
                return "Not a valid store";
            }

            // Preset to the placeholder, so it remains the result whenever store.Name throws.
            storeName = ExceptionInStore;
            try
            {
                storeName = store.Name;
                if (string.IsNullOrEmpty(storeName))
                {
                    // Normalises a null name to an empty string, so callers never receive null
                    // from this path.
                    storeName = "";
                    ClientAppLogging.Log(string.Format("SafeGetStoreNameBase() found a null store.Name and will replace it with blank"),
                                      System.Diagnostics.TraceEventType.Verbose);

                }
            }
            catch (Exception ex)
            {
                //53165: Clean up log messages generated when Redemption throws exceptions
                ClientAppLogging.Log(string.Format("Exception in SafeGetStoreNameBase()"), ex,
                                        System.Diagnostics.TraceEventType.Verbose,
                                        0);

                string errString = ex.Message;
                IsFileNotFoundErrorValid(errString);
            }
            // Defaults to the skUnknown text so that the log line still has a value when StoreKind
            // cannot be read.
            string storeKindstr = TxStoreKind.skUnknown.ToString();
            try
            {
                storeKindstr = store.StoreKind.ToString();
                ClientAppLogging.Log(string.Format("SafeGetStoreNameBase() - Returning StoreName: '{0}' (store Kind: '{1}')", storeName, storeKindstr),
                                      System.Diagnostics.TraceEventType.Verbose);
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log(string.Format("SafeGetStoreNameBase() - Returning StoreName: '{0}' (store Kind: '{1}')", storeName, ex.Message),
                                      System.Diagnostics.TraceEventType.Verbose);
            }
            return storeName;
        }

        /// <summary>
        /// Returns the name and sets storeKind through ref. If the name cannot be read but the kind
        /// can, a suffix marks the placeholder. For example, a primary Exchange mailbox gives
        /// ExceptionInStore + " - Exchange" and a Unicode PST gives ExceptionInStore + " - PST".
        /// ANSI PSTs and every other kind get no suffix. A null store throws on both reads, so the
        /// result is ExceptionInStore with kind skUnknown.
        /// </summary>
        private static string SafeGetStoreNameAndKind(RDOStore store, ref TxStoreKind storeKind)
        {
            string storeName = ExceptionInStore;
            try
            {
                storeName = store.Name;
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log(string.Format("Exception in SafeGetStoreNameAndKind()"), ex,
                                        System.Diagnostics.TraceEventType.Verbose,
                                        0);

                string errString = ex.Message;
                IsFileNotFoundErrorValid(errString);
            }
            // Resets the caller's value first, so a failed StoreKind read always reports skUnknown
            // rather than whatever the caller passed in.
            storeKind = TxStoreKind.skUnknown;
            try
            {
                storeKind = store.StoreKind;
                // Compares with ==, which for strings compares contents, so the suffix is added
                // only when the name read failed and left the placeholder in place.
                if (storeName == ExceptionInStore)
                {
                    if (storeKind == TxStoreKind.skPrimaryExchangeMailbox)
                    {
                        storeName = ExceptionInStore + " - Exchange";
                    }
                    else if (storeKind == TxStoreKind.skPstUnicode)
                    {
                        storeName = ExceptionInStore + " - PST";
                    }
                }
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log(string.Format("Exception in SafeGetStoreName() getting storeKind"), ex,
                                        System.Diagnostics.TraceEventType.Verbose,
                                        0);
            }
            ClientAppLogging.Log(string.Format("SafeGetStoreNameAndKind() - Returning StoreName: '{0}' and Kind: '{1}'", storeName, storeKind.ToString()),
                                  System.Diagnostics.TraceEventType.Verbose);
            return storeName;
        }

        //53165: Clean up log messages generated when Redemption throws exceptions
        /// <summary>
        /// Key is to detect real errors and ignore bogus Redemption COMException for RDOSessionClass
        /// 
        /// Class factory for component with CLSID {29ab7a12-b531-450e-8f7a-ea94c2f3c05f} failed due to the following error: 80040154.
        ///     This may mean your Outlook installation is corrupt. 
        ///     If so, you need to call ReInstall() method of RDOMapiInstaller.dll and/or reinstall Outlook. 
        ///     In addition, for some versions of Outlook, there may be conflicts with antivirus, Group Policy and Outlook security update KB935853 and hardening changes (KB830346, KB249340, and KB830351). 
        ///     Make sure that you try using the ReInstall() method first to correct any installation issues.
        /// 
        /// Class Members apparently throw this because Outlook fails to find the file. Not useful in this case when the file does exist and has already been created
        /// 
        /// Also bogus:
        /// System.AccessViolationException: 'OutlookContext' failed to process notification 'AfterDelete' from 'Extension' because of System.AccessViolationException: Attempted to read or write protected memory. 
        /// This is often an indication that other memory is corrupt.   
        /// at Outlook.MAPIFolder.set_ViewsCollection(Views`) at Outlook.MAPIFolder.AttachToOutlookMAPIFolder(MAPIFolder olFolder)] System.Exception {System.AccessViolationException}  
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        private static bool IsFileNotFoundErrorValid(string str)
        {
            // Checks whether a Redemption error message names a file that actually exists.
            // Example: for "The file C:\a.pst cannot be found." the prefix "The file " is at index
            // 0 with length 9, and " cannot be found" is at index 17. Since 17 - 0 > 9, the
            // filename is Substring(9, 8) = "C:\a.pst". If that file exists, its read-only flag is
            // cleared and false is returned; if not, true is returned. Messages that match neither
            // pattern, and any exception, also give false.
            try
            {
                string deleteThisIfDone = "The file ";
                int deleteThisIfDoneLen = deleteThisIfDone.Length;
                string punctuation = " cannot be found";
                int errlen = str.IndexOf(deleteThisIfDone);
                int errlen2 = str.IndexOf(punctuation);
                // Falls back to the second message pattern only when the first suffix is missing.
                // If both are missing, errlen2 is -1, the length test fails, and the method
                // returns false.
                if (errlen2 < 0)
                {
                    punctuation = " is not an Outlook data file";
                    errlen2 = str.IndexOf(punctuation);
                }
                // Requires the prefix and a suffix that starts after the end of the prefix, so the
                // computed filename length is at least 1 and Substring cannot receive a negative
                // length.
                if (errlen >= 0 && errlen2 - errlen > deleteThisIfDoneLen)
                {
                    string filename = str.Substring(errlen + deleteThisIfDoneLen, errlen2 - errlen - deleteThisIfDoneLen);
                    if (System.IO.File.Exists(filename))
                    {
                        FileInfo fi = new FileInfo(filename);
                        ClientAppLogging.Log(string.Format("Bogus Redemption exception. File '{0}' exists created at utc {1} File Readonly {2} ", filename, fi.CreationTimeUtc, fi.IsReadOnly),
                                             System.Diagnostics.TraceEventType.Warning,
                                             0);
                        if (fi.IsReadOnly)
                        {
                            // Clears only the ReadOnly bit and keeps every other attribute by
                            // masking it out of the current attribute set.
                            System.IO.File.SetAttributes(filename, System.IO.File.GetAttributes(filename) & ~System.IO.FileAttributes.ReadOnly);
                            ClientAppLogging.Log(string.Format("Making File '{0}' writable at {1} Now is File Readonly: {2} ", filename,
                                            fi.CreationTimeUtc, fi.IsReadOnly),
                                           System.Diagnostics.TraceEventType.Warning,
                                           0);
                        }
                        //The Exception is bogus (at least code may need a 2 minute wait)
                        return false;
                    }
                    else
                    {
                        //the Exception is real
                        ClientAppLogging.Log(string.Format("Valid exception. File '{0}' does not exist", filename),
                                             System.Diagnostics.TraceEventType.Warning,
                                             0);
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log(string.Format("Exception attempting to determine if file exists"),
                                     ex,
                                     System.Diagnostics.TraceEventType.Warning,
                                     0);
            }
            return false;
        }

        /// <summary>
        /// Reports true only when an Outlook process is running and Outlook's own logged-on MAPI
        /// session uses a profile whose name equals profileName exactly, compared case-sensitively.
        /// Any exception, or a null MAPIOBJECT, gives false.
        /// </summary>
        private bool IsOutlookConnectedToProfile(string profileName)
        {
            if (OutlookProcess.isOutlookOpen())
            {
                try
                {
                    RDOSession session = (RDOSession)Activator.CreateInstance(typeof(RDOSession));
                    ClientAppLogging.Log(string.Format("Attempt to access existing session in IsProfileOpenInOutlook"),
                                     System.Diagnostics.TraceEventType.Verbose);
                    // Obtains Outlook's Application through COM activation.
                    Outlook.Application app = (Outlook.Application)Activator.CreateInstance(typeof(Outlook.Application));

                    // Assigning Outlook's MAPI session object attaches the Redemption session to
                    // the profile Outlook already has open, instead of logging on separately, so
                    // ProfileName then reports Outlook's profile.
                    session.MAPIOBJECT = app.Session.MAPIOBJECT;

                    if (session.MAPIOBJECT != null)
                        return session.ProfileName == profileName;
                }
                catch (Exception exRedName)
                {
                    //ignore exceptions. Cannot get the profile, can't be the right profile
                }
            }
            // Also reached when Outlook is not running, so a closed Outlook counts as not
            // connected to any profile.
            return false;
        }
    }
}
