/*
 * Copies user mailbox settings from a source Redemption store into an Exchange destination store:
 * categories and the default category, calendar options, junk-mail options, custom quick steps and
 * out-of-office settings. Each copy method first marks its area Failed in the detailed results. It
 * raises the area to Completed only after a successful copy, or to Ignored when the source has
 * nothing to give. The same partial class also runs a background automation loop that answers
 * sign-in dialogs, deletes mail profiles and counts folders and items recursively. The loop is
 * started and stopped through _bRunAutomation and _bRunAutomationStartTime, which are changed only
 * under _objAutomationLock, and the worker exits as soon as either value no longer matches what it
 * saw at start.
 */
namespace MigrationEngine
{
    using ProfMan;
    using Redemption;
    using BravoTro.MigrationAssistant.ClientFramework;
    using BravoTro.MigrationAssistant.Common.Constants;
    using BravoTro.MigrationAssistant.Helpers;
    using BravoTro.MigrationAssistant.Helpers.Automation;
    using BravoTro.MigrationAssistant.Helpers.Automation.Dialogs;
    using BravoTro.MigrationAssistant.Helpers.Logging;
    using BravoTro.MigrationAssistant.Helpers.SystemHelpers;
    using BravoTro.MigrationAssistant.Helpers.SystemHelpers.LocalDataStores.PersistedObjects;
    using BravoTro.MigrationAssistant.WebServiceObjects;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Globalization;
    using System.Runtime.InteropServices;
    using System.Security.Principal;
    using System.Threading;
    using WebServiceConstants = BravoTro.MigrationAssistant.Common.Constants.WebServiceConstants;

    public partial class RedemptionEngine : IMigrationEngine, IProgressReporter
    {
        /// <summary>
        /// Reads the source store's category list, adds each category to the destination by name,
        /// color and shortcut key, then sets the destination default category to the one whose name
        /// matches the source default, and saves the destination store.
        /// </summary>
        private void CopyCategories(Redemption.RDOStore sourceStore, RDOExchangeMailboxStore destStore, ClientMigrationStatistics statistics, GALLANIX.Common.Types.DetailedResults detailedMigrationResults)
        {
            // Set to Failed first so that any early exit or caught exception leaves Failed in the
            // results; only the check at the end can raise it to Completed.
            UpdateStatusInDetailedResults(detailedMigrationResults, "Categories", WebServiceConstants.Actions.ActionStatus.Failed);
            bool migratedSomething = false;
            bool categoryAddFailed = false;
            Redemption.RDOCategories categories = null;
            Redemption.TxStoreKind storeKind = Redemption.TxStoreKind.skUnknown;
            // storeKind is filled through ref; if it stays skUnknown the default branch below logs
            // a warning, categories stays null, and the area ends as Ignored.
            string storeNameAndKind = SafeGetStoreNameAndKind(sourceStore, ref storeKind);

            try
            {
                // PST, IMAP4 and Hotmail kinds expose categories through RDOPstStore, while
                // primary, delegate and EAS mailboxes use RDOExchangeMailboxStore. When the cast
                // for the chosen kind fails, only a warning is logged and categories stays null.
                switch (storeKind)
                {
                    case Redemption.TxStoreKind.skPstAnsi:
                    case Redemption.TxStoreKind.skPstUnicode:
                    case Redemption.TxStoreKind.skIMAP4:
                    case Redemption.TxStoreKind.skHotmail:
                        Redemption.RDOPstStore pstStore = sourceStore as Redemption.RDOPstStore;
                        if (pstStore != null)
                        {
                            categories = pstStore.Categories;
                        }
                        else
                        {
                            ClientAppLogging.Log($"Cannot access source {storeNameAndKind} store kind: {storeKind} as a RDOPstStore", System.Diagnostics.TraceEventType.Warning);
                        }
                        break;
                    case Redemption.TxStoreKind.skPrimaryExchangeMailbox:
                    case Redemption.TxStoreKind.skDelegateExchangeMailbox:
                    case Redemption.TxStoreKind.skEAS:
                        RDOExchangeMailboxStore exchangeMailboxStore = sourceStore as RDOExchangeMailboxStore;
                        if (exchangeMailboxStore != null)
                        {
                            categories = exchangeMailboxStore.Categories;
                        }
                        else
                        {
                            ClientAppLogging.Log($"Cannot access source {storeNameAndKind} store kind: {storeKind} as a RDOExchangeMailboxStore", System.Diagnostics.TraceEventType.Warning);
                        }
                        break;
                    default:
                        ClientAppLogging.Log($"Cannot access source categories in store {storeNameAndKind} store kind: {storeKind}", System.Diagnostics.TraceEventType.Warning);
                        break;
                }
            }
            catch (Exception)
            {
                ClientAppLogging.Log($"Cannot determine source categories in store {storeNameAndKind} store kind: {storeKind}", System.Diagnostics.TraceEventType.Warning);
            }

            // A null list means the source could not be read, so the area is marked Ignored
            // instead of Failed.
            if (categories != null)
            {
                try
                {
                    RDOCategories destCategories = destStore.Categories;

                    // Every source category is counted, including those whose add fails. For
                    // example, 5 source categories with 1 failed add give
                    // NumberOfCategoriesInSource 5, NumberOfCategoriesCreated 4, and the status
                    // stays Failed.
                    foreach (RDOCategory category in categories)
                    {
                        statistics.NumberOfCategoriesInSource++;
                        try
                        {
                            destCategories.Add(category.Name, category.Color, category.ShortcutKey);
                            statistics.NumberOfCategoriesCreated++;
                            // Removes the enum prefix from the color and shortcut names so that
                            // the log shows only the short value.
                            ClientAppLogging.Log($"Add category {category.Name} with color {category.Color.ToString().Replace("olCategoryColor", "")} and shortcut {category.ShortcutKey.ToString().Replace("olCategoryShortcutKey", "")}",
                                                 System.Diagnostics.TraceEventType.Verbose);
                        }
                        catch (Exception exceptionAddingCategory)
                        {
                            // if there's a problem creating one category, let that fail 
                            UpdateStatusInDetailedResults(detailedMigrationResults, "Categories", WebServiceConstants.Actions.ActionStatus.Failed);
                            ClientAppLogging.Log($"Unable to migrate category '{category.Name}'.", exceptionAddingCategory, System.Diagnostics.TraceEventType.Error, (int)Error.ErrorMigratingCategories);
                            // Released here because continue skips the release at the end of the
                            // loop body.
                            SafeReleaseComObject(category);
                            // A single failed add is logged, keeps the status Failed, and the copy
                            // goes on with the next category.
                            categoryAddFailed = true;
                            continue;
                        }
                        SafeReleaseComObject(category);
                    }

                    // The source default category object belongs to the source store, so it is
                    // matched in the destination by name after all the adds.
                    Redemption.RDOCategory defaultCategory = categories.DefaultCategory;
                    if (defaultCategory != null)
                    {
                        string defaultName = defaultCategory.Name;
                        // We need to do this by presence of named category
                        foreach (RDOCategory destCategory in destStore.Categories)
                        {
                            // Names are compared with ordinal, case-sensitive equality. The
                            // matching category is kept, not released, when the loop breaks, and
                            // each non-matching one is released.
                            if (destCategory.Name == defaultName)
                            {
                                destStore.Categories.DefaultCategory = destCategory;
                                ClientAppLogging.Log($"Set category {destCategory.Name} as default", System.Diagnostics.TraceEventType.Verbose);
                                break;
                            }
                            SafeReleaseComObject(destCategory);
                        }

                        SafeReleaseComObject(defaultCategory);
                    }
                    else
                    {
                        ClientAppLogging.Log($"Source store had no default category", System.Diagnostics.TraceEventType.Verbose);
                    }
                    // Save runs after every add has been attempted.
                    destStore.Save();
                    // True only when no single add failed. A source with zero categories therefore
                    // still ends as Completed once Save succeeds.
                    migratedSomething = !categoryAddFailed;
                    SafeReleaseComObject(destCategories);
                }
                catch (Exception exceptionSettingDefaultCategory)
                {
                    // Reached on a failure while enumerating, setting the default or saving; the
                    // status stays Failed.
                    ClientAppLogging.Log($"Unable to set default category.", exceptionSettingDefaultCategory, System.Diagnostics.TraceEventType.Error, (int)Error.ErrorMigratingCategoryList);
                }
                // Released after the inner try whether or not it threw.
                SafeReleaseComObject(categories);
            }
            else
            {
                UpdateStatusInDetailedResults(detailedMigrationResults, "Categories", WebServiceConstants.Actions.ActionStatus.Ignored);
            }
            if (migratedSomething)
            {
                UpdateStatusInDetailedResults(detailedMigrationResults, "Categories", WebServiceConstants.Actions.ActionStatus.Completed);
            }
        }

        /// <summary>
        /// Returns the destination default folder of the requested type, or null after logging a
        /// warning when the lookup throws, so callers must check for null.
        /// </summary>
        private static RDOFolder SafeGetDefaultFolderOfType(Redemption.RDOExchangeMailboxStore destStore, Redemption.rdoDefaultFolders defaultFolderType)
        {
            try
            {
                RDOFolder folder = destStore.GetDefaultFolder(defaultFolderType);
                return folder;
            }
            catch (Exception exceptionGettingFolder)
            {
                ClientAppLogging.Log($"Unable to get default Calendar folder.", exceptionGettingFolder, System.Diagnostics.TraceEventType.Warning);
            }
            return null;
        }

        /// <summary>
        /// Copies auto-accept, both auto-decline flags and publish months from one Exchange mailbox
        /// to another. Each group has its own try, so a failure in one group does not stop the
        /// next, and any group that gets past its first write raises the area to Completed.
        /// </summary>
        private static void CopyExchangeCalendarOptions(RDOExchangeMailboxStore sourceStore,
                                                        RDOExchangeMailboxStore destStore,
                                                        GALLANIX.Common.Types.DetailedResults detailedMigrationResults)
        {
            UpdateStatusInDetailedResults(detailedMigrationResults, "Calendar Options", WebServiceConstants.Actions.ActionStatus.Failed);

            bool migratedSomething = false;
            // When the destination has no calendar options, none of the copies run and the status
            // stays Failed.
            Redemption.RDOCalendarOptions calendarOptions = destStore.CalendarOptions;
            if (calendarOptions != null)
            {
                try
                {
                    destStore.CalendarOptions.AutoAccept = SafeBool(sourceStore.CalendarOptions.AutoAccept);
                    migratedSomething = true;
                }
                catch (Exception exceptionCopyingAutoAccept)
                {
                    ClientAppLogging.Log("Unable to copy calendar option autoaccept.", exceptionCopyingAutoAccept, logEventId: (int)Error.ErrorMigratingCalendarOptions);
                }

                try
                {
                    calendarOptions.AutoDeclineConflict = SafeBool(sourceStore.CalendarOptions.AutoDeclineConflict);
                    // Set after AutoDeclineConflict and before AutoDeclineRecurring, so the area
                    // still counts as migrated when only the recurring write throws.
                    migratedSomething = true;
                    calendarOptions.AutoDeclineRecurring = SafeBool(sourceStore.CalendarOptions.AutoDeclineRecurring);
                }
                catch (Exception exceptionCopyingAutoDecline)
                {
                    ClientAppLogging.Log("Unable to copy calendar options for AutoDecline.", exceptionCopyingAutoDecline, logEventId: (int)Error.ErrorMigratingCalendarOptionsAutoDecline);
                }

                try
                {
                    calendarOptions.PublishMonths = sourceStore.CalendarOptions.PublishMonths;
                    migratedSomething = true;
                }
                catch (Exception exceptionCopyingPublishMonths)
                {
                    ClientAppLogging.Log("Unable to copy calendar options for publish months.", exceptionCopyingPublishMonths, logEventId: (int)Error.ErrorMigratingCalendarOptionsPublishMonths);
                }
            }
            if (migratedSomething)
                UpdateStatusInDetailedResults(detailedMigrationResults, "Calendar Options", WebServiceConstants.Actions.ActionStatus.Completed);
        }

        /// <summary>
        /// Copies junk-mail flags, the filtering level, and the blocked and trusted lists from the
        /// source store into the junk-mail options of the destination session, then saves them only
        /// if at least one group wrote something.
        /// </summary>
        private static void CopyExchangeJunkMailOptions(Redemption.RDOExchangeMailboxStore sourceStore,
                                                        Redemption.RDOExchangeMailboxStore destStore,
                                                        GALLANIX.Common.Types.DetailedResults detailedMigrationResults)
        {
            UpdateStatusInDetailedResults(detailedMigrationResults, "Junk-Mail Options", WebServiceConstants.Actions.ActionStatus.Failed);

            bool migratedSomething = false;
            try
            {
                // A source without junk options is Ignored, not Failed, and nothing is touched on
                // the destination.
                if (sourceStore.JunkEmailOptions == null)
                {
                    UpdateStatusInDetailedResults(detailedMigrationResults, "Junk-Mail Options", WebServiceConstants.Actions.ActionStatus.Ignored);
                    ClientAppLogging.Log("Source store has no Junk Email options.", System.Diagnostics.TraceEventType.Verbose);
                    return;
                }
                if (destStore.Session == null)
                {
                    UpdateStatusInDetailedResults(detailedMigrationResults, "Junk-Mail Options", WebServiceConstants.Actions.ActionStatus.Failed);
                    ClientAppLogging.Log("Destination store is null in CopyExchangeJunkMailOptions.", System.Diagnostics.TraceEventType.Verbose);
                    return;
                }

                // The destination options come from the destination store's session, not from the
                // store object.
                RDOJunkEmailOptions junkEmailOptions = destStore.Session.JunkEmailOptions;
                if (junkEmailOptions == null)
                {
                    UpdateStatusInDetailedResults(detailedMigrationResults, "Junk-Mail Options", WebServiceConstants.Actions.ActionStatus.Failed);
                    ClientAppLogging.Log("JunkEmailOptions is null in CopyExchangeJunkMailOptions.", System.Diagnostics.TraceEventType.Verbose);
                }
                else
                {
                    try
                    {
                        // Writes the destination's current value back to itself. Any exception
                        // here is logged under the message about ignoring the first error, and the
                        // real copy below still runs.
                        junkEmailOptions.AddRecipientsToSafeSendersList = junkEmailOptions.AddRecipientsToSafeSendersList;
                    }
                    catch (Exception exceptionEvaluatingAddRecipientsToSafeSenderList)
                    {
                        ClientAppLogging.Log("Ignore the first error in setting JunkEmailOptions.", exceptionEvaluatingAddRecipientsToSafeSenderList, logEventId: (int)Error.ErrorMigratingJunkMailOptions);
                    }

                    try
                    {
                        junkEmailOptions.AddRecipientsToSafeSendersList = sourceStore.JunkEmailOptions.AddRecipientsToSafeSendersList;
                        migratedSomething = true;
                    }
                    catch (Exception exceptionAddRecipientsToSafeSenderList)
                    {
                        ClientAppLogging.Log("Unable to set Junk Email option AddRecipientsToSafeSendersList.", exceptionAddRecipientsToSafeSenderList, logEventId: (int)Error.ErrorMigratingJunkMailOptions);
                    }

                    try
                    {
                        // migratedSomething is set after IncludeContacts. A throw on any later
                        // property skips the rest of this group, for example FilteringLevel, while
                        // the area still counts as migrated.
                        junkEmailOptions.IncludeContacts = sourceStore.JunkEmailOptions.IncludeContacts;
                        migratedSomething = true;
                        junkEmailOptions.PermanentlyDelete = sourceStore.JunkEmailOptions.PermanentlyDelete;
                        junkEmailOptions.PhishingEnableLinks = sourceStore.JunkEmailOptions.PhishingEnableLinks;
                        junkEmailOptions.PostmarkOutgoingMail = sourceStore.JunkEmailOptions.PostmarkOutgoingMail;
                        junkEmailOptions.FilteringLevel = sourceStore.JunkEmailOptions.FilteringLevel;
                    }
                    catch (Exception exceptionCopyingJunkEmailOptions)
                    {
                        ClientAppLogging.Log("Unable to copy Junk Email options including PostmarkOutgoingMail.", exceptionCopyingJunkEmailOptions, logEventId: (int)Error.ErrorMigratingJunkMailOptions);
                    }


                    try
                    {
                        // Redemption Strings collections are read 1-based from 1 to Count, so an
                        // empty list makes no adds. Senders, domains and encodings share one try,
                        // so a failure on senders skips the domain and encoding lists.
                        Redemption.Strings strings = sourceStore.JunkEmailOptions.BlockedSenders;
                        for (int i = 1; i <= strings.Count; i++)
                        {
                            string item = strings.Item(i);
                            junkEmailOptions.BlockedSenders.Add(item);
                        }
                        migratedSomething = true;
                        strings = sourceStore.JunkEmailOptions.BlockedDomains;
                        for (int i = 1; i <= strings.Count; i++)
                        {
                            string item = strings.Item(i);
                            junkEmailOptions.BlockedDomains.Add(item);
                        }
                        strings = sourceStore.JunkEmailOptions.BlockedEncodings;
                        for (int i = 1; i <= strings.Count; i++)
                        {
                            string item = strings.Item(i);
                            junkEmailOptions.BlockedEncodings.Add(item);
                        }
                    }
                    catch (Exception exceptionCopyingJunkEmailBlocks)
                    {
                        ClientAppLogging.Log("Unable to copy Junk Email blocked domains senders and encodings.", exceptionCopyingJunkEmailBlocks, logEventId: (int)Error.ErrorMigratingJunkMailOptions);
                    }

                    try
                    {
                        // Same 1-based copy for the trusted lists. A throw in trusted senders
                        // skips trusted contacts and recipients, and migratedSomething is set only
                        // once all trusted senders are added.
                        Redemption.Strings strings = sourceStore.JunkEmailOptions.TrustedSenders;
                        for (int i = 1; i <= strings.Count; i++)
                        {
                            string item = strings.Item(i);
                            junkEmailOptions.TrustedSenders.Add(item);
                        }
                        migratedSomething = true;
                        strings = sourceStore.JunkEmailOptions.TrustedContacts;
                        for (int i = 1; i <= strings.Count; i++)
                        {
                            string item = strings.Item(i);
                            junkEmailOptions.TrustedContacts.Add(item);
                        }
                        strings = sourceStore.JunkEmailOptions.TrustedRecipients;
                        for (int i = 1; i <= strings.Count; i++)
                        {
                            string item = strings.Item(i);
                            junkEmailOptions.TrustedRecipients.Add(item);
                        }
                    }
                    catch (Exception exceptionCopyingTrustedSenders)
                    {
                        ClientAppLogging.Log("Unable to copy trusted senders, contacts and recipients", exceptionCopyingTrustedSenders, logEventId: (int)Error.ErrorMigratingJunkMailOptions);
                    }
                }

                // When the destination options were null, migratedSomething is still false here,
                // so Save is never called on a null object.
                if (migratedSomething)
                {
                    junkEmailOptions.Save();
                    UpdateStatusInDetailedResults(detailedMigrationResults, "Junk-Mail Options", WebServiceConstants.Actions.ActionStatus.Completed);
                }
            }
            catch (Exception exceptionCopyingJunkMailOptions)
            {
                // Also catches a failing Save, which leaves the status Failed even though some
                // values were already written.
                ClientAppLogging.Log("Unable to copy Junk Email options.", exceptionCopyingJunkMailOptions, logEventId: (int)Error.ErrorMigratingJunkMailOptions);
            }
        }

        private static bool SafeBool(bool value)
        {
            try
            {
                return value;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static void CopySearchs(Redemption.RDOStore sourceStore,
                                        RDOExchangeMailboxStore destStore,
                                        GALLANIX.Common.Types.DetailedResults detailedMigrationResults)
        {
            bool IsFinishedFixingExceptionWithNewSavedSearches = false;
            if (!IsFinishedFixingExceptionWithNewSavedSearches)
            {
                ClientAppLogging.Log("Copy searches not implemented.", System.Diagnostics.TraceEventType.Verbose);
                return;
            }

            Redemption.TxStoreKind storeKind = Redemption.TxStoreKind.skUnknown;
            string storeNameAndKind = SafeGetStoreNameAndKind(sourceStore, ref storeKind);
            try
            {
                Redemption.RDOSearches searchs = null;
                switch (storeKind)
                {
                    case Redemption.TxStoreKind.skPstAnsi:
                    case Redemption.TxStoreKind.skPstUnicode:
                    case Redemption.TxStoreKind.skIMAP4:
                    case Redemption.TxStoreKind.skHotmail:
                        RDOPstStore pstStore = sourceStore as RDOPstStore;
                        searchs = pstStore.Searches;
                        break;
                    case Redemption.TxStoreKind.skPrimaryExchangeMailbox:
                    case Redemption.TxStoreKind.skEAS:
                        Redemption.RDOExchangeMailboxStore exchangeMailboxStore = sourceStore as Redemption.RDOExchangeMailboxStore;
                        searchs = exchangeMailboxStore.Searches;
                        break;
                }

                foreach (Redemption.RDOSearch searchToCopy in searchs)
                {
                }
            }
            catch (Exception searchExceptionLooping)
            {
                ClientAppLogging.Log("Unable to copy searches.", searchExceptionLooping, logEventId: (int)Error.ErrorMigratingSearches);
            }
        }

        /// <summary>
        /// Copies each non-built-in quick step from the source to the destination, skipping any
        /// whose name already exists there. Each new step gets the source icon, ordinal, tooltip
        /// and XML definition.
        /// </summary>
        private static void CopyCustomQuickSteps(Redemption.RDOStore sourceStore,
                                                 Redemption.RDOExchangeMailboxStore destStore,
                                             GALLANIX.Common.Types.DetailedResults detailedMigrationResults)
        {
            // Stays Failed if the store kind gives no quick-step collection or anything else
            // throws, because the catch below does not change the status.
            UpdateStatusInDetailedResults(detailedMigrationResults, "Quick Steps", WebServiceConstants.Actions.ActionStatus.Failed);
            try
            {
                if (sourceStore != null)
                {
                    Redemption.RDOQuickSteps quickSteps = null;

                    Redemption.TxStoreKind storeKind = Redemption.TxStoreKind.skUnknown;
                    string storeNameAndKind = SafeGetStoreNameAndKind(sourceStore, ref storeKind);
                    // Only PST, IMAP4, Hotmail, primary Exchange and EAS kinds assign quickSteps;
                    // other kinds leave it null before the loop.
                    switch (storeKind)
                    {
                        case Redemption.TxStoreKind.skPstAnsi:
                        case Redemption.TxStoreKind.skPstUnicode:
                        case Redemption.TxStoreKind.skIMAP4:
                        case Redemption.TxStoreKind.skHotmail:
                            RDOPstStore pstStore = sourceStore as RDOPstStore;
                            quickSteps = pstStore.QuickSteps;
                            break;
                        case Redemption.TxStoreKind.skPrimaryExchangeMailbox:
                        case Redemption.TxStoreKind.skEAS:
                            RDOExchangeMailboxStore exchangeMailboxStore = sourceStore as RDOExchangeMailboxStore;
                            quickSteps = exchangeMailboxStore.QuickSteps;
                            break;
                    }

                    bool migratedSomething = false;
                    foreach (Redemption.RDOQuickStep quickStep in quickSteps)
                    {
                        // Built-in steps are skipped so that only user-made steps are copied.
                        if (!quickStep.Builtin)
                        {
                            // Set even when the step already exists in the destination; it only
                            // decides whether the "nothing to copy" message is logged.
                            migratedSomething = true;

                            // check for dup name
                            bool exists = false;
                            // Duplicate check is an exact, case-sensitive name match. It rescans
                            // the destination list for every source step, so the cost grows with
                            // source count times destination count.
                            foreach (Redemption.RDOQuickStep existingQuickStep in destStore.QuickSteps)
                            {
                                if (existingQuickStep.Name == quickStep.Name)
                                {
                                    exists = true;
                                    break;
                                }
                            }

                            if (!exists)
                            {
                                Redemption.RDOQuickStep qs = destStore.QuickSteps.Add(quickStep.Name);
                                qs.Icon = quickStep.Icon;
                                qs.Ordinal = quickStep.Ordinal;
                                qs.Tooltip = quickStep.Tooltip;
                                // AsXML carries the step's action definition; Save persists the
                                // new step before it is logged.
                                qs.AsXML = quickStep.AsXML;
                                qs.Save();
                                ClientAppLogging.Log($"Added quick step {qs.Ordinal}: {qs.Name}.", System.Diagnostics.TraceEventType.Verbose);
                            }
                            else
                            {
                                ClientAppLogging.Log($"Quick step {quickStep.Ordinal}: {quickStep.Name} already exists in destination store.", System.Diagnostics.TraceEventType.Verbose);
                            }
                        }
                    }
                    if (!migratedSomething)
                    {
                        ClientAppLogging.Log("No custom quick steps to copy", System.Diagnostics.TraceEventType.Verbose);
                    }
                    // Completed once the loop finishes, whether steps were added, already existed
                    // or there were none.
                    UpdateStatusInDetailedResults(detailedMigrationResults, "Quick Steps", WebServiceConstants.Actions.ActionStatus.Completed);
                }
                else
                {
                    // A null source store is logged as an error, and the area stays Failed.
                    ClientAppLogging.Log("Unable to copy quick steps since sourcestore is null.", System.Diagnostics.TraceEventType.Error, (int)Error.ErrorMigratingCustomQuickSteps);
                }
            }
            catch (Exception exceptionCopyingQuickSteps)
            {
                ClientAppLogging.Log("Unable to copy quick steps.", exceptionCopyingQuickSteps, logEventId: (int)Error.ErrorMigratingCustomQuickSteps);
            }
        }

        /// <summary>
        /// Runs the search copy and then the quick-step copy, but only when the source is an
        /// RDOPstStore; any other store type does nothing here.
        /// </summary>
        private void CopyPstStuff(Redemption.RDOStore sourceStore,
                                  Redemption.RDOExchangeMailboxStore destStore,
                                  ClientMigrationStatistics statistics,
                                  GALLANIX.Common.Types.DetailedResults detailedMigrationResults)
        {
            RDOPstStore sourcePstStore = sourceStore as RDOPstStore;

            if (sourcePstStore != null)
            {
                CopySearchs(sourceStore, destStore, detailedMigrationResults);
                CopyCustomQuickSteps(sourceStore, destStore, detailedMigrationResults);
            }
        }

        /// <summary>
        /// Copies the out-of-office on/off flag and its text between two Exchange mailboxes, then
        /// records in the statistics that the copy was done.
        /// </summary>
        private static void CopyOutOfOfficeAssistantSettings(Redemption.RDOExchangeMailboxStore MigrateFromExchange,
                                                             Redemption.RDOExchangeMailboxStore MigrateToExchange,
                                                             ClientMigrationStatistics statistics,
                                     GALLANIX.Common.Types.DetailedResults detailedMigrationResults)
        {
            UpdateStatusInDetailedResults(detailedMigrationResults, "Out Of Office Settings", WebServiceConstants.Actions.ActionStatus.Failed);
            try
            {
                RDOOutOfOfficeAssistant outOfOfficeAssistantSource = MigrateFromExchange.OutOfOfficeAssistant;
                RDOOutOfOfficeAssistant outOfOfficeAssistantDestination = MigrateToExchange.OutOfOfficeAssistant;
                // The flag is written before the text. If the text write throws, the destination
                // flag has already changed while the status stays Failed and the statistics flag
                // is not set.
                outOfOfficeAssistantDestination.OutOfOffice = outOfOfficeAssistantSource.OutOfOffice;
                outOfOfficeAssistantDestination.OutOfOfficeText = outOfOfficeAssistantSource.OutOfOfficeText;

                statistics.OofAssistantSettingsWereCopied = true;

                UpdateStatusInDetailedResults(detailedMigrationResults, "Out Of Office Settings", WebServiceConstants.Actions.ActionStatus.Completed);
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log($"Exception while attempting to copy the oofAssistant settings", ex, System.Diagnostics.TraceEventType.Error, (int)Error.ErrorMigratingOofSettings);
            }
        }

        /// <summary>
        /// Starts the background dialog-handling worker unless it is already running.
        /// catalogDisplay first takes a snapshot of the current screen elements.
        /// </summary>
        private void StartWindowsAutomationLoop(bool catalogDisplay = false)
        {
            if (catalogDisplay)
            {
                List<string> path = _automationHelper.InitializeCurrentCollectionOfElements();

                ClientAppLogging.Log("Initialized SCREEN ELEMENTS BEFORE ACTION", TraceEventType.Verbose);
            }

            // Checking and setting the flag under the lock stops two concurrent callers from
            // queuing two workers.
            lock (_objAutomationLock)
            {
                if (!_bRunAutomation)
                {
                    // The start ticks act as a run token. The worker captures them and exits when
                    // Stop resets them to 0 or a later Start writes new ticks.
                    _bRunAutomationStartTime = DateTime.UtcNow.Ticks;
                    _bRunAutomation = true;
                    ClientAppLogging.Log("Start Automation Loop thread.", TraceEventType.Information);
                    ThreadPool.QueueUserWorkItem(new WaitCallback(WindowsAutomationLoop));
                    // The 5-second sleep happens while the lock is held, so a Stop call during
                    // this time waits until it ends.
                    Thread.Sleep(5000);
                }
                else
                {
                    ClientAppLogging.Log("Attempt to StartWindowsAutomationLoop when it is already running", TraceEventType.Warning);
                }
            }
        }

        /// <summary>
        /// Clears the run flag and the run token under the lock but does not wait for the worker.
        /// The worker notices at its next loop check, after its current sleep or dialog handling.
        /// Passing false for logIfNotRunning makes a redundant stop silent.
        /// </summary>
        private void StopWindowsAutomationLoop(bool logIfNotRunning = true)
        {
            lock (_objAutomationLock)
            {
                if (_bRunAutomation)
                {
                    _bRunAutomationStartTime = 0;
                    _bRunAutomation = false;
                    ClientAppLogging.Log($"Stopping Automation Loop thread.", TraceEventType.Information);
                }
                else if (logIfNotRunning)
                {
                    ClientAppLogging.Log("Attempted to StopWindowsAutomationLoop when it is not running", TraceEventType.Warning);
                }
            }
        }

        /// <summary>
        /// Worker body queued by StartWindowsAutomationLoop. On each pass it asks the dialog helper
        /// to find and handle pop-up dialogs with the destination user name and password. Sign-in
        /// and account dialogs of the three listed types are then also passed to the client
        /// operations handler. It sleeps about one second between passes.
        /// </summary>
        private void WindowsAutomationLoop(object o)
        {
            ClientMigrationData ClientMigrationData = _clientOperations.RefreshClientMigrationDataInMemory;
            ConfigurationSettings ConfigurationSettings = ClientMigrationData.MigrationSettings.ConfigurationSettings;
            bool m_bCheckRememberCredentialsCheckBox = ConfigurationSettings.CheckRememberCredentialsCheckBox;
            string m_strPasswordForDestinationProfile = _clientOperations.PasswordForDestinationProfile();
            // Only the password length is logged, never its value; a null or empty password logs
            // 0.
            ClientAppLogging.Log($"Begin automation effort to set password programmatically and close other dialogs. UserName: '{ConfigurationSettings.UserName365}', L: {(string.IsNullOrEmpty(m_strPasswordForDestinationProfile) ? 0 : m_strPasswordForDestinationProfile.Length)} CheckRemember: '{(m_bCheckRememberCredentialsCheckBox ? "Yes" : "No")}'", TraceEventType.Verbose);
            _bAutomationCancelled = false;
            _bAutomationEnteredPassword = false;
            // The token captured here is compared on every pass, so a stop or restart ends this
            // worker within one pass.
            long startTicks = _bRunAutomationStartTime;
            ClientAppLogging.Log("Starting automation loop...", TraceEventType.Verbose);
            // loading is never cleared, so every pass performs the dialog search.
            bool loading = true;
            int nCount = 0;
            int nFountDialogs = 1;
            while (_bRunAutomation && (startTicks == _bRunAutomationStartTime))
            {
                nCount++;

                try
                {
                    // if this is the top of the automation loop, do this work, else just sleep.
                    if (loading)
                    {
#                       pragma warning disable 618
                        // The returned dialogs are copied into a list before they are checked by
                        // type.
                        List<IDialog> ListDialogs = new List<IDialog>(_dialogSearchHelper.FindAndHandlePopupDialogs(ConfigurationSettings.UserName365, m_strPasswordForDestinationProfile));
                        foreach (IDialog dlg in ListDialogs)
                        {
                            // Exact type comparison, so subclasses of these dialog types are not
                            // matched.
                            if (dlg.GetType() == typeof(MicrosoftSsoDialog) || dlg.GetType() == typeof(WorkOrSchoolDialog) || dlg.GetType() == typeof(OutlookAccountsDialog))
                            {
                                if (nFountDialogs % TOTAL_NUMBER_OF_MIGRATION_TASKS == 0)
                                {
                                    ClientAppLogging.Log($"Pausing Automation for 3 minutes after 10 failures to submit", TraceEventType.Verbose);
                                    Thread.Sleep(180000); // 3 Minutes !
                                }
                                _clientOperations.HandleWin32Dailog(dlg.Name, string.Empty);
                            }
                        }
                        // Logs progress on passes 15, 30, 45 and so on.
                        if (nCount % 15 == 0)           // About 15 seconds of segments of 1000 ms sleeping (1 sec) and 400 ms of processing
                            ClientAppLogging.Log($"Automation loop completed {nCount} passes", TraceEventType.Verbose);
#                       pragma warning restore 618
                    }

                    // An exception skips this sleep, so after an error the next pass starts at
                    // once.
                    Thread.Sleep(1000);
                }
                catch (Exception e)
                {
                    ClientAppLogging.Log("Exception occurred in Windows Automation.", e, TraceEventType.Error, 7575757);
                }
            }

            ClientAppLogging.Log("Exiting automation loop.", TraceEventType.Verbose);
        }

        /// <summary>
        /// Finds a mail profile by name and deletes it. reason is always set to a message for the
        /// caller, and false is returned when the profile is missing or an exception occurs.
        /// </summary>
        public bool DeleteExistingProfileByName(string deleteProfileName, out string reason)
        {
            reason = $"Profile named '{deleteProfileName}' was not found";
            try
            {
                ClientAppLogging.Log($"Delete mail profile: {deleteProfileName}", TraceEventType.Information);

                ProfMan.Profiles profManProfiles = GetProfManProfiles();

                // FindProfileByName replaces the default "not found" reason through its out
                // parameter.
                Profile profile = FindProfileByName(profManProfiles, deleteProfileName, out reason);
                if (profile != null)
                {
                    reason = $"Profile named '{deleteProfileName}' found, calling delete.";
                    ClientAppLogging.Log(reason, TraceEventType.Information);

                    bool ok = DeleteExistingProfile(profile);

                    SafeReleaseComObject(profile);

                    reason = $"Profile named '{deleteProfileName}' found and deleted.";
                    // Returns the result of DeleteExistingProfile, which is false when Delete
                    // threw.
                    return ok;
                }
                else
                {
                    ClientAppLogging.Log(reason, TraceEventType.Warning);
                }
            }
            catch (Exception e)
            {
                reason = "Exception while deleting profile.";
                ClientAppLogging.Log(reason, e, TraceEventType.Error, (int)Error.ErrorDeletingExistingProfile);
            }
            return false;
        }

        /// <summary>
        /// Returns true when Delete completes without an exception, and false after logging one.
        /// </summary>
        public bool DeleteExistingProfile(ProfMan.Profile profileToDelete)
        {
            try
            {
                ClientAppLogging.Log("Deleting profile", TraceEventType.Information);

                // Signature of Profile.Delete() is void
                profileToDelete.Delete();

                return true;
            }
            catch (Exception e)
            {
                ClientAppLogging.Log("Exception while deleting profile.", e, TraceEventType.Error, (int)Error.ErrorDeletingExistingProfile);
                return false;
            }
        }

        /// <summary>
        /// Adds this folder's item count and its direct subfolder count to the running totals, then
        /// recurses into each subfolder. The root is not counted as a folder. For example, a root
        /// with 10 items and subfolders A (3 items, one child with 4 items) and B (0 items) adds 17
        /// items and 3 folders.
        /// </summary>
        private bool GetFolderCounts(RDOFolder rdoFolder, ref int folderCount, ref int itemCount)
        {
            bool bRetVal = false;
            try
            {
                itemCount = itemCount + rdoFolder.Items.Count;
                folderCount = folderCount + rdoFolder.Folders.Count;
                foreach (RDOFolder childFolder in rdoFolder.Folders)
                {
                    // The child's return value is ignored. A failing subfolder logs and returns
                    // false, but the parent keeps its totals so far, goes on with the other
                    // subfolders and still returns true.
                    GetFolderCounts(childFolder, ref folderCount, ref itemCount);
                }
            }
            catch (Exception e)
            {
                // Counts added before the failure stay in the totals, and only this call returns
                // false.
                ClientAppLogging.Log($"Error counting items in sourceFolder {rdoFolder.Name}. Continuing.", e, TraceEventType.Error, (int)Error.ErrorCountingFolderItems);
                return bRetVal;
            }
            return true;
        }
    }
}
