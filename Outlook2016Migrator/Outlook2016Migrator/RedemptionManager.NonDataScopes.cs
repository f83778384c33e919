/*
 * Copies Outlook settings and data-file attachments that are not mailbox items from a source
 * profile into a destination Exchange store. The work runs in three phases in a fixed order:
 * autocomplete entries first, then category, search, quick step and option settings from one
 * chosen source store, then attaching shared mailboxes and PST files to the destination session.
 * Each configured scope ends up with a status in the detailed results, and progress goes to three
 * task numbers taken from a shared counter. Exceptions are logged and not rethrown, so the caller
 * always gets control back and reads the outcome from the statuses.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Text;
using GALLANIX.Common.Types;
using MigrationEngine;
using Common;
using BravoTro.MigrationAssistant.Common;
using BravoTro.MigrationAssistant.Common.Constants;
using BravoTro.MigrationAssistant.Common.Properties;
using BravoTro.MigrationAssistant.Helpers;
using BravoTro.MigrationAssistant.Helpers.Logging;
using BravoTro.MigrationAssistant.Helpers.SystemHelpers;
using BravoTro.MigrationAssistant.Helpers.SystemHelpers.LocalDataStores.PersistedObjects;
using BravoTro.MigrationAssistant.WebServiceObjects;
using ActionStatus = BravoTro.MigrationAssistant.Common.Constants.WebServiceConstants.Actions.ActionStatus;

namespace Outlook2016Migrator
{
	public partial class RedemptionManager
	{
		/// <summary>
		/// Runs the whole non-data migration for one source profile. The ref counter is advanced by
		/// four so later tasks get fresh numbers. destinationProfileSession and
		/// DestinationExchangeStore receive every copy and attach. sourceProfileSession may be
		/// null, which turns the settings scopes into failures.
		/// </summary>
		private void MigrateNonDataScopes(ConfigurationSettings configurationSettings, Common.Configuration configuration, Redemption.RDOSession destinationProfileSession, bool releaseDestinationProfileSession, Redemption.RDOSession sourceProfileSession, string sourceProfileName, string storeToMigrate, Redemption.RDOExchangeMailboxStore DestinationExchangeStore, string userName, string password, DetailedResults detailedMigrationResults, bool doNotAttachAdditionalStores, ClientMigrationStatistics statistics, IssueReport issueReport3, StringBuilder sb, EmailData emailData, ref int nextTaskNumber)
		{
			// Reserves four consecutive task numbers whether or not their scopes run, e.g. a
			// counter of 7 yields 7, 8, 9 and 10 and leaves 11 for the caller. nextTask tracks
			// autocomplete, num2 the settings copy and num3 the store attachment.
			int nextTask = nextTaskNumber++;
			int num = nextTaskNumber++;
			int num2 = nextTaskNumber++;
			int num3 = nextTaskNumber++;

			try
			{
				// Scopes are matched by exact string with Contains, so each literal must match the
				// scope names written to the detailed results.
				if (configuration.Scopes.Contains("AutoComplete Data"))
				{
					int count = emailData.AutocompleteItems.Count;

					UpdateProgress(string.Format(Resources.UpdateProgress_Begin_Adding_0_Autocomplete_Items_from_source, count), 0, nextTask);

					var checkAutocompleteItemsInGAL = configurationSettings.CheckAutocompleteItemsInGAL;
					// The helper's return value replaces the configured flag. The autocomplete
					// copy therefore gets whatever the caching step reports, not the raw setting.
					if (checkAutocompleteItemsInGAL)
					{
						// We need to turn off caching BEFORE we start copying stuff, because EAS.NET
						// will crash if we turn on caching when someone queries a system contact that cannot be returned from the server.
						// It's very hard to make this code fail if we turn caching on later.
						checkAutocompleteItemsInGAL = _redemptionHelper.TurnOffCachingIfOnAndReopenSession(configuration, releaseDestinationProfileSession, destinationProfileSession, DestinationExchangeStore);
					}

					var checkAddressBookAForLegacyAddressesPriorToAutocomplete = configurationSettings.CheckAddressBookAForLegacyAddressesPriorToAutocomplete;
					var checkDestinationAutocompleteItemsForLegacyAddresses = configurationSettings.CheckDestinationAutocompleteItemsForLegacyAddresses;

					// Copies the autocomplete entries held in emailData into the destination
					// session, using the three check flags. The result is kept in a local.
					var loadAutocompleteWithRetry = CopyAutoCompleteItemsFromEmailDataWithRetry(destinationProfileSession, statistics, detailedMigrationResults, nextTask, checkAutocompleteItemsInGAL, checkAddressBookAForLegacyAddressesPriorToAutocomplete, checkDestinationAutocompleteItemsForLegacyAddresses);
				}
				else
				{
					// When autocomplete is out of scope it is logged and reported as Ignored, so
					// the scope still gets a final status.
					ClientAppLogging.Log("Skip copying autocomplete", TraceEventType.Verbose);
					DetailedResultsHelper.UpdateStatusInDetailedResults(detailedMigrationResults,
						"AutoComplete Data", WebServiceConstants.Actions.ActionStatus.Ignored);
				}

				// migrateFrom stays null unless a named store is found. The two hints are filled
				// by reference from GetSourceStoreForMigration, and the primary-mailbox flag
				// chooses between copying Exchange options and reporting them Ignored.
				Redemption.RDOStore migrateFrom = null;
				bool isDelegateHint = false;
				bool isCacheHappyStoreHint = false;
				bool isExchangeAccountMarkedAsPrimaryMailbox = false;
				// Without a source session nothing can be read, so every in-scope settings and
				// attachment scope is marked Failed. The settings task gets progress -1, and the
				// attach phase below is skipped entirely.
				if (sourceProfileSession == null)
				{
					ClientAppLogging.Log(string.Format("Profile '{0}' could not be opened for non-data.", sourceProfileName), TraceEventType.Warning);
					FailAllNonCachedNonDataScopes(configuration, detailedMigrationResults);

					// Go ahead and update this to failed as well, since this will impact the user greatly.
					UpdateProgress(string.Format(Resources.UpdateProgress_Migrating_Settings_From_0, sourceProfileName), -1, num2);
				}
				else
				{
					ClientAppLogging.Log(string.Format("Look for store to migrate '{1}' on profile '{0}' for non-data.", sourceProfileName, storeToMigrate), TraceEventType.Verbose);

					// Both an empty value and "N/A" mean no specific store was chosen. migrateFrom
					// then stays null and the default-store path below is used.
					if (string.IsNullOrEmpty(storeToMigrate) || storeToMigrate == "N/A")
					{
						ClientAppLogging.Log(string.Format("No store to migrate '{1}' on profile '{0}' for non-data.", sourceProfileName, storeToMigrate), TraceEventType.Verbose);
					}
					else
					{
						// Give a false to not throw an exception to support migration of primary account with no stores that supports primary accounts.
						migrateFrom = _redemptionHelper.GetSourceStoreForMigration(storeToMigrate, sourceProfileSession, false, false, ref isDelegateHint, ref isCacheHappyStoreHint);
					}

					bool logAccountsHint = false;
					if (logAccountsHint)
					{
						_redemptionHelper.LogAccountsOnSourceProfileSession(sourceProfileName, sourceProfileSession);
					}

					// With no named store, settings are read from the profile's default store.
					// Because that lookup may yield null, each scope below checks safeStore first.
					if (migrateFrom == null)
					{
						// Sends an intermediate update carrying statistics.MR before the default
						// store is read.
						MigrationUpdate migrationUpdate = new MigrationUpdate("Intermediate Migration Update - from default source store", migrationUpdateMarkEnum.intermediate, statistics.MR);
						_communications.SendMigrationUpdate(migrationUpdate);

						Redemption.RDOStore safeStore = null;
						safeStore = _redemptionHelper.SafeGetDefaultStore(sourceProfileSession.Stores);

						// When no default store is found, the profile name is shown instead and
						// the null checks below handle each scope.
						UpdateProgress(string.Format(Resources.UpdateProgress_Migrating_Settings_From_0, safeStore?.Name ?? sourceProfileName), 0, num2);

						// When categories are in scope but there is no default store, they are
						// reported Ignored rather than Failed.
						bool areCategoriesInScope = AreCategoriesInScope(configuration);
						if (areCategoriesInScope)
						{
							if (safeStore != null)
							{
								UpdateProgress(Resources.UpdateProgress_Copying_Categories, 0.2, num2);
								CopyCategories(safeStore, DestinationExchangeStore, statistics, detailedMigrationResults);
							}
							else
							{
								DetailedResultsHelper.UpdateStatusInDetailedResults(detailedMigrationResults, "Categories", WebServiceConstants.Actions.ActionStatus.Ignored);
							}
						}

						// Searches with no default store get no status at all here, so they keep
						// whatever status they already had.
						if (configuration.Scopes.Contains("Searches"))
						{
							if (safeStore != null)
							{
								UpdateProgress(Resources.UpdateProgress_Copying_Searches, 0.4, num2);
								CopySearchs(safeStore, DestinationExchangeStore, detailedMigrationResults);
							}
						}

						// Quick steps follow the categories rule: they are copied when a default
						// store exists and reported Ignored otherwise.
						if (configuration.Scopes.Contains("Quick Steps"))
						{
							if (safeStore != null)
							{
								UpdateProgress(Resources.UpdateProgress_Copying_QuickSteps, 0.5, num2);
								CopyCustomQuickSteps(safeStore, DestinationExchangeStore, detailedMigrationResults);
							}
							else
							{
								DetailedResultsHelper.UpdateStatusInDetailedResults(detailedMigrationResults, "Quick Steps", WebServiceConstants.Actions.ActionStatus.Ignored);
							}
						}

						// Exchange-only options need the mailbox store type. The 'as' cast yields
						// null both for other store types and for a null safeStore.
						if (isExchangeAccountMarkedAsPrimaryMailbox)
						{
							Redemption.RDOExchangeMailboxStore migrateFromAsExchangeStore = safeStore as Redemption.RDOExchangeMailboxStore;
							if (configuration.Scopes.Contains("Calendar Options"))
							{
								if (migrateFromAsExchangeStore != null)
								{
									// Progress values here are fractions of the settings task: 0
									// at start, 0.2 categories, 0.4 searches or calendar, 0.5
									// quick steps, 0.6 junk mail, 0.8 out of office, and 1 at the
									// end.
									UpdateProgress(Resources.UpdateProgress_Copying_Calendar_Options, 0.4, num2);
									CopyExchangeCalendarOptions(migrateFromAsExchangeStore, DestinationExchangeStore, detailedMigrationResults);
								}
								else
								{
									DetailedResultsHelper.UpdateStatusInDetailedResults(detailedMigrationResults, "Quick Steps", WebServiceConstants.Actions.ActionStatus.Failed);
								}
							}

							if (configuration.Scopes.Contains("Junk-Mail Options"))
							{
								UpdateProgress(Resources.UpdateProgress_Copying_Junk_Email_Options, 0.6, num2);
								CopyExchangeJunkMailOptions(migrateFromAsExchangeStore, DestinationExchangeStore, detailedMigrationResults);
							}

							bool outOfOfficeAssistantSettingsInScope = configuration.Scopes.Contains("Out Of Office Settings");
							if (outOfOfficeAssistantSettingsInScope)
							{
								UpdateProgress(Resources.UpdateProgress_Copying_Out_of_Office_settings, 0.8, num2);
								CopyOutOfOfficeAssistantSettings(migrateFromAsExchangeStore, DestinationExchangeStore, statistics, detailedMigrationResults);
							}

							// Rules are never copied on the default-store path; when in scope they
							// are only reported Ignored.
							bool rulesInScope = AreRulesInScope(configuration);
							if (rulesInScope)
							{
								DetailedResultsHelper.UpdateStatusInDetailedResults(detailedMigrationResults, "Rules", WebServiceConstants.Actions.ActionStatus.Ignored);
							}
						}
						else
						{
							// When the account is not marked as the primary mailbox, calendar and
							// junk-mail options are reported Ignored. Progress still moves through
							// their steps so the bar advances.
							if (configuration.Scopes.Contains("Calendar Options"))
							{
								UpdateProgress(Resources.UpdateProgress_Copying_Calendar_Options, 0.4, num2);
								DetailedResultsHelper.UpdateStatusInDetailedResults(detailedMigrationResults, "Calendar Options", WebServiceConstants.Actions.ActionStatus.Ignored);
							}

							if (configuration.Scopes.Contains("Junk-Mail Options"))
							{
								UpdateProgress(Resources.UpdateProgress_Copying_Junk_Email_Options, 0.6, num2);
								DetailedResultsHelper.UpdateStatusInDetailedResults(detailedMigrationResults, "Junk-Mail Options", WebServiceConstants.Actions.ActionStatus.Ignored);
							}

							bool rulesInScope = AreRulesInScope(configuration);
							if (rulesInScope)
							{
								DetailedResultsHelper.UpdateStatusInDetailedResults(detailedMigrationResults, "Rules", WebServiceConstants.Actions.ActionStatus.Ignored);
							}
						}

						// Closes the settings task at 1, using the same store-name fallback as the
						// opening progress message.
						UpdateProgress(string.Format(Resources.UpdateProgress_Migrating_Settings_From_0, safeStore?.Name ?? sourceProfileName), 1, num2);
					}
					else
					{
						// Named-store path: the three general scopes below are copied from
						// migrateFrom with no null guard, since this branch runs only when it is
						// non-null.
						UpdateProgress(string.Format(Resources.UpdateProgress_Migrating_Settings_From_0, migrateFrom.Name), 0, num2);

						try
						{
							// Reading Name on the store is wrapped so that a failure only logs the
							// problem with its own code and the copies still go ahead.
							ClientAppLogging.Log("Migrate from \"" + migrateFrom.Name + "\"");
						}
						catch (Exception ex2)
						{
							ClientAppLogging.Log("Error accessing MigrateFrom.Name.", ex2, TraceEventType.Error, 2000385);
						}

						bool areCategoriesInScope = AreCategoriesInScope(configuration);
						if (areCategoriesInScope)
						{
							UpdateProgress(Resources.UpdateProgress_Copying_Categories, 0.2, num2);
							CopyCategories(migrateFrom, DestinationExchangeStore, statistics, detailedMigrationResults);
						}

						if (configuration.Scopes.Contains("Searches"))
						{
							UpdateProgress(Resources.UpdateProgress_Copying_Searches, 0.4, num2);
							CopySearchs(migrateFrom, DestinationExchangeStore, detailedMigrationResults);
						}

						if (configuration.Scopes.Contains("Quick Steps"))
						{
							UpdateProgress(Resources.UpdateProgress_Copying_QuickSteps, 0.5, num2);
							CopyCustomQuickSteps(migrateFrom, DestinationExchangeStore, detailedMigrationResults);
						}

						// Rules are reported Ignored and the flag is reset to false. That false
						// value is what the rules checks in both branches below then test.
						bool rulesInScope = AreRulesInScope(configuration);
						if (rulesInScope)
						{
							DetailedResultsHelper.UpdateStatusInDetailedResults(detailedMigrationResults, "Rules", WebServiceConstants.Actions.ActionStatus.Ignored);
							rulesInScope = false;
						}

						// Exchange options are copied only when the store really is an Exchange
						// mailbox store. If the cast fails, no status is written for those scopes
						// on this path.
						if (isExchangeAccountMarkedAsPrimaryMailbox)
						{
							Redemption.RDOExchangeMailboxStore migrateFromAsExchangeStore = migrateFrom as Redemption.RDOExchangeMailboxStore;
							if (migrateFromAsExchangeStore != null)
							{
								if (rulesInScope)
								{
									DetailedResultsHelper.UpdateStatusInDetailedResults(detailedMigrationResults, "Rules", WebServiceConstants.Actions.ActionStatus.Ignored);
								}

								if (configuration.Scopes.Contains("Calendar Options"))
								{
									// On this path the Exchange option steps report 0.7, 0.8 and
									// 0.9 of the settings task.
									UpdateProgress(Resources.UpdateProgress_Copying_Exchange_Calendar_Options, 0.7, num2);
									CopyExchangeCalendarOptions(migrateFromAsExchangeStore, DestinationExchangeStore, detailedMigrationResults);
								}

								if (configuration.Scopes.Contains("Junk-Mail Options"))
								{
									UpdateProgress(Resources.UpdateProgress_Copying_Exchange_Junk_Email_Options, 0.8, num2);
									CopyExchangeJunkMailOptions(migrateFromAsExchangeStore, DestinationExchangeStore, detailedMigrationResults);
								}

								if (configuration.Scopes.Contains("Out Of Office Settings"))
								{
									UpdateProgress(Resources.UpdateProgress_Copying_Out_of_Office_settings, 0.9, num2);
									CopyOutOfOfficeAssistantSettings(migrateFromAsExchangeStore, DestinationExchangeStore, statistics, detailedMigrationResults);
								}
							}
						}
						else
						{
							// When the account is not the primary mailbox, calendar, junk-mail and
							// out-of-office scopes are reported Ignored instead of copied.
							if (rulesInScope)
							{
								CopyOutlookRules(migrateFrom, DestinationExchangeStore, statistics, detailedMigrationResults);
							}

							if (configuration.Scopes.Contains("Calendar Options"))
							{
								DetailedResultsHelper.UpdateStatusInDetailedResults(detailedMigrationResults, "Calendar Options", WebServiceConstants.Actions.ActionStatus.Ignored);
							}

							if (configuration.Scopes.Contains("Junk-Mail Options"))
							{
								DetailedResultsHelper.UpdateStatusInDetailedResults(detailedMigrationResults, "Junk-Mail Options", WebServiceConstants.Actions.ActionStatus.Ignored);
							}

							if (configuration.Scopes.Contains("Out Of Office Settings"))
							{
								DetailedResultsHelper.UpdateStatusInDetailedResults(detailedMigrationResults, "Out Of Office Settings", WebServiceConstants.Actions.ActionStatus.Ignored);
							}
						}

						// Ends the settings task at 1, whichever branch ran above.
						UpdateProgress(string.Format(Resources.UpdateProgress_Migrating_Settings_From_0, migrateFrom.Name), 1, num2);
					}

					// The attach phase runs for every non-null source session, whichever settings
					// path was taken.
					bool isInScopeShareMailboxes = configuration.Scopes.Contains("Shared Mailboxes");
					bool isInScopePst = configuration.Scopes.Contains("PST Files");

					//
					// Last step - attach any data files the user has used.
					//
					if (!isInScopeShareMailboxes && !isInScopePst)
					{
						ClientAppLogging.Log("Skipping shared mailbox and PST data file attachment.", TraceEventType.Verbose);
						DetailedResultsHelper.UpdateStatusInDetailedResults(detailedMigrationResults, "PST Files", WebServiceConstants.Actions.ActionStatus.Ignored);
						DetailedResultsHelper.UpdateStatusInDetailedResults(detailedMigrationResults, "Shared Mailboxes", WebServiceConstants.Actions.ActionStatus.Ignored);
					}
					else if (doNotAttachAdditionalStores)
					{
						ClientAppLogging.Log("User opted not to attach additional data files.", TraceEventType.Verbose);
						DetailedResultsHelper.UpdateStatusInDetailedResults(detailedMigrationResults, "PST Files", WebServiceConstants.Actions.ActionStatus.Ignored);
						DetailedResultsHelper.UpdateStatusInDetailedResults(detailedMigrationResults, "Shared Mailboxes", WebServiceConstants.Actions.ActionStatus.Ignored);
					}
					else
					{
						UpdateProgress(Resources.UpdateProgress_Checking_for_additional_data_files_to_attach, 0, num3);
						// Each in-scope kind is marked Failed before the loop, and only the
						// success flags below upgrade it to Completed. If the loop throws, or the
						// profile has no stores, Failed remains; out-of-scope kinds get Ignored.
						DetailedResultsHelper.UpdateStatusInDetailedResults(detailedMigrationResults, "PST Files", (isInScopePst ? ActionStatus.Failed : WebServiceConstants.Actions.ActionStatus.Ignored));
						DetailedResultsHelper.UpdateStatusInDetailedResults(detailedMigrationResults, "Shared Mailboxes", (isInScopeShareMailboxes ? ActionStatus.Failed : WebServiceConstants.Actions.ActionStatus.Ignored));

						try
						{
							bool shareMailboxesSucceeded = true;
							bool pstStoresSucceeded = true;

							// The Redemption store collection is indexed from 1, so the loop runs
							// from 1 through Count inclusive.
							Redemption.RDOStores stores = sourceProfileSession.Stores;
							if (stores != null && stores.Count > 0)
							{
								for (int i = 1; i <= stores.Count; i++)
								{
									// storeName starts as the index text so the catch below can
									// still name the store if the name lookup itself throws.
									string storeName = i.ToString();
									try
									{
										Redemption.RDOStore store = stores[i];
										storeName = _redemptionHelper.SafeGetStoreName(store);

										// ExceptionInStore is the value SafeGetStoreName returns
										// when the name could not be read. Such a store counts
										// against the PST scope and is not classified further.
										if (storeName == _redemptionHelper.ExceptionInStore)
										{
											// there was an issue with the store getters name field. not much can be done here. 
											pstStoresSucceeded = false;
										}

										// There are three scenarios we need to account for
										// 1) The primary account is an exchange account. Migrator sets that account as the primary. Those exist as an RDOStore.
										// 2) A secondary exchange account that is in Cached Exchange Mode. Most of the stores are RDOExchangeMailBoxStores these use "<First Name> <Last Name>" as the name.
										// 3) Secondary Exchange accounts that are not in Cached Exchange Mode: These are RDOPSTStores, and use "<email address> - <username>" as the name.

										else if (_redemptionHelper.IsDelegateStore(store))
										{
											// DelegateStore only has the "User" field. In the Outlook 2007 migrator, PointFrom.Name was used. We are doing the same thing.
											if (isInScopeShareMailboxes && string.IsNullOrEmpty(storeName))
											{
												ClientAppLogging.Log("Skip attaching SharedMailbox with empty name", TraceEventType.Warning);
											}
											else if (isInScopeShareMailboxes)
											{
												// We need to turn off caching BEFORE we start copying stuff, because EAS.NET
												// will crash if we turn on caching when someone queries a system contact that cannot be returned from the server.
												// It's very hard to make this code fail if we turn caching on later.
												_redemptionHelper.TurnOffCachingIfOnAndReopenSession(configuration, false, destinationProfileSession, DestinationExchangeStore);
												// Attach progress is the zero-based index over the
												// store count, e.g. store 3 of 4 reports (3 - 1) / 4
												// = 0.5.
												UpdateProgress(Resources.UpdateProgress_Attaching_Shared_Data_File, (double)(i - 1) / stores.Count, num3);

												string delegateStoreName = storeName;
												ClientAppLogging.Log(string.Format("Attach Shared Mailbox (Delegate) Exchange store: \"{0}\"", delegateStoreName));

												// Having to get the GAL like this because Redemption keeps getting the wrong one...
												try
												{
													bool foundIt = false;

													// The delegate's name is resolved in the destination
													// GAL. The entries are scanned for an exact,
													// case-sensitive name match, and the first match is
													// attached by its SMTP address.
													Redemption.RDOAddressList gal = destinationProfileSession.AddressBook.GAL;
													Redemption.RDOAddressEntries rdoAddressEntries = _redemptionHelper.SafeResolveNameExInGAL(gal, delegateStoreName);
													if (rdoAddressEntries != null)
													{
														int theCount = rdoAddressEntries.Count;

														// UI and preconditions are built in such a way that if one address is present then
														// the user should have selected that single address for migration during the setup assistant.
														// As such, detection logic should not worry about them selecting which
														// shared mailbox if multiple matches are present and it is okay to attach all matches.

														// But! There is a known issue in Redemption that its "GAL" is a weird mix of the GAL and the address book of the currently selected email account in WIN10
														// So occasionally we don't receive the result of the intended user. Solution: loop through them.

														Redemption.RDOAddressEntry sharedMailboxCandidate = rdoAddressEntries.GetFirst();

														// GetFirst and GetNext walk the resolved entries.
														// The loop ends at null or at the first match, so at
														// most one shared mailbox is attached per delegate
														// store.
														while (sharedMailboxCandidate != null)
														{
															// compare case-sensitive.
															if (sharedMailboxCandidate.Name == delegateStoreName)
															{
																foundIt = true;
																var nameForDelegate = sharedMailboxCandidate.SMTPAddress;
																destinationProfileSession.Stores.AddDelegateExchangeMailBoxStore(nameForDelegate);
																statistics.NumberOfShareMailboxesAttached++;
																ClientAppLogging.Log($"Attached shared mailbox with address '{nameForDelegate}' and type '{sharedMailboxCandidate.Type}'", TraceEventType.Information);
																break;
															}

															sharedMailboxCandidate = rdoAddressEntries.GetNext();
														}
													}

													// A name that is not found only logs a warning.
													// shareMailboxesSucceeded stays true, so the scope
													// can still be reported Completed.
													if (!foundIt)
													{
														ClientAppLogging.Log($"Could not find shared mailbox '{delegateStoreName}' in GAL", TraceEventType.Warning);
													}
												}
												catch (Exception exc)
												{
													// A failure while resolving or attaching marks the
													// shared-mailbox scope unsuccessful, but the loop
													// continues with the next store.
													ClientAppLogging.Log($"Exception when attempting to attach shared mailbox '{delegateStoreName}'", exc, TraceEventType.Error, 2000395);
													shareMailboxesSucceeded = false;
												}
											}
										}
										else if (isInScopePst)
										{
											// Skip this store if its the default OST store.
											if (migrateFrom != null && _redemptionHelper.SafeGetStoreName(migrateFrom).Equals(storeName, StringComparison.InvariantCultureIgnoreCase) && IsAnyDataInScope(configuration))
											{
												ClientAppLogging.Log($"Do not doubly attach source store: \"{storeName}\"");
											}
											// Skip this store if its an IMAP store.
											else if (_redemptionHelper.IsIMAPStore(store))
											{
												ClientAppLogging.Log($"Do not attach IMAP store: \"{storeName}\"");
											}
											// Skip all MAPI stores. Including Export Folders, Public Folders, etc.
											else if (_redemptionHelper.IsMAPIStore(store))
											{
												ClientAppLogging.Log($"Do not attach MAPI store: \"{storeName}\"");
											}
											// Skip all Exchange stores.
											else if (_redemptionHelper.IsExchangeStore(store))
											{
												ClientAppLogging.Log($"Do not attach Exchange store: \"{storeName}\"");
											}
											// Attach all other PST stores. This includes manual PSTs, pop, and secondary exchange Accounts.
											else if (!_redemptionHelper.IsStorePst(store))
											{
												ClientAppLogging.Log($"Do not attach non-pst store: \"{storeName}\"");
											}
											else
											{
												// This cast is reached only after IsStorePst
												// returned true for the store.
												Redemption.RDOPstStore pstStore = (Redemption.RDOPstStore)store;
												string originalPath = pstStore.PstPath;

												// Because we lack a .IsOST check:
												if (originalPath.ToLower().EndsWith(".ost"))
												{
													_redemptionHelper.LogStoreIssue(store, "Store incongruity. Is it a PST or an OST? ");
												}
												// Lowest-level detection logic from Redemption to determine if the store is associated with a POP account. 
												// This tests an obscure property Outlook sometimes creates
												else if (_redemptionHelper.IsStoreAssociatedWithPOPAccount(sourceProfileSession, store.EntryID))
												{
													statistics.NumberOfAdditionalAccountsSkipped++;
													ClientAppLogging.Log($"PST store: \"{storeName}\" will not be attached because it is associated with a POP connection.");
												}
												else
												{
													_redemptionHelper.LogStoreIssue(store, "Attaching PST during migration: ");
													UpdateProgress(string.Format(Resources.UpdateProgress_Attaching_PST_File_to_new_profile_0_at_1, storeName, originalPath), (double)(i - 1) / stores.Count, num3);
													// Attaches the PST from its existing path under its
													// source display name, then counts it in the
													// statistics.
													destinationProfileSession.Stores.AddPSTStore(originalPath, 1, pstStore.Name);
													statistics.NumberOfPSTStoresAttached++;
												}
											}
										}

										// Releases the store's COM reference. This line is reached
										// only when nothing above it in the iteration threw.
										_redemptionHelper.SafeReleaseComObject(store);
									}
									catch (Exception exStoreLoop)
									{
										// A failure on one store is logged under two codes and
										// added to the issue report. It counts against the PST
										// scope even for a delegate store, and the loop moves on
										// to the next index.
										ClientAppLogging.Log($"Exception when attempting to attach store \"{storeName}\"", exStoreLoop, TraceEventType.Error, 2000396);

										string customerMessage0a = string.Format("Exception when attempting to attach store \"{0}\" during migration. Inform Partner/POC.", storeName);
										ClientAppLogging.Log(customerMessage0a, exStoreLoop, TraceEventType.Error, 2100396);
										issueReport3.AddIssue(customerMessage0a, InterventionLevelEnum.Normal);

										pstStoresSucceeded = false;
									}
								}

								// Completed is written only when the profile had at least one
								// store and no failure was flagged. Stores that were filtered out
								// or skipped do not count as failures.
								if (pstStoresSucceeded)
									DetailedResultsHelper.UpdateStatusInDetailedResults(detailedMigrationResults, "PST Files", WebServiceConstants.Actions.ActionStatus.Completed);
								if (shareMailboxesSucceeded)
									DetailedResultsHelper.UpdateStatusInDetailedResults(detailedMigrationResults, "Shared Mailboxes", WebServiceConstants.Actions.ActionStatus.Completed);
							}
						}
						catch (Exception exAttachingStore)
						{
							// An exception outside the per-store handling leaves the Failed
							// statuses that were set before the loop.
							ClientAppLogging.Log("Exception while checking for stores to attach", exAttachingStore, TraceEventType.Verbose, 7575757);
						}
					}
				}
			}
			catch (Exception exMNDS)
			{
				// Any other exception is logged and swallowed. Statuses already written stay as
				// they are, and scopes not yet reached keep their earlier status.
				ClientAppLogging.Log("Exception in MigrateNonDataScopes", exMNDS, TraceEventType.Error, 7575757);
			}

			// Logged on both normal completion and after a caught exception.
			ClientAppLogging.Log("Finished migrating non-data scopes", TraceEventType.Verbose);
		}

		/// <summary>
		/// Marks each of seven settings and attachment scopes as Failed, but only if it is in the
		/// configuration; scopes not configured are left untouched. Autocomplete, out-of-office
		/// settings and rules are not changed here.
		/// </summary>
		private static void FailAllNonCachedNonDataScopes(Common.Configuration configuration, DetailedResults detailedMigrationResults)
		{
			if (configuration.Scopes.Contains("Categories"))
				DetailedResultsHelper.UpdateStatusInDetailedResults(detailedMigrationResults, "Categories", WebServiceConstants.Actions.ActionStatus.Failed);

			if (configuration.Scopes.Contains("Calendar Options"))
				DetailedResultsHelper.UpdateStatusInDetailedResults(detailedMigrationResults, "Calendar Options", WebServiceConstants.Actions.ActionStatus.Failed);

			if (configuration.Scopes.Contains("Junk-Mail Options"))
				DetailedResultsHelper.UpdateStatusInDetailedResults(detailedMigrationResults, "Junk-Mail Options", WebServiceConstants.Actions.ActionStatus.Failed);

			if (configuration.Scopes.Contains("Shared Mailboxes"))
				DetailedResultsHelper.UpdateStatusInDetailedResults(detailedMigrationResults, "Shared Mailboxes", WebServiceConstants.Actions.ActionStatus.Failed);

			if (configuration.Scopes.Contains("PST Files"))
				DetailedResultsHelper.UpdateStatusInDetailedResults(detailedMigrationResults, "PST Files", WebServiceConstants.Actions.ActionStatus.Failed);

			if (configuration.Scopes.Contains("Searches"))
				DetailedResultsHelper.UpdateStatusInDetailedResults(detailedMigrationResults, "Searches", WebServiceConstants.Actions.ActionStatus.Failed);

			if (configuration.Scopes.Contains("Quick Steps"))
				DetailedResultsHelper.UpdateStatusInDetailedResults(detailedMigrationResults, "Quick Steps", WebServiceConstants.Actions.ActionStatus.Failed);

		}
	}
}
