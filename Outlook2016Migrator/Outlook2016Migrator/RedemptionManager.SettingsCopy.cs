/*
 * Copies mailbox settings that are not messages from a source store to an Exchange destination
 * store, as part of the partial RedemptionManager class. Covered are junk-mail options, custom
 * quick steps, out-of-office state and text, and custom searches, which are turned off by a flag.
 * Each copy method first marks its entry in DetailedResults as Failed, then sets Completed or
 * Ignored only after the work gets far enough. That way any early return or caught exception
 * leaves Failed behind. Errors are caught and logged inside each method and never thrown back to
 * the caller. CopyPstStuff runs the search and quick-step copies only when the source is a PST
 * store.
 */
using System;
using System.Diagnostics;
using GALLANIX.Common.Types;
using Redemption;
using BravoTro.MigrationAssistant.Helpers.Logging;
using ActionStatus = BravoTro.MigrationAssistant.Common.Constants.WebServiceConstants.Actions.ActionStatus;

namespace Outlook2016Migrator
{
    public partial class RedemptionManager
    {
        /// <summary>
        ///     There is no copy assistant for exchange to exchange migrations, but we should do it anyway!
        /// </summary>
        private static void CopyExchangeJunkMailOptions(RDOExchangeMailboxStore sourceStore, RDOExchangeMailboxStore destStore, DetailedResults detailedMigrationResults)
        {
            // Failed is set up front, so every return or exception below that does not overwrite
            // it leaves the entry as Failed.
            DetailedResultsHelper.UpdateStatusInDetailedResults(detailedMigrationResults, "Junk-Mail Options", ActionStatus.Failed);
            bool hasBeenCopied = false;
            try
            {
                // A source with no junk options counts as Ignored, not Failed, and nothing is
                // written to the destination.
                if (sourceStore.JunkEmailOptions == null)
                {
                    DetailedResultsHelper.UpdateStatusInDetailedResults(detailedMigrationResults, "Junk-Mail Options", ActionStatus.Ignored);
                    ClientAppLogging.Log("Source store has no Junk Email options.", TraceEventType.Verbose);
                    return;
                }

                if (destStore.Session == null)
                {
                    DetailedResultsHelper.UpdateStatusInDetailedResults(detailedMigrationResults, "Junk-Mail Options", ActionStatus.Failed);
                    ClientAppLogging.Log("Destination store is null in CopyExchangeJunkMailOptions.", TraceEventType.Verbose);
                    return;
                }

                // Destination options come from the destination store's session, while source
                // values come from sourceStore.JunkEmailOptions directly.
                var destOptions = destStore.Session.JunkEmailOptions;

                if (destOptions == null)
                {
                    DetailedResultsHelper.UpdateStatusInDetailedResults(detailedMigrationResults, "Junk-Mail Options", ActionStatus.Failed);
                    ClientAppLogging.Log("JunkEmailOptions is null in CopyExchangeJunkMailOptions.", TraceEventType.Verbose);
                    return;
                }

                try
                {
                    // Writes the destination's own current value back to it first. Any exception
                    // from this first write is logged and swallowed, so the real copies below
                    // still run.
                    destOptions.AddRecipientsToSafeSendersList = destOptions.AddRecipientsToSafeSendersList;
                }
                catch (Exception ex)
                {
                    ClientAppLogging.Log("Ignore the first error in setting JunkEmailOptions.", ex, TraceEventType.Error, 2000458);
                }

                // Each group of properties below has its own try, so a failure in one group does
                // not stop the later groups. hasBeenCopied records whether at least one group got
                // past its first write.
                try
                {
                    destOptions.AddRecipientsToSafeSendersList = sourceStore.JunkEmailOptions.AddRecipientsToSafeSendersList;
                    hasBeenCopied = true;
                }
                catch (Exception ex)
                {
                    ClientAppLogging.Log("Unable to set Junk Email option AddRecipientsToSafeSendersList.", ex, TraceEventType.Error, 2000458);
                }

                try
                {
                    destOptions.IncludeContacts = sourceStore.JunkEmailOptions.IncludeContacts;
                    // Set after the first property, so Save still runs later even if
                    // PermanentlyDelete, PhishingEnableLinks, PostmarkOutgoingMail or
                    // FilteringLevel throws.
                    hasBeenCopied = true;
                    destOptions.PermanentlyDelete = sourceStore.JunkEmailOptions.PermanentlyDelete;
                    destOptions.PhishingEnableLinks = sourceStore.JunkEmailOptions.PhishingEnableLinks;
                    destOptions.PostmarkOutgoingMail = sourceStore.JunkEmailOptions.PostmarkOutgoingMail;
                    destOptions.FilteringLevel = sourceStore.JunkEmailOptions.FilteringLevel;
                }
                catch (Exception ex)
                {
                    ClientAppLogging.Log("Unable to copy Junk Email options including PostmarkOutgoingMail.", ex, TraceEventType.Error, 2000458);
                }

                try
                {
                    var srcBlockedSenders = sourceStore.JunkEmailOptions.BlockedSenders;
                    // The loop indexes from 1 through Count inclusive, as Item is called with
                    // 1-based positions. For Count = 3 it calls Item(1), Item(2) and Item(3), and
                    // for Count = 0 the body never runs. Entries are added to the destination
                    // without checking what is already there.
                    for (var i = 1; i <= srcBlockedSenders.Count; i++)
                    {
                        var item = srcBlockedSenders.Item(i);
                        destOptions.BlockedSenders.Add(item);
                    }
                    hasBeenCopied = true;

                    // If a blocked sender fails to copy, the domains and encodings in this group
                    // are skipped. Senders added before the failure stay in the destination.
                    var blockedDomains = sourceStore.JunkEmailOptions.BlockedDomains;
                    for (var i = 1; i <= blockedDomains.Count; i++)
                    {
                        var item = blockedDomains.Item(i);
                        destOptions.BlockedDomains.Add(item);
                    }

                    var blockedEncodings = sourceStore.JunkEmailOptions.BlockedEncodings;
                    for (var i = 1; i <= blockedEncodings.Count; i++)
                    {
                        var item = blockedEncodings.Item(i);
                        destOptions.BlockedEncodings.Add(item);
                    }
                }
                catch (Exception ex)
                {
                    ClientAppLogging.Log("Unable to copy Junk Email blocked domains senders and encodings.", ex, TraceEventType.Error, 2000458);
                }

                // Trusted senders, contacts and recipients work like the blocked lists: one try
                // for all three, with hasBeenCopied set only after all trusted senders succeed.
                try
                {
                    var trustedSenders = sourceStore.JunkEmailOptions.TrustedSenders;
                    for (var i = 1; i <= trustedSenders.Count; i++)
                    {
                        var item = trustedSenders.Item(i);
                        destOptions.TrustedSenders.Add(item);
                    }
                    hasBeenCopied = true;

                    var trustedContacts = sourceStore.JunkEmailOptions.TrustedContacts;
                    for (var i = 1; i <= trustedContacts.Count; i++)
                    {
                        var item = trustedContacts.Item(i);
                        destOptions.TrustedContacts.Add(item);
                    }

                    var trustedRecipients = sourceStore.JunkEmailOptions.TrustedRecipients;
                    for (var i = 1; i <= trustedRecipients.Count; i++)
                    {
                        var item = trustedRecipients.Item(i);
                        destOptions.TrustedRecipients.Add(item);
                    }
                }
                catch (Exception ex)
                {
                    ClientAppLogging.Log("Unable to copy trusted senders, contacts and recipients", ex, TraceEventType.Error, 2000458);
                }

                // If no group got past its first write, nothing is saved and the entry stays
                // Failed.
                if (hasBeenCopied)
                {
                    // Destination changes are stored only through this Save. An exception here
                    // reaches the outer catch and leaves the status Failed.
                    destOptions.Save();
                    DetailedResultsHelper.UpdateStatusInDetailedResults(detailedMigrationResults, "Junk-Mail Options", ActionStatus.Completed);
                }
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log("Unable to copy Junk Email options.", ex, TraceEventType.Error, 2000458);
            }
        }

        /// <summary>
        /// Returns value unchanged, or false if an exception is raised inside the try.
        /// </summary>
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

        /// <summary>
        ///     Copy the custom searches from one store to another.
        ///     Not supported right now (since it isn't clear that they are useful to customers)
        /// </summary>
        private void CopySearchs(RDOStore sourceStore, RDOExchangeMailboxStore destStore, DetailedResults detailedMigrationResults)
        {
            bool supportSearches = false; // This constant controls the early exit (of the if) below.
            // While the flag is false, the method logs and returns before reading the store, and
            // writes no status for searches to the results.
            if (supportSearches == false)
            {
                ClientAppLogging.Log("Copy searches not implemented.", TraceEventType.Verbose);
                return;
            }
            var kindOfStore = TxStoreKind.skUnknown;
            var storeName = _redemptionHelper.SafeGetStoreNameAndKind(sourceStore, ref kindOfStore);
            try
            {
                RDOSearches sourceSearches = null;
                switch (kindOfStore)
                {
                    case TxStoreKind.skPstAnsi:
                    case TxStoreKind.skPstUnicode:
                    case TxStoreKind.skIMAP4:
                    case TxStoreKind.skHotmail:
                        var sourcePstStore = sourceStore as RDOPstStore;
                        sourceSearches = sourcePstStore.Searches;
                        break;
                    case TxStoreKind.skPrimaryExchangeMailbox:
                    case TxStoreKind.skEAS:
                        var sourceEmStore = sourceStore as RDOExchangeMailboxStore;
                        sourceSearches = sourceEmStore.Searches;
                        break;
                    default:
                        break;
                }
                foreach (RDOSearch search in sourceSearches)
                {
                }
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log("Unable to copy searches.", ex, TraceEventType.Error, 2000459);
            }
        }

        private void CopyCustomQuickSteps(RDOStore sourceStore, RDOExchangeMailboxStore destStore, DetailedResults detailedMigrationResults)
        {
            // Failed is set first; only the end of the non-null branch turns it into Completed.
            DetailedResultsHelper.UpdateStatusInDetailedResults(detailedMigrationResults, "Quick Steps", ActionStatus.Failed);
            try
            {
                if (sourceStore != null)
                {
                    RDOQuickSteps sourceQuickSteps = null;
                    TxStoreKind kindOfStore = TxStoreKind.skUnknown;
                    // The store kind reported through the ref argument decides which store type
                    // supplies the quick steps collection.
                    var sourceStoreName = _redemptionHelper.SafeGetStoreNameAndKind(sourceStore, ref kindOfStore);
                    switch (kindOfStore)
                    {
                        case TxStoreKind.skPstAnsi:
                        case TxStoreKind.skPstUnicode:
                        case TxStoreKind.skIMAP4:
                        case TxStoreKind.skHotmail:
                            var sourcePstStore = sourceStore as RDOPstStore;
                            sourceQuickSteps = sourcePstStore.QuickSteps;
                            break;
                        case TxStoreKind.skPrimaryExchangeMailbox:
                        case TxStoreKind.skEAS:
                            var sourceEmStore = sourceStore as RDOExchangeMailboxStore;
                            sourceQuickSteps = sourceEmStore.QuickSteps;
                            break;
                        // For any other kind sourceQuickSteps stays null. The foreach below then
                        // throws, the outer catch logs it and the status stays Failed.
                        default:
                            break;
                    }

                    bool AnyCustomQuickStep = false;
                    foreach (RDOQuickStep qs in sourceQuickSteps)
                    {
                        // Built-in quick steps are skipped, since only user-made ones are copied.
                        if (qs.Builtin == false)
                        {
                            AnyCustomQuickStep = true;
                            bool QuickStepExists = false;
                            // Names are compared with ==, which is exact and case-sensitive. "Move
                            // to Archive" and "move to archive" count as different steps.
                            foreach (RDOQuickStep qsCandidate in destStore.QuickSteps)
                            {
                                if (qsCandidate.Name == qs.Name)
                                {
                                    QuickStepExists = true;
                                    break;
                                }
                            }

                            if (QuickStepExists == false)
                            {
                                // The new step is created by name, then given the source's icon,
                                // ordinal, tooltip and XML definition before Save writes it to the
                                // destination.
                                RDOQuickStep newQS = destStore.QuickSteps.Add(qs.Name);
                                newQS.Icon = qs.Icon;
                                newQS.Ordinal = qs.Ordinal;
                                newQS.Tooltip = qs.Tooltip;
                                newQS.AsXML = qs.AsXML;
                                newQS.Save();
                                ClientAppLogging.Log($"Added quick step {newQS.Ordinal}: {newQS.Name}.", TraceEventType.Verbose);
                            }
                            else
                            {
                                ClientAppLogging.Log($"Quick step {qs.Ordinal}: {qs.Name} already exists in destination store.", TraceEventType.Verbose);
                            }
                        }
                    }

                    if (AnyCustomQuickStep == false)
                    {
                        ClientAppLogging.Log("No custom quick steps to copy", TraceEventType.Verbose);
                    }

                    // Completed is set even when there were no custom steps or every one already
                    // existed in the destination.
                    DetailedResultsHelper.UpdateStatusInDetailedResults(detailedMigrationResults, "Quick Steps", ActionStatus.Completed);
                }
                else
                {
                    // A null source leaves the status Failed and logs an error with no exception
                    // attached.
                    ClientAppLogging.Log("Unable to copy quick steps since sourcestore is null.", TraceEventType.Error, 2000460);
                }
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log("Unable to copy quick steps.", ex, TraceEventType.Error, 2000460);
            }
        }

        /// <summary>
        ///     Copy some things from PST to Exchange
        /// </summary>
        private void CopyPstStuff(RDOStore sourceStore, RDOExchangeMailboxStore destStore, MigrationEngine.ClientMigrationStatistics statistics, DetailedResults detailedMigrationResults)
        {
            // Only a PST source goes on. For any other store type this method does nothing and
            // writes no status for searches or quick steps.
            var pstStore = sourceStore as RDOPstStore;
            if (pstStore != null)
            {
                // Searches run first and return at once while their flag is off, so in practice
                // only the quick-step copy does any work.
                CopySearchs(sourceStore, destStore, detailedMigrationResults);
                CopyCustomQuickSteps(sourceStore, destStore, detailedMigrationResults);
            }
        }

        private static void CopyOutOfOfficeAssistantSettings(RDOExchangeMailboxStore MigrateFromExchange, RDOExchangeMailboxStore MigrateToExchange, MigrationEngine.ClientMigrationStatistics statistics, DetailedResults detailedMigrationResults)
        {
            // Failed is set up front and changed to Completed only after both values are assigned
            // without an exception.
            DetailedResultsHelper.UpdateStatusInDetailedResults(detailedMigrationResults, "Out Of Office Settings", ActionStatus.Failed);
            try
            {
                var oofAssistant = MigrateFromExchange.OutOfOfficeAssistant;
                var oofAssistantToSetValues = MigrateToExchange.OutOfOfficeAssistant;

                // Only the on/off state and the reply text are copied.
                oofAssistantToSetValues.OutOfOffice = oofAssistant.OutOfOffice;
                oofAssistantToSetValues.OutOfOfficeText = oofAssistant.OutOfOfficeText;
                // The flag is set only after both assignments succeed. On an exception it keeps
                // its earlier value and the status stays Failed.
                statistics.OofAssistantSettingsWereCopied = true;
                DetailedResultsHelper.UpdateStatusInDetailedResults(detailedMigrationResults, "Out Of Office Settings", ActionStatus.Completed);
            }
            catch (Exception e)
            {
                ClientAppLogging.Log("Exception while attempting to copy the oofAssistant settings", e, TraceEventType.Error, 2000461);
            }
        }
    }
}
