/*
 * Migrates a mailbox's non-data settings from a source Outlook profile into a destination Exchange
 * mailbox store, using Redemption RDO sessions opened on both profiles. The main method picks a
 * source store: the named store if one is given and found, or else the source session's default
 * store. It then copies categories, searches and quick steps, and, only when the source session
 * was newly created, Exchange calendar, junk-mail and out-of-office settings. Next it attaches
 * shared mailboxes and PST files found in the source profile to the destination session, and
 * finally copies autocomplete entries. Progress is reported against three task numbers reserved
 * from the caller's counter. A helper takes the destination store out of cached mode by logging
 * the destination session off and back on.
 */
using System;
using System.Diagnostics;
using System.Text;
using GALLANIX.Common.Types;
using Domain.Model;
using Redemption;
using BravoTro.MigrationAssistant.ClientFramework;
using BravoTro.MigrationAssistant.Common;
using BravoTro.MigrationAssistant.Helpers;
using BravoTro.MigrationAssistant.Helpers.Logging;
using BravoTro.MigrationAssistant.Helpers.SystemHelpers.LocalDataStores.PersistedObjects;
using BravoTro.MigrationAssistant.WebServiceObjects;
using GALLANIX.RALDEZO.Common;
using ActionStatus = BravoTro.MigrationAssistant.Common.Constants.WebServiceConstants.Actions.ActionStatus;
using CommonResources = BravoTro.MigrationAssistant.Common.Properties.Resources;

namespace MigrationEngine
{
    public partial class RedemptionEngine : IMigrationEngine, IProgressReporter
    {
        /// <summary>
        /// Runs every non-data scope in a fixed order: source store, then settings, then additional
        /// stores, then autocomplete. Each scope that is skipped gets a status in
        /// detailedMigrationResults. Exceptions in the main body are logged and turned into a -1
        /// progress value rather than thrown, so the caller always gets control back.
        /// nextTaskNumber advances by three whatever the outcome.
        /// </summary>
        private void MigrateNonDataScopesPriorToReopeningOutlook(ConfigurationSettings configurationSettings, Configuration configuration,
                                                                 bool tryToUseExistingOutlookSessionForSourceSession, bool tryToUseExistingOutlookSessionForDestinationSession, 
                                                                 string sourceProfileName, string storeToMigrate, string userName, string destpw,
                                                                 DetailedResults detailedMigrationResults, bool doNotAttachAdditionalStores,
                                                                 ClientMigrationStatistics statistics, IssueReport issueReport3, StringBuilder sb, EmailData emailData, ref int nextTaskNumber)
        {
            // Filled in by GetSourceProfileSession through ref. It decides whether Exchange-only
            // settings (calendar, junk mail, out of office) are copied or recorded as Ignored.
            bool sourceSessionWasBrandNew = false;
            // Reserves three consecutive task numbers from the caller's counter. For example, if
            // nextTaskNumber is 5 on entry, settings use 5, additional stores use 6, autocomplete
            // uses 7, and the caller sees 8 afterwards.
            int primaryStoreChecksTaskNumber = nextTaskNumber++;
            int destinationTaskNumberForAdditionalStores = nextTaskNumber++;
            int destinationTaskNumberForAutoComplete = nextTaskNumber++;
            // Opening the source first means sourceSessionWasBrandNew is known before any scope
            // decisions are made below.
            RDOSession sessionSource = GetSourceProfileSession(sourceProfileName, statistics, ref sourceSessionWasBrandNew, sb);

            // Task 3 and a fraction of 0 mark the start of opening the destination profile. The
            // same task moves to 1/3 once the store name has been read.
            UpdateProgress(CommonResources.UpdateProgress_Opening_Destination_Profile, 0, 3, TOTAL_NUMBER_OF_MIGRATION_TASKS);
            bool shouldReleaseOutlookDestinationSession;
            // shouldReleaseOutlookDestinationSession comes back from the opener and decides, at
            // the end of this method, whether the destination session is logged off and released.
            RDOSession sessionDestination =
                GetOffice365ProfileSessionAndExchangeStore(configuration, tryToUseExistingOutlookSessionForDestinationSession, userName, destpw, out shouldReleaseOutlookDestinationSession);

            // Everything that uses the destination store sits in this try, so one failure ends the
            // remaining scopes but still reaches the session release below.
            try
            {
                // Every copy and attach call below writes into this destination store or its
                // session.
                RDOExchangeMailboxStore DestinationExchangeStore = GetExchangeMailboxStoreFromSession(sessionDestination);
                // Reading Name on the RDO store can throw. It is wrapped so that a failure there
                // only logs and reports -1, and migration goes on with the same store object.
                try
                {
                    ClientAppLogging.Log("Migrating to store named: \"" + DestinationExchangeStore.Name + "\"", TraceEventType.Information);
                    UpdateProgress(CommonResources.UpdateProgress_Opening_Destination_Profile, 1, 3, TOTAL_NUMBER_OF_MIGRATION_TASKS);
                }
                catch (Exception ex)
                {
                    ClientAppLogging.Log("Error accessing DestinationExchangeStore.Name.", ex, TraceEventType.Error, 2000386);
                    // Don't leave the path-wide progress bar in an indeterminate state
                    UpdateProgress(CommonResources.UpdateProgress_Opening_Destination_Profile, -1, 3, TOTAL_NUMBER_OF_MIGRATION_TASKS);
                }

                // Stays null when there is no source session, no usable store name, or the lookup
                // finds nothing. Null sends control to the default-store branch below.
                RDOStore MigrateFrom = null;
                // These flags are passed by ref into GetSourceStoreForMigration.
                bool firstStoreLookupFlag = false;
                bool secondStoreLookupFlag = false;
                if (sessionSource != null)
                {
                    // An empty value and the literal "N/A" are both treated as "no specific
                    // store". The lookup is skipped and MigrateFrom stays null.
                    if (string.IsNullOrEmpty(storeToMigrate) || storeToMigrate == "N/A")
                    {
                        ClientAppLogging.Log(
                            string.Format("No store to migrate '{1}' on profile '{0}' for non-data.", sourceProfileName,
                                          storeToMigrate), TraceEventType.Verbose);
                    }
                    else
                    {
                        ClientAppLogging.Log(
                            string.Format("Look for store to migrate '{1}' on profile '{0}' for non-data.", sourceProfileName,
                                          storeToMigrate), TraceEventType.Verbose);

                        // The two false arguments and the ref flags are handed to
                        // GetSourceStoreForMigration unchanged.
                        MigrateFrom = 
                            GetSourceStoreForMigration(storeToMigrate, sessionSource, false, false, ref firstStoreLookupFlag, ref secondStoreLookupFlag);
                    }
                }

                // Fallback path: with no explicit source store, settings are taken from the source
                // session's default store. That store may itself be null if there is no session or
                // it cannot be read.
                if (MigrateFrom == null)
                {
                    // Sends the client an intermediate migration update tagged with statistics.MR
                    // before the fallback work starts.
                    var newMigrationUpdate = new MigrationUpdate("Intermediate Migration Update - null source", migrationUpdateMarkEnum.intermediate, statistics.MR);
                    _clientOperations.SendMigrationUpdate(newMigrationUpdate);
                    RDOStore defaultStore = null;
                    // defaultStore stays null when there is no source session. Each scope below
                    // then either skips the copy or records a status instead of copying.
                    if (sessionSource != null) defaultStore = SafeGetDefaultStore(sessionSource.Stores);
                    UpdateProgress(string.Format(CommonResources.UpdateProgress_Migrating_Settings_From_0, defaultStore != null ? defaultStore.Name : string.Empty), 0, primaryStoreChecksTaskNumber, TOTAL_NUMBER_OF_MIGRATION_TASKS);

                    // Categories use task 3, not primaryStoreChecksTaskNumber. Without a default
                    // store the scope is recorded as Ignored.
                    bool areCategoriesInScope = AreCategoriesInScope(configuration);
                    if (areCategoriesInScope)
                    {
                        if (defaultStore != null)
                        {
                            UpdateProgress(CommonResources.UpdateProgress_Copying_Categories, 0, 3, TOTAL_NUMBER_OF_MIGRATION_TASKS);
                            CopyCategories(defaultStore, DestinationExchangeStore, statistics, detailedMigrationResults);
                        }
                        else
                            UpdateStatusInDetailedResults(detailedMigrationResults, "Categories", ActionStatus.Ignored);
                    }

                    // Searches are copied only when a default store exists. This branch records no
                    // status when the store is null.
                    if (configuration.Scopes.Contains("Searches"))
                    {
                        if (defaultStore != null)
                        {
                            UpdateProgress(CommonResources.UpdateProgress_Copying_Searches, 0.2, primaryStoreChecksTaskNumber, TOTAL_NUMBER_OF_MIGRATION_TASKS);
                            CopySearchs(defaultStore, DestinationExchangeStore, detailedMigrationResults);
                        }
                    }

                    // Quick steps follow the categories pattern: copy from the default store when
                    // present, otherwise record Ignored.
                    if (configuration.Scopes.Contains("Quick Steps"))
                    {
                        if (defaultStore != null)
                        {
                            UpdateProgress(CommonResources.UpdateProgress_Copying_QuickSteps, 0.4, primaryStoreChecksTaskNumber, TOTAL_NUMBER_OF_MIGRATION_TASKS);
                            CopyCustomQuickSteps(defaultStore, DestinationExchangeStore, detailedMigrationResults);
                        }
                        else
                            UpdateStatusInDetailedResults(detailedMigrationResults, "Quick Steps", ActionStatus.Ignored);
                    }


                    // Exchange-specific options are read only from a newly created source session.
                    // Otherwise those scopes are recorded as Ignored in the else branch.
                    if (sourceSessionWasBrandNew)
                    {
                        // The as-cast gives null when the default store is not an Exchange mailbox
                        // store, for example a PST-only profile. In that case calendar options are
                        // recorded as Failed.
                        RDOExchangeMailboxStore DefaultExchangeMailboxStore = defaultStore as RDOExchangeMailboxStore;

                        if (configuration.Scopes.Contains("Calendar Options"))
                        {
                            if (DefaultExchangeMailboxStore != null)
                            {
                                CopyExchangeCalendarOptions(DefaultExchangeMailboxStore, DestinationExchangeStore, detailedMigrationResults);
                            }
                            else
                                UpdateStatusInDetailedResults(detailedMigrationResults, "Calendar Options", ActionStatus.Failed);
                        }

                        if (configuration.Scopes.Contains("Junk-Mail Options"))
                        {
                            // Progress fractions on primaryStoreChecksTaskNumber step up through
                            // this branch: 0, 0.2, 0.4, 0.6, 0.8.
                            UpdateProgress(CommonResources.UpdateProgress_Copying_Junk_Email_Options, 0.6, primaryStoreChecksTaskNumber, TOTAL_NUMBER_OF_MIGRATION_TASKS);
                            CopyExchangeJunkMailOptions(DefaultExchangeMailboxStore, DestinationExchangeStore, detailedMigrationResults);
                        }

                        if (configuration.Scopes.Contains("Out Of Office Settings"))
                        {
                            UpdateProgress(CommonResources.UpdateProgress_Copying_Out_of_Office_settings, 0.8, primaryStoreChecksTaskNumber, TOTAL_NUMBER_OF_MIGRATION_TASKS);
                            CopyOutOfOfficeAssistantSettings(DefaultExchangeMailboxStore, DestinationExchangeStore, statistics, detailedMigrationResults);    
                        }

                        // In the default-store path, rules are never copied. When rules are in
                        // scope they are only recorded as Ignored, whether or not the session was
                        // brand new.
                        bool areRulesInScope = AreRulesInScope(configuration);
                        if (areRulesInScope)
                        {
                            {
                                UpdateStatusInDetailedResults(detailedMigrationResults, "Rules",
                                                              ActionStatus.Ignored);
                            }
                        }
                    }
                    else
                    {
                        // Without a brand-new source session, calendar and junk-mail options are
                        // recorded as Ignored rather than copied.
                        if (configuration.Scopes.Contains("Calendar Options"))
                            UpdateStatusInDetailedResults(detailedMigrationResults, "Calendar Options", ActionStatus.Ignored);

                        if (configuration.Scopes.Contains("Junk-Mail Options"))
                            UpdateStatusInDetailedResults(detailedMigrationResults, "Junk-Mail Options", ActionStatus.Ignored);

                        bool areRulesInScope = AreRulesInScope(configuration);
                        if (areRulesInScope)
                        {
                            UpdateStatusInDetailedResults(detailedMigrationResults, "Rules",
                                                          ActionStatus.Ignored);
                        }
                    }
                    // Closes the settings task for the default-store path. An empty store name is
                    // shown when there is no default store.
                    UpdateProgress(string.Format(CommonResources.UpdateProgress_Migrating_Settings_From_0, defaultStore != null ? defaultStore.Name : string.Empty), 2, primaryStoreChecksTaskNumber, TOTAL_NUMBER_OF_MIGRATION_TASKS);
                }
                else
                {
                    // Logging the source store name and starting its progress are guarded
                    // together. If reading Name throws here, the catch only logs, and the copy
                    // steps below still run.
                    try
                    {
                        ClientAppLogging.Log("Migrate from \"" + MigrateFrom.Name + "\"", TraceEventType.Information);
                        UpdateProgress(string.Format(CommonResources.UpdateProgress_Migrating_Settings_From_0, MigrateFrom.Name), 0, primaryStoreChecksTaskNumber, TOTAL_NUMBER_OF_MIGRATION_TASKS);
                    }
                    catch (Exception ex)
                    {
                        ClientAppLogging.Log("Error accessing MigrateFrom.Name.", ex, TraceEventType.Error, 2000385);
                    }

                    // Categories from an explicit source store use primaryStoreChecksTaskNumber at
                    // 0.2, unlike the default-store path, which reports on task 3.
                    bool areCategoriesInScope = AreCategoriesInScope(configuration);
                    {
                        if (areCategoriesInScope)
                        {
                            UpdateProgress(CommonResources.UpdateProgress_Copying_Categories, 0.2, primaryStoreChecksTaskNumber, TOTAL_NUMBER_OF_MIGRATION_TASKS);
                            CopyCategories(MigrateFrom, DestinationExchangeStore, statistics, detailedMigrationResults);
                        }
                    }

                    // With an explicit source store, searches and quick steps are copied without a
                    // null check. MigrateFrom is known to be non-null in this branch.
                    if (configuration.Scopes.Contains("Searches"))
                    {
                        UpdateProgress(CommonResources.UpdateProgress_Copying_Searches, 0.4, primaryStoreChecksTaskNumber, TOTAL_NUMBER_OF_MIGRATION_TASKS);
                        CopySearchs(MigrateFrom, DestinationExchangeStore, detailedMigrationResults);
                    }

                    if (configuration.Scopes.Contains("Quick Steps"))
                    {
                        UpdateProgress(CommonResources.UpdateProgress_Copying_QuickSteps, 0.5, primaryStoreChecksTaskNumber, TOTAL_NUMBER_OF_MIGRATION_TASKS);
                        CopyCustomQuickSteps(MigrateFrom, DestinationExchangeStore, detailedMigrationResults);
                    }

                    // When rules are in scope, their status is set to Ignored here and
                    // copyRulesFromOutlook is cleared, before the brand-new-session split below.
                    bool areRulesInScope = AreRulesInScope(configuration);
                    bool copyRulesFromOutlook = areRulesInScope;
                    if (areRulesInScope)
                    {
                        UpdateStatusInDetailedResults(detailedMigrationResults, "Rules", ActionStatus.Ignored);
                        copyRulesFromOutlook = false;
                    }

                    // Calendar, junk-mail and out-of-office settings are copied only when the
                    // session is brand new and the chosen store is an Exchange mailbox store. If
                    // the store is not Exchange, nothing is recorded for those scopes here.
                    if (sourceSessionWasBrandNew)
                    {
                        RDOExchangeMailboxStore ExchangeStore = MigrateFrom as RDOExchangeMailboxStore;
                        if (ExchangeStore != null)
                        {
                            if (copyRulesFromOutlook)
                                UpdateStatusInDetailedResults(detailedMigrationResults, "Rules", ActionStatus.Ignored);

                            if (configuration.Scopes.Contains("Calendar Options"))
                            {
                                // Fractions continue from the earlier steps on this path:
                                // categories 0.2, searches 0.4, quick steps 0.5, then calendar
                                // 0.7, junk mail 0.8 and out of office 0.9.
                                UpdateProgress(CommonResources.UpdateProgress_Copying_Exchange_Calendar_Options, 0.7, primaryStoreChecksTaskNumber, TOTAL_NUMBER_OF_MIGRATION_TASKS);
                                CopyExchangeCalendarOptions(ExchangeStore, DestinationExchangeStore, detailedMigrationResults);
                            }

                            if (configuration.Scopes.Contains("Junk-Mail Options"))
                            {
                                UpdateProgress(CommonResources.UpdateProgress_Copying_Exchange_Junk_Email_Options, 0.8, primaryStoreChecksTaskNumber, TOTAL_NUMBER_OF_MIGRATION_TASKS);
                                CopyExchangeJunkMailOptions(ExchangeStore, DestinationExchangeStore, detailedMigrationResults);
                            }
                            if (configuration.Scopes.Contains("Out Of Office Settings"))
                            {
                                UpdateProgress(CommonResources.UpdateProgress_Copying_Out_of_Office_settings, 0.9, primaryStoreChecksTaskNumber, TOTAL_NUMBER_OF_MIGRATION_TASKS);
                                CopyOutOfOfficeAssistantSettings(ExchangeStore, DestinationExchangeStore, statistics, detailedMigrationResults);
                            }
                        }
                    }
                    else
                    {
                        if (copyRulesFromOutlook)
                        {
                            CopyOutlookRules(MigrateFrom, DestinationExchangeStore, statistics, detailedMigrationResults);
                        }
                        // With a reused source session, each Exchange-only option that is in scope
                        // is recorded as Ignored.
                        if (configuration.Scopes.Contains("Calendar Options"))
                            UpdateStatusInDetailedResults(detailedMigrationResults, "Calendar Options", ActionStatus.Ignored);

                        if (configuration.Scopes.Contains("Junk-Mail Options"))
                            UpdateStatusInDetailedResults(detailedMigrationResults, "Junk-Mail Options", ActionStatus.Ignored);

                        if (configuration.Scopes.Contains("Out Of Office Settings"))
                            UpdateStatusInDetailedResults(detailedMigrationResults, "Out Of Office Settings", ActionStatus.Ignored);

                    }
                    // Marks the settings task complete (fraction 1) for the explicit-store path.
                    UpdateProgress(string.Format(CommonResources.UpdateProgress_Migrating_Settings_From_0, MigrateFrom.Name), 1, primaryStoreChecksTaskNumber, TOTAL_NUMBER_OF_MIGRATION_TASKS);
                }

                // PST files and shared mailboxes are handled together by one pass over the source
                // profile's stores. Each scope is then filtered inside the loop.
                bool configIncludesPsts = configuration.Scopes.Contains("PST Files");
                bool configIncludesSharedMailboxes = configuration.Scopes.Contains("Shared Mailboxes");

                // When neither scope is in scope, both are recorded as Ignored and the store pass
                // is skipped entirely.
                if (!configIncludesSharedMailboxes && !configIncludesPsts)
                {
                    ClientAppLogging.Log("Skipping shared mailbox and PST data file attachment.", TraceEventType.Verbose);
                    UpdateStatusInDetailedResults(detailedMigrationResults, "PST Files", ActionStatus.Ignored);
                    UpdateStatusInDetailedResults(detailedMigrationResults, "Shared Mailboxes", ActionStatus.Ignored);
                }
                else if (doNotAttachAdditionalStores)
                {
                    ClientAppLogging.Log("User opted not to attach additional data files.", TraceEventType.Verbose);
                    UpdateStatusInDetailedResults(detailedMigrationResults, "PST Files", ActionStatus.Ignored);
                    UpdateStatusInDetailedResults(detailedMigrationResults, "Shared Mailboxes", ActionStatus.Ignored);
                }
                else
                {
                    UpdateProgress(CommonResources.UpdateProgress_Checking_for_additional_data_files_to_attach, 0, destinationTaskNumberForAdditionalStores, TOTAL_NUMBER_OF_MIGRATION_TASKS);

                    // In-scope attachment scopes start out as Failed. They become Completed only
                    // after the loop finishes with no problems, so any exception that leaves the
                    // pass early keeps them Failed. Out-of-scope ones are recorded as Ignored.
                    UpdateStatusInDetailedResults(detailedMigrationResults, "PST Files", configIncludesPsts ? ActionStatus.Failed : ActionStatus.Ignored);
                    UpdateStatusInDetailedResults(detailedMigrationResults, "Shared Mailboxes", configIncludesSharedMailboxes ? ActionStatus.Failed : ActionStatus.Ignored);

                    try
                    {
                        // Attach additional stores (PSTs and shared mailboxes) that the user added to the source profile.
                        bool allStoresWereHandledCorrectly = true;
                        // Starts true and is cleared only when attaching a shared mailbox throws.
                        // Together with allStoresWereHandledCorrectly, it decides the final
                        // progress value and statuses.
                        bool possibleSharedMailboxWasExamined = true;
                        RDOStores stores = sessionSource.Stores;
                        if (stores != null && stores.Count > 0)
                        {
                            // The store collection is walked with indexes 1 through Count, and
                            // Item takes those same indexes.
                            for (int storeIndex = 1; storeIndex <= stores.Count; storeIndex++)
                            {
                                // Seeded with the index so that, if reading the store or its name
                                // throws, the catch below still has something to show. For
                                // example, "3" identifies the third store.
                                string storeName = storeIndex.ToString();
                                try
                                {
                                    RDOStore storeToAttach = stores.Item(storeIndex);

                                    storeName = SafeGetStoreName(storeToAttach);
                                    // ExceptionInStore is what SafeGetStoreName yields when the
                                    // name cannot be read. Such a store is not attached and makes
                                    // the PST Files status stay Failed.
                                    if (storeName == ExceptionInStore)
                                    {
                                        allStoresWereHandledCorrectly = false;
                                    }
                                    else if (IsDelegateStore(storeToAttach))
                                    {
                                        // skip this if configuration doesn't include shared mailboxes
                                        if (configIncludesSharedMailboxes)
                                        {
                                            // A delegate store with an empty name is only logged
                                            // and skipped. It does not clear either success flag.
                                            if (string.IsNullOrEmpty(storeName))
                                            {
                                                ClientAppLogging.Log("Skip attaching SharedMailbox with empty name", TraceEventType.Warning);
                                            }
                                            else
                                            {
                                                // Called before each shared-mailbox attach. It may
                                                // take the destination store out of cached mode and
                                                // log the destination session off and on again.
                                                bool ignoreReturned = TurnOffCachingIfOnAndReopenSession(configuration, shouldReleaseOutlookDestinationSession, sessionDestination,
                                                                                                  DestinationExchangeStore);

                                                // The fraction is the share of stores already
                                                // passed. For example, with 4 stores, the third
                                                // reports (3 - 1) / 4 = 0.5.
                                                UpdateProgress(CommonResources.UpdateProgress_Attaching_Shared_Data_File, (storeIndex - 1) / (double)stores.Count, 4, TOTAL_NUMBER_OF_MIGRATION_TASKS);
                                                var sm = storeName;
                                                ClientAppLogging.Log(
                                                    string.Format("Attach Shared Mailbox (Delegate) Exchange store: \"{0}\"", sm), TraceEventType.Information);
                                                try
                                                {
                                                    bool foundIt = false;
                                                    // Compare names manually to differentiate alias from Name
                                                    RDOAddressList gal = sessionDestination.AddressBook.GAL;
                                                    // Name resolution in the destination GAL can return
                                                    // several entries. The loop below keeps only an
                                                    // entry whose display Name equals the source store
                                                    // name exactly.
                                                    RDOAddressEntries resolvedNames = SafeResolveNameExInGAL(gal, sm);
                                                    if (resolvedNames != null)
                                                    {
                                                        int resolvedNamesCount = resolvedNames.Count;
                                                        RDOAddressEntry name = resolvedNames.GetFirst();
                                                        while (name != null)
                                                        {
                                                            // Only an exact, case-sensitive Name match is
                                                            // attached, by its SMTP address. The loop stops at
                                                            // the first match, so each shared mailbox is
                                                            // attached at most once per source store.
                                                            if (name.Name == sm)
                                                            {
                                                                foundIt = true;
                                                                string id = name.SMTPAddress;
                                                                sessionDestination.Stores.AddDelegateExchangeMailBoxStore(id);
                                                                statistics.NumberOfShareMailboxesAttached++;
                                                                ClientAppLogging.Log(
                                                                    string.Format("Attached shared mailbox with address '{0}' and type '{1}'", id,
                                                                                  name.Type), TraceEventType.Information);
                                                                break;
                                                            }
                                                            name = resolvedNames.GetNext();
                                                        }
                                                    }
                                                    // A shared mailbox that is not found in the GAL is
                                                    // only logged as a warning. The scope can still end
                                                    // as Completed.
                                                    if (!foundIt)
                                                        ClientAppLogging.Log(
                                                            string.Format("Could not find shared mailbox '{0}' in GAL", sm),
                                                            TraceEventType.Warning);
                                                }
                                                catch (Exception ex)
                                                {
                                                    ClientAppLogging.Log(
                                                        string.Format("Exception when attempting to attach shared mailbox '{0}'", sm), ex,
                                                        TraceEventType.Error, 2000395);
                                                    // Only an exception clears this flag. That keeps the
                                                    // Shared Mailboxes status at Failed and the progress
                                                    // at -1.
                                                    possibleSharedMailboxWasExamined = false;
                                                }
                                            }
                                        }
                                    }
                                    else if (configIncludesPsts)
                                    {
                                        // skip the default store for the profile, because it is already part of the source migration if there's data that's in scope within personal folders
                                        if (MigrateFrom != null && SafeGetStoreName(MigrateFrom).Equals(storeName, StringComparison.InvariantCultureIgnoreCase) && IsAnyDataInScope(configuration))
                                        {
                                            ClientAppLogging.Log(
                                                string.Format("Do not doubly attach source store: \"{0}\"", storeName),
                                                TraceEventType.Information);
                                        }
                                        else if (IsIMAPStore(storeToAttach))
                                        {
                                            ClientAppLogging.Log(
                                                string.Format("Do not attach IMAP store: \"{0}\"", storeName),
                                                TraceEventType.Information);
                                        }
                                        else if (IsMAPIStore(storeToAttach))
                                        {
                                            ClientAppLogging.Log(
                                                string.Format("Do not attach MAPI store: \"{0}\"", storeName),
                                                TraceEventType.Information);
                                        }
                                        else if (IsExchangeStore(storeToAttach))
                                        {
                                            ClientAppLogging.Log(
                                                string.Format("Do not attach Exchange store: \"{0}\"", storeName),
                                                TraceEventType.Information);
                                        }
                                        else if (!IsStorePst(storeToAttach))
                                        {
                                            ClientAppLogging.Log(
                                                string.Format("Do not attach non-pst store: \"{0}\"", storeName),
                                                TraceEventType.Information);
                                        }
                                        else
                                        {
                                            RDOPstStore storeToAttachAsPstStore = (RDOPstStore)storeToAttach;
                                            string pstPath = storeToAttachAsPstStore.PstPath;
                                            // A PST store whose path ends in ".ost" (checked
                                            // case-insensitively through ToLower) is logged and
                                            // not attached.
                                            if (pstPath.ToLower().EndsWith(".ost"))
                                            {
                                                LogStoreIssue(storeToAttach, "Store incongruity. Is it a PST or an OST? ", TraceEventType.Verbose);
                                            }
                                            // Do not attempt to attach stores that are pop stores
                                            else if (IsStoreAssociatedWithPOPAccount(sessionSource, storeToAttach.EntryID))
                                            {
                                                statistics.NumberOfAdditionalAccountsSkipped++;
                                                ClientAppLogging.Log(
                                                    string.Format(
                                                        "PST store: \"{0}\" will not be attached because it is associated with a POP connection.",
                                                        storeName), TraceEventType.Information);
                                            }
                                            else
                                            {
                                                LogStoreIssue(storeToAttach, "Attaching PST during migration: ", TraceEventType.Verbose);

                                                UpdateProgress(string.Format(CommonResources.UpdateProgress_Attaching_PST_File_to_new_profile_0_at_1, storeName, pstPath), (storeIndex - 1) / (double)stores.Count, destinationTaskNumberForAdditionalStores, TOTAL_NUMBER_OF_MIGRATION_TASKS);
                                                // Attaches the same file path to the destination
                                                // session under the source store's display name, and
                                                // counts it in NumberOfPSTStoresAttached.
                                                sessionDestination.Stores.AddPSTStore(pstPath, 
                                                                                      1, 
                                                                                      storeToAttachAsPstStore.Name);
                                                statistics.NumberOfPSTStoresAttached++;
                                            }
                                        }
                                    }

                                    // Releases the COM wrapper for this source store once its
                                    // handling finishes without an exception.
                                    SafeReleaseComObject(storeToAttach);
                                }
                                catch (Exception ex)
                                {
                                    // One failing store is logged twice, under two event ids. It
                                    // adds an Action-level entry to issueReport3 and keeps PST
                                    // Files at Failed, but the loop carries on with the next
                                    // store.
                                    ClientAppLogging.Log(
                                        string.Format(
                                            "Exception when attempting to attach store \"{0}\". This could be because PST is password protected and may have to imported manually.",
                                            storeName), ex, TraceEventType.Error, 2000396);
                                    string error = string.Format(
                                        "Exception when attempting to attach store \"{0}\" during migration. Inform Partner/POC.",
                                        storeName);

                                    ClientAppLogging.Log(error, ex, TraceEventType.Error, 2100396);
                                    issueReport3.AddIssue(error, InterventionLevelEnum.Action);
                                    allStoresWereHandledCorrectly = false;
                                }
                            }
                            // Progress ends at 1 only when both flags are still true. Any single
                            // problem reports -1 for the whole additional-stores task.
                            if (allStoresWereHandledCorrectly && possibleSharedMailboxWasExamined)
                            {
                                UpdateProgress(CommonResources.UpdateProgress_Checking_for_additional_data_files_to_attach, 1, destinationTaskNumberForAdditionalStores, TOTAL_NUMBER_OF_MIGRATION_TASKS);
                            }
                            else
                            {
                                UpdateProgress(CommonResources.UpdateProgress_Checking_for_additional_data_files_to_attach, -1, destinationTaskNumberForAdditionalStores, TOTAL_NUMBER_OF_MIGRATION_TASKS);
                            }

                            // The two statuses are upgraded separately. For example, a failed PST
                            // with a clean shared-mailbox pass leaves PST Files Failed and marks
                            // Shared Mailboxes Completed.
                            if (allStoresWereHandledCorrectly)
                                UpdateStatusInDetailedResults(detailedMigrationResults, "PST Files", ActionStatus.Completed);

                            if (possibleSharedMailboxWasExamined)
                                UpdateStatusInDetailedResults(detailedMigrationResults, "Shared Mailboxes", ActionStatus.Completed);
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure outside the per-store handling, such as reading the store
                        // collection, leaves both statuses at the Failed or Ignored values set
                        // before the try, and reports -1.
                        ClientAppLogging.Log("Exception while checking for stores to attach", ex, TraceEventType.Verbose, 7575757);
                        UpdateProgress(CommonResources.UpdateProgress_Checking_for_additional_data_files_to_attach, -1, destinationTaskNumberForAdditionalStores, TOTAL_NUMBER_OF_MIGRATION_TASKS);
                    }
                }
                bool areAutocompleteItemsInScope =
                    configuration.Scopes.Contains("AutoComplete Data");
                if (areAutocompleteItemsInScope)
                {
                    // The item count comes from emailData gathered earlier, and is shown in the
                    // starting progress message for the autocomplete task.
                    int autocompleteItemsCount = emailData.AutocompleteItems.Count;
                    UpdateProgress(string.Format(CommonResources.UpdateProgress_Begin_Adding_0_Autocomplete_Items_from_source, autocompleteItemsCount), 0, destinationTaskNumberForAutoComplete, TOTAL_NUMBER_OF_MIGRATION_TASKS);
                    // Leaving cached mode is attempted only when GAL checks are enabled.
                    // cacheTurnedOff then holds the helper's result; otherwise it stays false.
                    bool cacheTurnedOff = configurationSettings.CheckAutocompleteItemsInGAL;
                    if (cacheTurnedOff)
                    {
                        cacheTurnedOff = TurnOffCachingIfOnAndReopenSession(configuration, shouldReleaseOutlookDestinationSession, sessionDestination,
                                                                            DestinationExchangeStore);
                    }

                    bool checkLegacyAddressInAddressBookA = configurationSettings.CheckAddressBookAForLegacyAddressesPriorToAutocomplete;
                    bool checkDestinationAutocompleteItemsForLegacyAddress = configurationSettings.CheckDestinationAutocompleteItemsForLegacyAddresses;

                    // The caching result and the two legacy-address settings are passed straight
                    // to the retrying copy, along with the autocomplete task number for its own
                    // progress.
                    CopyAutoCompleteItemsFromEmailDataWithRetry(sessionDestination, statistics, detailedMigrationResults, destinationTaskNumberForAutoComplete, cacheTurnedOff, checkLegacyAddressInAddressBookA, checkDestinationAutocompleteItemsForLegacyAddress);
                }
                else
                {
                    ClientAppLogging.Log("Skip copying autocomplete", TraceEventType.Verbose);
                    // Autocomplete that is out of scope is recorded as Ignored, with no progress
                    // reported on its task.
                    UpdateStatusInDetailedResults(detailedMigrationResults, "AutoComplete Data", ActionStatus.Ignored);
                }
            }

            catch (Exception ex)
            {
                // Catches anything thrown while using the destination store. The remaining scopes
                // are abandoned, but the session release below still runs.
                ClientAppLogging.Log("Exception in MigrateNonDataScopes", ex, TraceEventType.Error, 7575757);
                // Don't leave the path-wide progress bar in an indeterminate state
                UpdateProgress(CommonResources.UpdateProgress_Opening_Destination_Profile, -1, 3, TOTAL_NUMBER_OF_MIGRATION_TASKS);
            }

            // Only a session this method was told to release is logged off. The returned value
            // replaces the local reference.
            if (sessionDestination != null && shouldReleaseOutlookDestinationSession)
            {
                sessionDestination = SafeLogOffAndReleaseSession(sessionDestination, "MigrateNonDataScopes");
            }

            ClientAppLogging.Log("Finished migrating non-data scopes", TraceEventType.Verbose);
            return;
        }

        /// <summary>
        /// Tries to make the destination Exchange store uncached and reports whether caching can be
        /// treated as off. It returns true when there is no store to check, when the store is
        /// already uncached, or when IsCached was cleared and the session was logged off and back
        /// on. It returns false when the session may not be released, or when any step throws.
        /// </summary>
        private bool TurnOffCachingIfOnAndReopenSession(Configuration configuration, bool releaseDestinationProfileSession, RDOSession destinationProfileSession, RDOExchangeMailboxStore DestinationExchangeStore)
        {
            // Stays false unless one of the success cases below sets it, so every exception path
            // returns false.
            bool isCachingOff = false;
            try
            {
                // A null destination store counts as caching off. Callers then go on as if
                // uncached.
                if (DestinationExchangeStore == null)
                {
                    ClientAppLogging.Log("Cache mode cannot be checked when there is no destination store.", TraceEventType.Verbose);
                    isCachingOff = true;
                }
                else if (DestinationExchangeStore.IsCached)
                {
                    // The flag is cleared before the re-logon. If the session may not be released,
                    // it stays cleared but false is returned, because the session was not logged
                    // off and on.
                    DestinationExchangeStore.IsCached = false;
                    if (releaseDestinationProfileSession)
                    {
                        try
                        {
                            ClientAppLogging.Log("Logoff destination session to switch cache mode", TraceEventType.Verbose);
                            // Logoff and Logon are done back to back on the same session object,
                            // using configuration.DestinationProfile. true is reported only if
                            // both succeed.
                            destinationProfileSession.Logoff();
                            destinationProfileSession.Logon(configuration.DestinationProfile);
                            ClientAppLogging.Log("Destination store switched to uncached mode during Exchange to Exchange migration.", TraceEventType.Verbose);
                            isCachingOff = true;
                        }
                        catch (Exception ex)
                        {
                            ClientAppLogging.Log("Exception while logging off and back on", ex, TraceEventType.Error, 2000371);
                        }
                    }
                }
                else
                {
                    // A store that already reports IsCached as false needs no re-logon.
                    isCachingOff = true;
                    ClientAppLogging.Log("Cache mode already appears to be off for destination store.", TraceEventType.Verbose);
                }

            }
            catch (Exception ex)
            {
                ClientAppLogging.Log("Exception while turning off caching mode", ex, TraceEventType.Error, 2000371);
            }
            // Callers use this result to decide whether autocomplete checks run against an
            // uncached destination.
            return isCachingOff;
        }

    }
}
