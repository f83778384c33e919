/*
 * Finds the mail profiles and the stores in each profile through the migration engine proxy, picks
 * a profile and store to migrate, saves that choice and reports it to the server.
 * LoadProfilesAndStores is the entry point. Under a static lock it calls LoadProfiles to fill the
 * public profiles list. It then picks a profile from the saved settings, a lone candidate, an
 * address or alias match, or the open session. Finally it calls LoadStores and runs a chain of
 * store heuristics. The choice lives in public list and index fields that several steps overwrite,
 * so the selectedProfileName and selectedStoreName getters return whatever the last step left.
 * SaveMigrationSettings saves those names and passes them to ReportMigrationSettings, which splits
 * off the store's type, measures some store kinds and sends the report.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using BravoTro.MigrationAssistant.WebServiceObjects;
using BravoTro.MigrationAssistant.Helpers.Logging;
using BravoTro.MigrationAssistant.Helpers;
using BravoTro.MigrationAssistant.Common.Properties;
using System.Text;
using SelleNo;
using BravoTro.MigrationAssistant.ClientFramework;

namespace BravoTro.MigrationAssistant.SelleNo
{
    /// <summary>
    /// Holds the profile and store lists, the selection indexes and the last measured store figures
    /// for one client. Every instance shares one static lock for loading.
    /// </summary>
    public class ProfileSelection
    {
        #region member variables
        /// <summary>
        /// Placeholder store entry meaning "no store". It is added to stores when a profile has
        /// none or nothing could be read. selectedStoreName turns it into an empty string, and
        /// ReportMigrationSettings reports it as both store name and type.
        /// </summary>
        private const string NOSTORE = "N/A";
        /// <summary>
        /// Static, so LoadProfilesAndStores on any instance waits for a load running on any other
        /// instance, not only on this one.
        /// </summary>
        private static object syncLoadProfile = new object();
        private IClientOperations _clientOperations = null;
        private global::SelleNo.IClientActions _clientActions = null;

        /// <summary>
        /// Passed as the final argument to every ReportProfileAndStoreSelections call in this
        /// class.
        /// </summary>
        private int MaxRetriesToReportSelection = 12;

        #region Selection
        /// <summary>
        /// Time that the profiles were loaded on the the client, or MinValue if only the default profile was loaded.
        /// </summary>
        public DateTime profilesLoadedDateTime = DateTime.MinValue;

        #region Profile
        /// <summary>
        /// LoadProfiles assigns a new list object here rather than clearing the old one, so a
        /// reference taken earlier keeps the old contents.
        /// </summary>
        public List<string> profiles = new List<string>();
        /// <summary>
        /// -1 means no profile is chosen. selectedProfileName and IsProfileSelected both test for a
        /// negative value.
        /// </summary>
        public int profileSelectedIndex = -1;

        public string selectedProfileName
        {
            get
            {
                // A negative index yields an empty name, which ReportMigrationSettings treats as
                // "no profile selected" and answers with a listing of every profile.
                if (profileSelectedIndex < 0)
                    return "";

                return profiles[profileSelectedIndex];
            }
        }
        #endregion

        #region Store
        /// <summary>
        /// Store names for the profile queried most recently, usually in the form "name [type]".
        /// Several methods reassign this list, so its contents follow whichever profile was read
        /// last, not always the selected one.
        /// </summary>
        public List<string> stores = new List<string>();
        /// <summary>
        /// Index into stores, with -1 for none. LoadStores resets it to -1 before choosing.
        /// </summary>
        public int storeSelectedIndex = -1;

        public string selectedStoreName
        {
            get
            {
                // The placeholder maps to an empty string, so callers of this getter never see
                // "N/A". For example, stores = ["N/A"] with index 0 gives "".
                var storeName = (storeSelectedIndex >= 0 ? stores[storeSelectedIndex] : "");
                if (storeName == NOSTORE)
                    storeName = "";
                return storeName;
            }
        }
        #endregion

        /// <summary>
        /// Set by ReportMigrationSettings from the byte count returned by CalculateStoreSize,
        /// rounded to whole KB. It stays null until a PST, POP or Unknown store is measured, and it
        /// keeps its earlier value when a later store is skipped.
        /// </summary>
        public int? selectedStoreSizeInKB;

        /// <summary>
        /// This count and the next one are out parameters of the same CalculateStoreSize call and
        /// are sent in the same report as the size.
        /// </summary>
        public int? selectedStoreRulesCount;
        public int? selectedProfileAdditionalConnectionsCount;

        public bool doNotAttachAdditionalProfiles;

        /// <summary>
        /// Another name for selectedStoreSizeInKB. Reading or writing either one touches the same
        /// kilobyte value.
        /// </summary>
        public int? selectedStoreSize
        {
            get
            {
                return selectedStoreSizeInKB;
            }
            set
            {
                selectedStoreSizeInKB = value;
            }
        }

        /// <summary>
        /// Message describing the outcome of the last automatic selection. LoadProfilesAndStores
        /// copies it into its resultText out parameter.
        /// </summary>
        public string profileResultText = "";

        /// <summary>
        /// LoadProfilesAndStores returns this value. It is set true only after profiles were listed
        /// and the in-memory client state exists.
        /// </summary>
        public bool profilesLoaded { get; set; }
        #endregion

        public bool HasProfiles
        {
            get
            {
                // True once LoadProfiles returned at least one name; the single default entry in
                // default-only mode counts.
                return profiles.Count > 0;
            }
        }

        #region helpers
        /// <summary>
        /// Collects one "Profile / Store" line per store of each profile that matched no address or
        /// alias during the best-match scan. Each LoadProfilesAndStores call clears it first.
        /// </summary>
        public List<string> selectionList = new List<string>();
        #endregion

        #endregion


        #region ctor - sync and async results question stuff
        /// <summary>
        /// Both dependencies are used almost everywhere. The operations object saves settings and
        /// reads the in-memory state; the actions object reaches the migration engine proxy and
        /// sends reports.
        /// </summary>
        public ProfileSelection(IClientOperations clientOperations, global::SelleNo.IClientActions clientActions)
        {
            _clientOperations = clientOperations;
            _clientActions = clientActions;
            // Starts unloaded. Only LoadProfilesAndStores sets this true, after a listing that
            // succeeds while client state exists.
            profilesLoaded = false;
        }
        #endregion

        #region profiles management, loading and selections
        public bool AreProfileAndStoreSettingsSaved
        {
            get
            {
                // Asks the client operations, so it reflects saved configuration, not the indexes
                // held in memory here.
                return _clientOperations.IsProfileAndDataFileConfigured();
            }
        }

        public bool IsProfileSelected
        {
            get
            {
                return profileSelectedIndex >= 0;
            }
        }

        /// <summary>
        /// Strips the trailing " [type]" suffix at the last " [". For example, "Archive [PST]"
        /// gives "Archive". A name with no such suffix, a name whose " [" is at position 0, null
        /// and empty are all returned unchanged.
        /// </summary>
        public static string GetNameOfStoreToMigrateWithoutType(string storeToMigrate)
        {
            var storeName = storeToMigrate;
            if (!String.IsNullOrEmpty(storeToMigrate) && storeToMigrate.LastIndexOf(" [") > 0)
            {
                storeName = storeToMigrate.Substring(0, storeToMigrate.LastIndexOf(" ["));
            }
            return storeName;
        }

        /// <summary>
        /// Loads available profiles from attached Outlook as well as available stores in those profiles. Does all the work to automatically select profile and store if it can be intelligently figured.
        /// </summary>
        /// <param name="returnOnlyDefaultProfileIfPresent">
        ///     True means return profile list with only default profile value. Selection of default and store will be set.
        ///     False means return full profile list. Selection of default and store will not be set.
        /// </param>
        /// <returns></returns>
        public bool LoadProfilesAndStores(ConfigurationSettings settings, bool returnOnlyDefaultProfileIfPresent, out string resultText, bool selectBestMatchIfNothingSelected = false)
        {
            try
            {
                // Monitor.Enter sits inside the try, so the finally pairs it with Exit on every
                // path once the lock is held, including when an exception escapes the selection
                // logic.
                Monitor.Enter(syncLoadProfile);
                resultText = "";
                string sourceEmailAddress = string.Empty;
                string destEmailAddress = string.Empty;
                string aliases = string.Empty;
                // Cleared on each call so it lists only the profiles scanned in this call.
                selectionList.Clear();

                // The addresses and aliases used for matching come from the settings when settings
                // are given; otherwise they stay empty.
                if (settings != null)
                {
                    sourceEmailAddress = settings.SourceEmailAddress;
                    aliases = settings.Aliases;
                    destEmailAddress = settings.EmailAddress365;
                }

                var sProfileToMigrate = settings.SourceProfileName;
                var sStoreToMigrate = settings.SourceStoreName;
                ClientAppLogging.Log("Loaded Saved State profile: " + sProfileToMigrate + " store: " + sStoreToMigrate, TraceEventType.Verbose, 0);
                // Default-only mode applies only when no profile was saved earlier. With a saved
                // profile the full list is loaded so that profile can be found. For example, true
                // with a saved profile "Work" becomes false.
                returnOnlyDefaultProfileIfPresent = (returnOnlyDefaultProfileIfPresent && string.IsNullOrEmpty(sProfileToMigrate));

                // LoadProfiles replaces the profiles field through the ref parameter. It returns
                // false only when listing threw, and then the final else below runs.
                if (LoadProfiles(ref profiles, ref profileResultText, returnOnlyDefaultProfileIfPresent))
                {
                    ClientAppLogging.Log(String.Format("Loaded '{0}' profiles in LoadProfilesAndStores (defaultIfPresent={1})", profiles.Count, returnOnlyDefaultProfileIfPresent.ToString()), TraceEventType.Verbose, 0);
                    // MinValue marks a list that holds only the default profile; otherwise the
                    // field records the UTC time of the full load.
                    if (returnOnlyDefaultProfileIfPresent)
                        profilesLoadedDateTime = DateTime.MinValue;
                    else
                        profilesLoadedDateTime = DateTime.UtcNow;
                    // Each call starts from no selection; only the steps below set the indexes
                    // again.
                    profileSelectedIndex = -1;
                    storeSelectedIndex = -1;
                    // Without in-memory client state no selection is tried, and profilesLoaded
                    // ends false even though profiles were listed.
                    if (_clientOperations.ClientStateDataInMemory != null)
                    {
                        if (profiles.Count > 0)
                        {
                            // A saved profile is restored by exact, case-sensitive name. If it is
                            // gone, a lone remaining profile is taken instead. Otherwise nothing
                            // is selected and the saved name is cleared, so store loading is
                            // skipped and the best-match scan is not tried.
                            if (!String.IsNullOrEmpty(sProfileToMigrate))
                            {
                                if (profiles.Contains(sProfileToMigrate))
                                {
                                    profileSelectedIndex = profiles.IndexOf(sProfileToMigrate);
                                }
                                else
                                {
                                    ClientAppLogging.Log(String.Format("The previously selected profile to migrate '{0}' cannot be found", sProfileToMigrate), System.Diagnostics.TraceEventType.Verbose, 0);
                                    if (profiles.Count == 1)
                                    {
                                        profileSelectedIndex = 0;
                                        sProfileToMigrate = profiles[0];
                                        ClientAppLogging.Log(String.Format("The only profile returned by LoadProfiles({1}) is '{0}'", sProfileToMigrate, (returnOnlyDefaultProfileIfPresent ? "returnDefaultOnly" : "returnAll")), TraceEventType.Verbose, 0);
                                    }
                                    else
                                    {
                                        profileSelectedIndex = -1;
                                        sProfileToMigrate = "";
                                    }
                                }
                            }
                            else if (profiles.Count == 1)
                            {
                                profileSelectedIndex = 0;
                                sProfileToMigrate = profiles[0];
                                ClientAppLogging.Log(String.Format("The only profile returned by LoadProfiles({1}) is '{0}'", sProfileToMigrate, (returnOnlyDefaultProfileIfPresent ? "returnDefaultOnly" : "returnAll")), TraceEventType.Verbose, 0);
                            }
                            else if (selectBestMatchIfNothingSelected)
                            {
                                string sStore = string.Empty;
                                bool isDefault = false;


                                //Try to detect source or dest email address in each profile
                                if (!String.IsNullOrEmpty(sourceEmailAddress))
                                {
                                    ClientAppLogging.Log(String.Format("See if any of the '{0}' profiles contains source email address '{1}'", profiles.Count, sourceEmailAddress), TraceEventType.Verbose, 0);
                                    int foundCount = 0;
                                    int foundIndex = -1;
                                    string foundOn = "?";
                                    string foundStore = string.Empty;
                                    // Keeps the store list of the last matching profile, because
                                    // the shared stores field moves on to later profiles.
                                    List<string> foundStores = null;
                                    for (int i = 0; i < profiles.Count; i++)
                                    {
                                        isDefault = false;
                                        try
                                        {
                                            // The shared stores field is overwritten for each
                                            // profile scanned. After the loop it holds the list of
                                            // the last profile scanned, or of the default profile
                                            // if the loop stopped there. The list of the matching
                                            // profile is kept aside for the IndexOf below.
                                            stores = _clientActions.MigrationEngineProxy.GetNamesOfStoresAvailableToMigrateOnProfile(profiles[i], out string notUsedDefaultStoreName, out isDefault);
                                            if (FindStoreInProfileThatContainsEmailAddress(profiles[i], sourceEmailAddress, out sStore, stores))
                                            {
                                                ClientAppLogging.Log(String.Format("Profile '{0}' contains source email address '{1}'", profiles[i], sourceEmailAddress), TraceEventType.Verbose, 0);
                                                foundIndex = i;
                                                foundCount++;
                                                foundOn = "source email address";
                                            }
                                            else if (sourceEmailAddress != destEmailAddress &&
                                                        FindStoreInProfileThatContainsEmailAddress(profiles[i], destEmailAddress, out sStore, stores))
                                            {
                                                ClientAppLogging.Log(String.Format("Profile '{0}' contains destination email address '{1}'", profiles[i], destEmailAddress), TraceEventType.Verbose, 0);
                                                foundIndex = i;
                                                foundCount++;
                                                foundOn = "destination email address";
                                            }
                                            else if (!String.IsNullOrEmpty(aliases) &&
                                                        FindStoreInProfileThatMatchesAnAlias(profiles[i], aliases, out sStore, stores))
                                            {
                                                ClientAppLogging.Log(String.Format("Profile '{0}' matches one of the aliases in '{1}'", profiles[i], aliases), TraceEventType.Verbose, 0);
                                                foundIndex = i;
                                                foundCount++;
                                                foundOn = "alias";
                                            }
                                            else
                                            {
                                                // A profile with no match adds one line per store to
                                                // selectionList and skips the bookkeeping below.
                                                stores.ForEach(s =>
                                                {
                                                    selectionList.Add("Profile: '" + profiles[i] + "' / Store: '" + s + "' ");
                                                });
                                                continue;
                                            }
                                            foundStore = sStore;
                                            foundStores = stores;
                                            // isDefault comes from the proxy call for this
                                            // profile, so a match in the default profile wins over
                                            // every other match.
                                            if (isDefault)
                                            {
                                                foundCount = 1;
                                                break;
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            // A profile that throws is logged and skipped; it
                                            // neither counts as a match nor adds lines to
                                            // selectionList.
                                            ClientAppLogging.Log(String.Format("Exception in Profile '{0}'", profiles[i]), ex, TraceEventType.Error, 7575757);
                                        }
                                    }

                                    // Only an unambiguous match selects. stores is restored to the
                                    // matching profile's list so the store index lines up, and
                                    // both choices are saved at once. Because the store index is
                                    // now set, the store-loading block below is skipped in this
                                    // case.
                                    if (foundCount == 1)
                                    {
                                        sStore = foundStore;
                                        stores = foundStores;
                                        profileSelectedIndex = foundIndex;
                                        sProfileToMigrate = profiles[foundIndex];
                                        ClientAppLogging.Log(String.Format("Profile '{0}' store '{1}' contains {2}.", sProfileToMigrate, sStore, foundOn), TraceEventType.Verbose, 0);
                                        // Since we already knew this store, select it here.
                                        storeSelectedIndex = stores.IndexOf(sStore);
                                        ClientAppLogging.Log(String.Format("Autoselect store'{0}' that contains email address", sStore), TraceEventType.Verbose, 0);
                                        SaveMigrationSettings();
                                    }
                                }

                                // Not found in email address on computer, check if there's an active Outlook session
                                if (profileSelectedIndex < 0)
                                {
                                    var profileFromSession = String.Empty;
                                    if (_clientActions.MigrationEngineProxy.GetActiveProfileFromOutlookSession(out profileFromSession))
                                    {
                                        ClientAppLogging.Log(String.Format("The user has the profile {0} open", profileFromSession), TraceEventType.Verbose, 0);
                                        profileSelectedIndex = profiles.IndexOf(profileFromSession);
                                        if (profileSelectedIndex >= 0)
                                        {
                                            sProfileToMigrate = profiles[profileSelectedIndex];
                                            ClientAppLogging.Log(String.Format("Autoselect the store'{0}' that the user has open", profileFromSession), TraceEventType.Verbose, 0);
                                        }
                                    }
                                }

                                if (profileSelectedIndex >= 0)
                                {
                                    ClientAppLogging.Log(String.Format("Selected profile #{0} '{1}' of {2}", profileSelectedIndex, sProfileToMigrate, profiles.Count), TraceEventType.Verbose, 0);
                                }
                            }

                            // Store selection runs for any chosen profile whose store was not
                            // already picked by the address scan.
                            if (profileSelectedIndex >= 0 && storeSelectedIndex < 0)
                            {
                                int matchedStores = 0;
                                string storeMatched = string.Empty;
                                string sDefaultStore = string.Empty;
                                ClientAppLogging.Log(String.Format("Load stores for selected profile #{0} '{1}' of {2}", profileSelectedIndex, sProfileToMigrate, profiles.Count), TraceEventType.Verbose, 0);
                                // LoadStores refills stores and resets the store index. It may
                                // itself select the saved store or the first address or alias
                                // match. It also returns the profile's default store name, the
                                // match count and the last matched name. True means the list was
                                // read; false means the proxy call threw.
                                if (LoadStores(sProfileToMigrate, sStoreToMigrate, settings.SourceEmailAddress, settings.EmailAddress365, aliases, out sDefaultStore, out matchedStores, out storeMatched))
                                {
                                    // With one profile and one store, that store is selected no
                                    // matter what LoadStores chose.
                                    if (profiles.Count == 1 && stores.Count == 1)
                                    {
                                        storeSelectedIndex = 0;
                                        var sStoreToMigrateMatch = stores[storeSelectedIndex];
                                        profileResultText = String.Format(Resources.ProfileSelection_A_single_Outlook_profile_and_a_single_Data_File_were_found_on_this_computer_The_selected_store_will_be_migrated);
                                        // Saving and reporting happen only with the caller's
                                        // consent; without it the choice stays in memory for the
                                        // caller to act on.
                                        if (selectBestMatchIfNothingSelected)
                                        {
                                            ClientAppLogging.Log(String.Format("Setting profile '{0}' and store '{1}' automatically because there is only one.", sProfileToMigrate, sStoreToMigrateMatch), TraceEventType.Verbose, 0);
                                            SaveMigrationSettings();
                                        }

                                    }
                                    else if (profiles.Count == 1 && stores.Count == 0)
                                    {
                                        // Case if all data is stored in the cloud.
                                        profileResultText = String.Format(Resources.ProfileSelection_No_local_files_need_to_be_migrated_Email_on_the_server_will_be_migrated);
                                        if (selectBestMatchIfNothingSelected)
                                        {
                                            ClientAppLogging.Log(String.Format("No store was found to migrate for profile '{0}'.", sProfileToMigrate), TraceEventType.Warning, 0);
                                            SaveMigrationSettings();
                                        }
                                    }
                                    else
                                    {
                                        // A single match from LoadStores is selected again by name
                                        // and announced. With several matches, LoadStores has
                                        // already selected the first one, and the later heuristics
                                        // may still replace it.
                                        if (profiles.Count == 1 && matchedStores == 1)
                                        {
                                            storeSelectedIndex = stores.IndexOf(storeMatched);
                                            var sStoreToMigrateMatch = stores[storeSelectedIndex];
                                            profileResultText = String.Format(Resources.ProfileSelection_A_single_Outlook_profile_with_a_Data_File_matching_the_email_address_was_found_on_this_computer_The_selected_store_will_be_migrated);
                                            if (selectBestMatchIfNothingSelected)
                                            {
                                                ClientAppLogging.Log(String.Format("Setting profile '{0}' and store '{1}' automatically because it matches the email address '{2}'.", sProfileToMigrate, sStoreToMigrateMatch, sourceEmailAddress), TraceEventType.Verbose, 0);
                                                SaveMigrationSettings();
                                            }

                                        }
                                        else if (profiles.Count == 1 && !String.IsNullOrEmpty(sDefaultStore))
                                        {
                                            // Matched by substring, case-sensitive, so a default
                                            // name "Archive" finds "Archive [PST]". The first list
                                            // entry that contains it wins.
                                            storeSelectedIndex = GetIndexOfStoreNamePartial(stores, sDefaultStore);
                                            if (storeSelectedIndex >= 0)
                                            {
                                                var sStoreToMigrateMatch = stores[storeSelectedIndex];
                                                profileResultText = String.Format(Resources.ProfileSelection_A_single_Outlook_profile_with_a_Data_File_matching_the_email_address_was_found_on_this_computer_The_selected_store_will_be_migrated);
                                                if (selectBestMatchIfNothingSelected)
                                                {
                                                    ClientAppLogging.Log(String.Format("Setting profile '{0}' and store '{1}' automatically because it is the default store.", sProfileToMigrate, sStoreToMigrateMatch), TraceEventType.Verbose, 0);
                                                    SaveMigrationSettings();
                                                }
                                            }
                                        }

                                        // Reached only with one profile, several stores and no
                                        // store chosen yet.
                                        if (profiles.Count == 1 && storeSelectedIndex < 0 && stores.Count > 1)
                                        {
                                            //If no direct matches or defaults... there's no way we can be sure without user to select store.
                                            if (settings.MigrationSourceProtocol == "ExchangeWebDav" || settings.MigrationSourceProtocol == "ExchangeWebServices_EWS")
                                            {
                                                for (int i = 0; i < stores.Count; i++)
                                                {
                                                    var storeName = stores[i].ToLower();
                                                    if (storeName.Contains("exchange"))
                                                    {
                                                        storeSelectedIndex = i;
                                                        ClientAppLogging.Log(String.Format("Autoselect the first store to migrate '{0}' which is 'Exchange'", storeName), TraceEventType.Verbose, 0);
                                                        profileResultText = String.Format(Resources.ProfileSelection_An_Outlook_profile_with_a_Data_File_which_is_Exchange_found_on_this_computer_The_selected_store_will_be_migrated);

                                                        if (selectBestMatchIfNothingSelected)
                                                        {
                                                            ClientAppLogging.Log(String.Format("Setting profile '{0}' and store '{1}' automatically because it is 'Exchange'.", sProfileToMigrate, storeName), TraceEventType.Verbose, 0);
                                                            SaveMigrationSettings();
                                                        }
                                                        break;
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                // For other protocols, stores count as candidates
                                                // when they contain neither "[exchange]" nor
                                                // "archive", ignoring case. If none qualifies, the
                                                // count is redone excluding only "[exchange]". For
                                                // example, ["Mail [PST]", "Archive [PST]", "Box
                                                // [Exchange]"] gives one candidate, at index 0.
                                                int foundCount = 0;
                                                int foundIndex = -1;
                                                for (int i = 0; i < stores.Count; i++)
                                                {
                                                    var storeName = stores[i].ToLower();
                                                    if (!storeName.Contains("[exchange]") && !storeName.Contains("archive"))
                                                    {
                                                        foundCount++;
                                                        foundIndex = i;
                                                    }
                                                }
                                                if (foundCount == 0)
                                                {
                                                    for (int i = 0; i < stores.Count; i++)
                                                    {
                                                        if (!stores[i].ToLower().Contains("[exchange]"))
                                                        {
                                                            foundCount++;
                                                            foundIndex = i;
                                                        }
                                                    }
                                                }

                                                // This heuristic saves even when
                                                // selectBestMatchIfNothingSelected is false, unlike
                                                // the others in this chain.
                                                if (foundCount == 1)
                                                {
                                                    storeSelectedIndex = foundIndex;
                                                    ClientAppLogging.Log(String.Format("Autoselect the only non-Exchange store '{0}'", stores[foundIndex]), TraceEventType.Verbose, 0);
                                                    profileResultText = String.Format(Resources.ProfileSelection_A_single_Outlook_profile_with_a_Data_File_was_found_that_does_not_have_Archive_in_the_name_The_selected_store_will_be_migrated);
                                                    ClientAppLogging.Log(String.Format("Setting profile '{0}' and store '{1}' automatically because it is the only non-Exchange store.", sProfileToMigrate, stores[foundIndex]), TraceEventType.Verbose, 0);
                                                    SaveMigrationSettings();
                                                }
                                                else
                                                {
                                                    ClientAppLogging.Log(String.Format("Can't autoselect the non-Exchange store because there are {0} to choose from", foundCount), TraceEventType.Verbose, 0);
                                                }
                                            }
                                        }

                                        // Exact, case-sensitive comparison after the suffix is
                                        // removed. It also runs with several profiles, where the
                                        // partial default match above is not tried.
                                        if (storeSelectedIndex < 0 && !String.IsNullOrEmpty(sDefaultStore))
                                        {
                                            for (int i = 0; i < stores.Count; i++)
                                            {
                                                var storeName = GetNameOfStoreToMigrateWithoutType(stores[i]);
                                                if (storeName.Equals(sDefaultStore))
                                                {
                                                    storeSelectedIndex = i;
                                                    ClientAppLogging.Log(String.Format("Autoselect the first store to migrate '{0}' which is 'default'", storeName), TraceEventType.Verbose, 0);
                                                    profileResultText = String.Format(Resources.ProfileSelection_The_default_profile_the_store_which_is_named_0__will_be_migrated, storeName);
                                                    if (selectBestMatchIfNothingSelected)
                                                    {
                                                        ClientAppLogging.Log(String.Format("Setting profile '{0}' and store '{1}' automatically because it matches the default store name.", sProfileToMigrate, storeName), TraceEventType.Verbose, 0);
                                                        SaveMigrationSettings();
                                                    }
                                                    break;
                                                }
                                            }
                                        }

                                        // Last heuristic: the first store whose name begins with
                                        // "mailbox", ignoring case.
                                        if (storeSelectedIndex < 0)
                                        {
                                            for (int i = 0; i < stores.Count; i++)
                                            {
                                                var storeName = stores[i].ToLower();
                                                if (storeName.StartsWith("mailbox"))
                                                {
                                                    storeSelectedIndex = i;
                                                    ClientAppLogging.Log(String.Format("Autoselect the first store to migrate '{0}' starting with 'Mailbox'", storeName), TraceEventType.Verbose, 0);
                                                    profileResultText = String.Format(Resources.ProfileSelection_A_single_Outlook_profile_with_a_Data_File_starting_with_Mailbox_or_ending_with_Exchange_was_found_on_this_computer_The_selected_store_will_be_migrated);
                                                    if (selectBestMatchIfNothingSelected)
                                                    {
                                                        ClientAppLogging.Log(String.Format("Setting profile '{0}' and store '{1}' automatically because it starts with 'Mailbox'.", sProfileToMigrate, storeName), TraceEventType.Verbose, 0);
                                                        SaveMigrationSettings();
                                                    }
                                                    break;
                                                }
                                            }
                                        }
                                    }

                                    // Still no store: the message asks the user to choose, and
                                    // nothing is saved.
                                    if (storeSelectedIndex < 0)
                                    {
                                        ClientAppLogging.Log(String.Format("No store out of {1} stores was selected to migrate for profile '{0}'.", sProfileToMigrate, stores.Count), TraceEventType.Warning, 0);
                                        profileResultText = String.Format(Resources.ProfileSelection_You_must_choose_a_data_store_to_migrate);
                                    }
                                }
                                else if (stores.Count > 0)
                                {
                                    // LoadStores failed, but the shared list still has entries.
                                    // The default store is looked up by exact name; without a
                                    // default name the first entry is used.
                                    if (!String.IsNullOrEmpty(sDefaultStore))
                                    {
                                        ClientAppLogging.Log("An error occurred reading store names, but go with a default store name of " + sDefaultStore + ".", TraceEventType.Warning, 0);
                                        storeSelectedIndex = stores.IndexOf(sDefaultStore);
                                        profileResultText = String.Format(Resources.ProfileSelection_The_default_profile_the_store_which_is_named_0__will_be_migrated, sDefaultStore);
                                    }
                                    else
                                    {
                                        storeSelectedIndex = 0;
                                        ClientAppLogging.Log("An error occurred reading store names, but go with a first store name of " + stores[0] + ".", TraceEventType.Warning, 0);
                                        profileResultText = String.Format(Resources.ProfileSelection_No_Outlook_profiles_were_found_on_this_computer, stores[storeSelectedIndex]);
                                    }

                                    if (selectBestMatchIfNothingSelected)
                                    {
                                        ClientAppLogging.Log(String.Format("Setting profile '{0}' and store '{1}' automatically with default.", sProfileToMigrate, stores[storeSelectedIndex]), TraceEventType.Verbose, 0);
                                        SaveMigrationSettings();
                                    }
                                }
                                else
                                {
                                    // No stores and a failed load. Protocols starting with
                                    // "Exchange" get a made-up entry built from the destination
                                    // address with an "[exchange]" suffix; others get the
                                    // placeholder. Either entry becomes the selection.
                                    if (!String.IsNullOrEmpty(settings.MigrationSourceProtocol) && settings.MigrationSourceProtocol.StartsWith("Exchange"))
                                    {
                                        stores.Add(settings.EmailAddress365 + " [exchange]");
                                        storeSelectedIndex = 0;
                                        ClientAppLogging.Log(String.Format("No store was available, but this is exchange, so go with a default store name of the email address."), TraceEventType.Warning, 0);
                                        profileResultText = string.Format(Resources.ProfileSelection_No_Outlook_profiles_were_found_on_this_computer, stores[0]);
                                    }
                                    else
                                    {
                                        stores.Add(NOSTORE);
                                        storeSelectedIndex = 0;
                                        ClientAppLogging.Log("No store was available, but let's go with a default store name of N/A.", TraceEventType.Warning, 0);
                                        profileResultText = string.Format(Resources.ProfileSelection_No_Outlook_profiles_were_found_on_this_computer, stores[0]);
                                    }

                                    if (selectBestMatchIfNothingSelected)
                                    {
                                        ClientAppLogging.Log(String.Format("Setting profile '{0}' and store '{1}' automatically with default.", sProfileToMigrate, stores[storeSelectedIndex]), TraceEventType.Verbose, 0);
                                        SaveMigrationSettings();
                                    }
                                }
                            }
                            else if (profileSelectedIndex < 0)
                            {
                                // Several profiles and none chosen. The message carries the
                                // profile count and the source address. Saving with no selection
                                // makes ReportMigrationSettings send the "no profile selected"
                                // report and the listing.
                                profileResultText = String.Format(Resources.ProfileSelection_none_of_0_profilesWereObviousMatchesForEmailAddress_1, profiles.Count, sourceEmailAddress);
                                ClientAppLogging.Log(string.Format(profileResultText), System.Diagnostics.TraceEventType.Warning, 0);
                                if (selectBestMatchIfNothingSelected)
                                {
                                    SaveMigrationSettings();
                                }
                            }
                        }
                        else
                        {
                            // Listing succeeded but returned nothing; saving then reports "N/A" in
                            // all three fields.
                            profileResultText = Resources.ProfileSelection_No_Outlook_profiles_were_found_on_this_computer;
                            ClientAppLogging.Log(String.Format(profileResultText), TraceEventType.Warning, 0);
                            if (selectBestMatchIfNothingSelected)
                            {
                                SaveMigrationSettings();
                            }
                        }
                        // Set for every outcome inside the client-state check, even when no
                        // profile or store was chosen.
                        profilesLoaded = true;
                    }
                    else
                    {
                        ClientAppLogging.Log(String.Format("LoadProfiles found UserData store is null."), TraceEventType.Warning, 0);
                        profileResultText = Resources.ProfileSelection_UserData_store_is_null;
                        profilesLoaded = false;
                    }
                }
                else
                {
                    // This is an error
                    if (selectBestMatchIfNothingSelected)
                    {
                        // Listing threw. With the caller's consent the server is told "N/A" with
                        // type "?", and nothing is saved locally.
                        _clientActions.ReportProfileAndStoreSelections("N/A", "N/A", "?",
                        null, null, null, MaxRetriesToReportSelection);
                    }
                    profilesLoaded = false;
                }

                // The message is copied only on the normal path; the catch below writes its own
                // text.
                resultText = profileResultText;
            }
            catch (Exception ex)
            {
                // After an exception the method returns profilesLoaded as it stood when the
                // exception was thrown.
                ClientAppLogging.Log(String.Format("Exception in LoadProfilesAndStores"), ex, System.Diagnostics.TraceEventType.Error, 7575757);
                resultText = "Exception loading profiles: " + ex.Message;
            }
            finally
            {
                Monitor.Exit(syncLoadProfile);
            }
            return profilesLoaded;
        }

        /// <summary>
        /// Returns the index of the first store whose name contains the partial name
        /// (case-sensitive), or -1 when none does.
        /// </summary>
        private int GetIndexOfStoreNamePartial(List<string> stores, string partialStoreName)
        {
            var matchedName = stores.FirstOrDefault((s) => s.Contains(partialStoreName));
            if (!string.IsNullOrEmpty(matchedName))
            {
                return stores.IndexOf(matchedName);
            }
            return -1;
        }

        /// <summary>
        /// Asks the proxy for every profile name and the default profile. The first call allows the
        /// defaulting block to be ignored; if it throws, a second call is made without that
        /// allowance. The default name is saved as the previous profile name. Returns false only if
        /// listing throws; when Outlook is not installed it returns true with an empty list.
        /// </summary>
        private bool LoadProfiles(ref List<string> profiles, ref string resultText, bool returnOnlyDefaultProfileIfPresent)
        {
            var sProfileDefault = string.Empty;
            // A new list is assigned to the caller's variable before anything can fail, so a
            // failure leaves it empty rather than stale.
            profiles = new List<string>();

            List<string> localProfiles = new List<string>();

            try
            {
                if (OfficeHelper.IsOutlookInstalled)
                {
                    try
                    {
                        localProfiles = _clientActions.MigrationEngineProxy.GetListOfProfiles(out sProfileDefault, true, allowIgnoringDefaultingBlock: true);
                    }
                    catch
                    {
                        // The retry has no handler of its own. If it throws too, the outer catch
                        // logs the error and returns false.
                        localProfiles = _clientActions.MigrationEngineProxy.GetListOfProfiles(out sProfileDefault, true, allowIgnoringDefaultingBlock: false);
                    }
                    if (!string.IsNullOrEmpty(sProfileDefault))
                    {
                        _clientOperations.SavePreviousProfileName(sProfileDefault);
                    }
                }
                else
                {
                    ClientAppLogging.Log("No profiles loaded since Office/Outlook is not installed.", TraceEventType.Warning, 0);
                }
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log("Unable to load profiles. " + ex.Message, TraceEventType.Error, 2001002);

                OfficeHelper.Is64BitOutlook();
                return false;
            }

            if (!string.IsNullOrEmpty(sProfileDefault) && returnOnlyDefaultProfileIfPresent)
            {
                profiles.Add(sProfileDefault);
                ClientAppLogging.Log(String.Format("Default profile '{0}' automatically selected. Additional {1} profiles not provided", sProfileDefault, profiles.Count), TraceEventType.Verbose, 0);
            }
            else
            {
                // The full list is also used in default-only mode when no default name came back.
                profiles = localProfiles;
            }

            // The log lists every profile found, even in default-only mode, numbered from 1, with
            // the default tagged.
            var sbLogProfiles = new StringBuilder();
            sbLogProfiles.AppendLine("Profiles available:");

            var resultCount = 0;
            foreach (var profile in localProfiles)
            {
                resultCount++;
                if (profile == sProfileDefault)
                    sbLogProfiles.AppendLine(string.Format("{0}> '{1}' [default]", resultCount, profile));
                else
                    sbLogProfiles.AppendLine(string.Format("{0}> '{1}'", resultCount, profile));
            }

            ClientAppLogging.Log(sbLogProfiles.ToString(), TraceEventType.Verbose, 0);

            return true;
        }

        #region Email address logic stuff
        private bool FindStoreInProfileThatContainsEmailAddress(string sProfileName, string sEmailAddress, out string storeName, List<string> theseStores)
        {
            storeName = string.Empty;
            try
            {
                if (!String.IsNullOrEmpty(sEmailAddress))
                {
                    for (int i = 0; i < theseStores.Count; i++)
                    {
                        if (theseStores[i].ToLower().Contains(sEmailAddress.ToLower()))
                        {
                            storeName = theseStores[i];
                            return true;
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                ClientAppLogging.Log("Exception in DoesProfileContainEmailAddress:", ex, TraceEventType.Error, 2001005);
            }
            return false;
        }

        private bool FindStoreInProfileThatMatchesAnAlias(string sProfileName, string sAlias, out string storeName, List<string> theseStores)
        {
            storeName = string.Empty;
            try
            {
                if (!String.IsNullOrEmpty(sAlias))
                {
                    for (int i = 0; i < theseStores.Count; i++)
                    {
                        if (sAlias.ToLower().Contains(theseStores[i].ToLower()))
                        {
                            storeName = theseStores[i];
                            return true;
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                ClientAppLogging.Log("Exception in DoesProfileNameMatchAlias:", ex, TraceEventType.Error, 2001005);
            }
            return false;
        }

        /// <summary>
        /// Loads available stores in a given profile, then determines automatic selection.
        /// </summary>
        /// <param name="sProfileToMigrate"></param>
        /// <param name="sStoreToMigrate"></param>
        /// <param name="defaultStoreName"></param>
        /// <returns></returns>
        public bool LoadStores(string sProfileToMigrate, string sStoreToMigrate, string sSourceEmailAddress, string sDestEmailAddress, string aliases, out string defaultStoreName, out int matchedCount, out string matchedStoreName)
        {
            // The out values are set first so they are defined even when the proxy call throws.
            matchedCount = 0;
            matchedStoreName = string.Empty;
            defaultStoreName = string.Empty;
            try
            {
                bool notUsedHasDefault;
                // Replaces the shared stores list with this profile's stores and resets the index.
                // The same call returns the default store name handed back to the caller.
                stores = _clientActions.MigrationEngineProxy.GetNamesOfStoresAvailableToMigrateOnProfile(sProfileToMigrate, out defaultStoreName, out notUsedHasDefault);
                storeSelectedIndex = -1;

                // A profile with no stores gets the placeholder as its only, selected store, and
                // matchedCount stays 0.
                if (stores.Count == 0)
                {
                    ClientAppLogging.Log(String.Format("There is no source store to select. Autoselect N/A"), TraceEventType.Warning, 0);
                    stores.Add(NOSTORE);
                    storeSelectedIndex = 0;
                }
                else if (!string.IsNullOrEmpty(sStoreToMigrate))
                {

                    // A saved store is found by case-insensitive substring. An exact name wins;
                    // otherwise the first entry containing it is used. For example, saved
                    // "Archive" with ["Mail [PST]", "Archive [PST]"] selects index 1 and counts
                    // one match.
                    if (stores.Any(store => store.ToUpperInvariant().Contains(sStoreToMigrate.ToUpperInvariant())))
                    {
                        storeSelectedIndex = stores.IndexOf(sStoreToMigrate);
                        if (storeSelectedIndex < 0)
                            storeSelectedIndex = stores.FindIndex(store => store.ToUpperInvariant().Contains(sStoreToMigrate.ToUpperInvariant()));
                        matchedCount = 1;
                        matchedStoreName = stores[storeSelectedIndex];
                        ClientAppLogging.Log(String.Format("Autoselect the previously saved store to migrate '{0}'", matchedStoreName), TraceEventType.Verbose, 0);
                    }
                    else
                    {
                        ClientAppLogging.Log(String.Format("The previously selected data file to migrate '{0}' cannot be found", sStoreToMigrate), TraceEventType.Warning, 0);
                    }
                }
                else if (!string.IsNullOrEmpty(sSourceEmailAddress))
                {
                    //Autoselect store to migrate that matches the email address
                    for (int i = 0; i < stores.Count; i++)
                    {
                        // A store matches when its name starts with the source or destination
                        // address, ignoring case, or with one of the comma-separated aliases. The
                        // first match is selected. Later matches only raise matchedCount and move
                        // matchedStoreName to the latest, so two matches give a count of 2, the
                        // first one's index and the second one's name.
                        if (stores[i].ToLower().StartsWith(sSourceEmailAddress.ToLower()) || stores[i].ToLower().StartsWith(sDestEmailAddress.ToLower()) || StoreNameContainsAnAlias(aliases, stores[i]))
                        {
                            if (matchedCount == 0)
                            {
                                storeSelectedIndex = i;
                                ClientAppLogging.Log(String.Format("Autoselect the first store to migrate '{0}' based on the email address match", stores[i]), TraceEventType.Verbose, 0);
                            }
                            else
                            {
                                ClientAppLogging.Log(String.Format("Skipping another store to migrate '{0}' based on the email address match", stores[i]), TraceEventType.Verbose, 0);
                            }
                            matchedCount++;
                            matchedStoreName = stores[i];
                        }
                        else
                        {
                            ClientAppLogging.Log(String.Format("The store '{0}' does not match source or dest email addresses '{1}' '{2}' or aliases '{3}'.", stores[i], sSourceEmailAddress, sDestEmailAddress, aliases), TraceEventType.Warning, 0);
                        }
                    }
                }
                else
                {
                    ClientAppLogging.Log(String.Format("There is no previously selected data file."), TraceEventType.Verbose, 0);
                }
                // True whenever the list was read, whether or not a store was chosen.
                return true;
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log("Exception in LoadStores:", ex, TraceEventType.Error, 2001003);
            }
            return false;
        }

        private bool StoreNameContainsAnAlias(string aliases, string storeName)
        {
            if (string.IsNullOrEmpty(aliases))
            {
                return false;
            }

            var aliasList = aliases.Split(new char[] { ',' });
            foreach (var alias in aliasList)
            {
                if (storeName.ToLower().StartsWith(alias.ToLower().Trim()))
                {
                    return true;
                }
            }
            return false;
        }

        public bool FindUniqueEmailAddressOnPC(ref string emailAddress, bool refreshStores = true)
        {
            // Cleared first so that every false return leaves an empty address.
            emailAddress = "";
            try
            {
                if (LoadProfiles(ref profiles, ref profileResultText, false))
                {
                    if (profiles.Count == 1)
                    {
                        int emailCount = 0;
                        if (refreshStores)
                        {
                            bool notUsedHasDefault;
                            stores = _clientActions.MigrationEngineProxy.GetNamesOfStoresAvailableToMigrateOnProfile(profiles[0], out string notUsedDefaultStoreName, out notUsedHasDefault);
                        }
                        foreach (var store in stores)
                        {
                            // IndexOf greater than 1 needs at least two characters before "@", so
                            // "a@b" is not counted.
                            if (store.IndexOf("@") > 1)
                            {
                                emailCount++;
                                emailAddress = store;
                            }
                        }
                        if (emailCount == 1)
                            return true;
                        emailAddress = "";
                    }
                }
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log("Exception in FindUniqueEmailAddressOnPC", ex, TraceEventType.Error, 2001001);
            }

            return false;
        }
        #endregion
        #endregion

        #region selection reporting
        /// <summary>
        /// Saves first and then reports, each step in its own try, so a failed save still reports.
        /// It reads the current selection getters, so it has to run after the index changes it is
        /// meant to record.
        /// </summary>
        public void SaveMigrationSettings()
        {
            // The profile count as text, saved together with the two names.
            var encryptedProfileCount = profiles.Count.ToString();

            // Store the result
            try
            {
                // Saves the getter names, so the placeholder store is saved as an empty string.
                _clientOperations.SaveProfileAndStoreToMigrate(selectedProfileName, selectedStoreName, encryptedProfileCount);
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log("Exception in SaveMigrationSettings while saving user details", ex, TraceEventType.Error, 2001002);
            }

            // Report it
            try
            {
                // With no profiles the server gets "N/A" in every field and no size is calculated.
                if (profiles.Count == 0)
                {
                    ClientAppLogging.Log(String.Format("Reporting to server that no profiles were found on the client."), TraceEventType.Verbose, 0);
                    _clientActions.ReportProfileAndStoreSelections("N/A", "N/A", "N/A",
                    null, null, null, MaxRetriesToReportSelection);
                    return;
                }
                ReportMigrationSettings(selectedProfileName, selectedStoreName);
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log("Exception in SaveMigrationSettings while reporting the profile and store selections", ex, TraceEventType.Error, 2001004);
            }
        }

        /// <summary>
        /// Sends one of five report forms: empty profile, "N/A" profile, empty store, placeholder
        /// store, or a real store whose name and type are split and, for some types, measured.
        /// refreshStores only affects the empty-profile path, where it decides whether each
        /// profile's stores are read again.
        /// </summary>
        public void ReportMigrationSettings(string profileName, string storeNameWithType, bool refreshStores = true)
        {
            if (string.IsNullOrEmpty(profileName))
            {
                // Report it
                ClientAppLogging.Log(String.Format("Reporting to server that there is no profile selected."), TraceEventType.Information, 0);
                // The type field carries "<count> Available"; for example, 3 profiles give "3
                // Available".
                _clientActions.ReportProfileAndStoreSelections("", "", string.Format("{0} Available", profiles.Count),
                    null, null, null, MaxRetriesToReportSelection);

                // Builds a text listing of every profile and its stores and sends it as an issue
                // report. Each refresh overwrites the shared stores field, which is left holding
                // the last profile's list. With refreshStores false, every profile prints the
                // current list and no store is tagged default, because defaultStoreName stays
                // empty.
                var sbLogStores = new StringBuilder();
                foreach (var localprofile in profiles)
                {
                    sbLogStores.AppendLine(localprofile);
                    // A profile whose stores cannot be read adds only its name to the listing.
                    try
                    {
                        string defaultStoreName = string.Empty;
                        if (refreshStores)
                        {
                            bool notUsedHasDefault;
                            stores = _clientActions.MigrationEngineProxy.GetNamesOfStoresAvailableToMigrateOnProfile(localprofile, out defaultStoreName, out notUsedHasDefault);
                        }
                        foreach (var store in stores)
                        {
                            if (store == defaultStoreName)
                            {
                                sbLogStores.AppendLine(" - " + store + " (default)");
                            }
                            else
                                sbLogStores.AppendLine(" - " + store);
                        }
                        sbLogStores.AppendLine();
                    }
                    catch (Exception)
                    {
                    }
                }

                // Send an issue report for future diagnosis
                _clientActions.SendIssueReport("Profiles and stores available for selection", sbLogStores);
                return;
            }

            // "N/A" is the same marker sent when no profiles exist.
            if (profileName == "N/A")
            {
                // Report it
                ClientAppLogging.Log(String.Format("Reporting to server that there is no profile to select."), TraceEventType.Information, 0);
                _clientActions.ReportProfileAndStoreSelections("N/A", "N/A", "N/A",
                    null, null, null, MaxRetriesToReportSelection);
                return;
            }

            // Reports the profile alone. The getter yields an empty store name both when no store
            // is selected and for the placeholder.
            if (string.IsNullOrEmpty(storeNameWithType))
            {
                // Report it
                ClientAppLogging.Log(String.Format("Reporting to server that there is a profile, but no store selected."), TraceEventType.Information, 0);
                _clientActions.ReportProfileAndStoreSelections(profileName, "", "",
                    null, null, null, MaxRetriesToReportSelection);
                return;
            }
            
            // The raw placeholder entry reports "N/A" as both store name and type.
            // SaveMigrationSettings passes the getter's empty string instead.
            if (storeNameWithType == NOSTORE)
            {
                // Report it
                ClientAppLogging.Log(String.Format("Reporting to server that there is a profile, but no store to select."), TraceEventType.Information, 0);
                _clientActions.ReportProfileAndStoreSelections(profileName, NOSTORE, NOSTORE,
                    null, null, null, MaxRetriesToReportSelection);
                return;
            }

            #region Extract store name and type from the store name
            // Without a " [" suffix the name is kept whole and the type is reported as "?".
            var storeName = storeNameWithType;
            var sStoreType = "?";
            try
            {
                // Example: in "Archive [PST]" the " [" is at 7, so the name is "Archive"; the type
                // starts at 9 and ends before the last "]" at 12, giving "PST".
                var lastBracketPos = storeNameWithType.LastIndexOf(" [");
                if (lastBracketPos > 0)
                {
                    storeName = storeNameWithType.Substring(0, lastBracketPos);
                    var startTypePos = lastBracketPos + 2;
                    sStoreType = storeNameWithType.Substring(startTypePos, storeNameWithType.LastIndexOf("]") - startTypePos);
                }
                else if (storeNameWithType.StartsWith("[") && storeNameWithType.EndsWith("]"))
                {
                    storeName = "";
                    sStoreType = storeNameWithType.Substring(1, storeNameWithType.LastIndexOf("]") - 1);
                    ClientAppLogging.Log("Store name is blank (" + sStoreType + ") on profile '" + profileName + "'.", TraceEventType.Warning, 0);
                }
            }
            catch (Exception ex)
            {
                // If parsing fails, the name and type keep whatever was assigned before the
                // failure, and reporting continues.
                ClientAppLogging.Log("Exception getting store name for profile '" + profileName + "' and storeNameWithType '" + storeNameWithType + "'.", ex, TraceEventType.Error, 0);
            }
            #endregion

            try
            {

                if (!String.IsNullOrEmpty(storeName) && storeName != NOSTORE)
                {
                    // Size is measured only for types beginning with PST, POP or Unknown, ignoring
                    // case. Other types are reported without a new measurement.
                    if (sStoreType.StartsWith("PST", StringComparison.InvariantCultureIgnoreCase)
                        || sStoreType.StartsWith("POP", StringComparison.InvariantCultureIgnoreCase)
                        || sStoreType.StartsWith("Unknown", StringComparison.InvariantCultureIgnoreCase))
                    {
                        ClientAppLogging.Log(String.Format("Calculate store size for store '{1}' ({2}) on profile '{0}'.", profileName, storeName, sStoreType), TraceEventType.Warning, 0);
                        var sizeBytes = _clientActions.MigrationEngineProxy.CalculateStoreSize(profileName, storeName, out selectedStoreRulesCount, out selectedProfileAdditionalConnectionsCount);
                        // Bytes become KB rounded to the nearest whole number; Math.Round's
                        // default rounds halves to even, so 2,560 bytes (2.5) gives 2. A result
                        // beyond int range makes Convert throw, and the handler below catches it.
                        selectedStoreSizeInKB = Convert.ToInt32(Math.Round(sizeBytes / 1024.0));
                    }
                    else
                    {
                        ClientAppLogging.Log(String.Format("Skip calculation of store size for non-PST/non-POP store '{1}' ({2}) on profile '{0}'.", profileName, storeName, sStoreType), TraceEventType.Warning, 0);
                    }

                }
                else
                {
                    ClientAppLogging.Log(String.Format("There is no store to calculate store size on profile '{0}'.", profileName, storeName), TraceEventType.Warning, 0);
                }
            }
            catch (Exception err)
            {
                ClientAppLogging.Log($"Exception calculating store size for profile '{profileName}' and store '{storeName}'.", err, TraceEventType.Error, 0);
            }

            ClientAppLogging.Log(String.Format("Reporting to server selection of profile '{0}' and store '{1}' size: {2}KB.", profileName, storeName, selectedStoreSizeInKB), TraceEventType.Verbose, 0);
            // The final report is always sent, even when parsing or measuring failed. The size,
            // rules and connection values may be null or left over from an earlier call.
            _clientActions.ReportProfileAndStoreSelections(profileName, storeName, sStoreType,
                selectedStoreSizeInKB, selectedStoreRulesCount, selectedProfileAdditionalConnectionsCount, MaxRetriesToReportSelection);
        }
        #endregion
    }
}
