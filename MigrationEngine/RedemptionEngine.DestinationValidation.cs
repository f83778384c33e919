/*
 * Checks that the destination mail profile is ready for migration and classifies Redemption
 * accounts and stores as Exchange, EAS or delegate. ValidateDestinationProfile runs the checks in
 * order: the configuration must hold store settings, a Redemption session must log on to the named
 * profile and find a default store, and the profile found by name among the profiles from
 * GetProfManProfiles must contain an "MSEMS" service. Each failed step fills the reason and
 * returns false, so later steps run only once the earlier ones pass. The static classification
 * helpers share no state with the validation path.
 */
using System;
using System.Diagnostics;
using Redemption;
using BravoTro.MigrationAssistant.ClientFramework;
using BravoTro.MigrationAssistant.Common;
using BravoTro.MigrationAssistant.Helpers;
using BravoTro.MigrationAssistant.Helpers.Logging;
using BravoTro.MigrationAssistant.Helpers.SystemHelpers;
using BravoTro.MigrationAssistant.Helpers.SystemHelpers.LocalDataStores.PersistedObjects;
using BravoTro.MigrationAssistant.WebServiceObjects;
using Common;


namespace MigrationEngine
{
    public partial class RedemptionEngine : IMigrationEngine, IProgressReporter
    {
        /// <summary>
        /// True for Exchange and EAS accounts alike. Any exception from reading the account is
        /// logged as a warning and yields false, so callers cannot tell a failed read from a
        /// non-Exchange account.
        /// </summary>
        private static bool IsExchangeAccount(RDOAccount account)
        {
            var returnVar = false;

            try
            {
                var accountType = account.AccountType;
                returnVar = accountType == rdoAccountType.atExchange || accountType == rdoAccountType.atEAS;

                if (accountType == rdoAccountType.atEAS)
                {
                    ClientAppLogging.Log(string.Format("Account {0} is EAS", account.Name), TraceEventType.Verbose);
                }
            }
            catch (Exception)
            {
                ClientAppLogging.Log("Ignore exception while checking for Exchange Account", TraceEventType.Warning);
            }

            return returnVar;
        }

        /// <summary>
        /// Returns false, with a logged warning, when the store is null or has no account.
        /// Otherwise it defers to the account overload, and any exception here also yields false.
        /// </summary>
        private static bool IsExchangeAccount(RDOStore store)
        {
            var returnVar = false;

            try
            {
                if (store != null && store.StoreAccount != null)
                {
                    returnVar = IsExchangeAccount(store.StoreAccount);
                }
                else
                {
                    ClientAppLogging.Log("IsExchangeAccount(store) reports no Account on store", TraceEventType.Warning);
                }
            }
            catch (Exception)
            {
                ClientAppLogging.Log("Ignore exception while checking for Exchange Account via store", TraceEventType.Warning);
            }

            return returnVar;
        }

        /// <summary>
        /// Decides by store kind rather than by account, treating a primary Exchange mailbox and an
        /// EAS store as Exchange. A delegate Exchange mailbox is not counted here.
        /// </summary>
        private static bool IsExchangeStore(RDOStore store)
        {
            return store.StoreKind == TxStoreKind.skPrimaryExchangeMailbox
                   || store.StoreKind == TxStoreKind.skEAS;
        }

        private static bool IsDelegateStore(RDOStore store)
        {
            return store.StoreKind == TxStoreKind.skDelegateExchangeMailbox;
        }

        /// <summary>
        /// Validates the destination profile for migration
        /// </summary>
        /// <param name="reason">Outputs a reason if the validation fails</param>
        /// <returns>True if the validation succeeds. False otherwise.</returns>
        public bool ValidateDestinationProfile(ref string reason)
        {
            var data = _clientOperations.RefreshClientMigrationDataInMemory;
            // An empty list of store settings fails the same way as a missing one, before any
            // profile is touched.
            if (data.MigrationSettings.ConfigurationSettings.StoreSettings == null || (data.MigrationSettings.ConfigurationSettings.StoreSettings.Count < 1))
            {
                reason = "Migration can not be completed due to a missing configuration setting.";
                return false;
            }

            var configurationSettings = data.MigrationSettings.ConfigurationSettings;
            var validateDestinationProfileCanBeOpenedResult = ValidateDestinationProfileCanBeOpened(configurationSettings, ref reason);
            if (validateDestinationProfileCanBeOpenedResult)
            {

                ClientAppLogging.Log(string.Format("Find the profile for Office 365 named '{0}'", configurationSettings.ProfileName),TraceEventType.Verbose);

                var profMan = GetProfManProfiles();

                if (profMan == null)
                {
                    reason = "Failure to validate destination profile due to failure to get profiles";
                    return false;
                }

                // Find the Office 365 profile
                var office365Profile = FindProfileByName(profMan, configurationSettings.ProfileName, out reason);
                return ValidateDestinationProfileIsCorrect(office365Profile, configurationSettings, ref reason);
            }
            // Reached only when the profile could not be opened, so this returns false, and reason
            // already holds the text from that check.
            return validateDestinationProfileCanBeOpenedResult;
        }

        /// <summary>
        /// Logs on to the destination profile and opens its default store; on failure the reason
        /// says why.
        /// </summary>
        private bool ValidateDestinationProfileCanBeOpened(ConfigurationSettings configurationSettings, ref string reason)
        {
            RDOSession session = null;
            try
            {
                // The session is created inside the try so that a failed logon is reported through
                // the catch, and the finally logs off any session that was created, whatever the
                // outcome.
                session = RedemptionLoader.new_RDOSession();
                session.Logon(configurationSettings.ProfileName);
                RDOStore store = session.Stores.DefaultStore;
                if (store == null)
                {
                    reason = string.Format("The destination profile '{0}' has no default store", configurationSettings.ProfileName);
                    return false;
                }
                // The default store is needed only to prove the profile opens, so it is released
                // at once on success.
                SafeReleaseComObject(store);
                return true;
            }
            catch (Exception ex)
            {
                reason = string.Format("The destination profile '{0}' cannot be opened: {1}", configurationSettings.ProfileName, ex.Message);
                ClientAppLogging.Log(reason, ex, TraceEventType.Error, 7575757);
                return false;
            }
            finally
            {
                if (session != null)
                {
                    SafeLogOffAndReleaseSession(session, nameof(ValidateDestinationProfileCanBeOpened));
                }
            }
        }

        /// <summary>
        /// The destination profile is correct once it exists and holds an Exchange service, that is
        /// it is no longer in the IMAP, POP and SMTP state it has before it is changed to Exchange.
        /// </summary>
        private bool ValidateDestinationProfileIsCorrect(ProfMan.Profile profile, ConfigurationSettings configurationSettings, ref string reason)
        {
            if (profile == null)
            {
                return false;
            }

            // Indexes run from 1 to Count inclusive. A profile with no services skips the loop and
            // gets the "no Exchange service" reason.
            for (int i = 1; i <= profile.Services.Count; i++)
            {
                // Stops at the first service with this name. For example, a profile with an IMAP
                // service at index 1 and MSEMS at index 2 passes on the second pass, with reason
                // cleared.
                if (profile.Services[i].ServiceName == "MSEMS")
                {
                    reason = string.Empty;
                    return true;
                }
            }

            reason = string.Format("The destination profile '{0}' has no Exchange service", configurationSettings.ProfileName);
            return false;
        }

        /// <summary>
        /// The profile of that name (names compared without regard to case, as MAPI does), or null
        /// with the reason set.
        /// </summary>
        private ProfMan.Profile FindProfileByName(ProfMan.Profiles profiles, string profileName, out string reason)
        {
            reason = string.Empty;
            // A null profiles collection skips the loop and leads straight to the not-found
            // reason.
            for (int i = 1; profiles != null && i <= profiles.Count; i++)
            {
                ProfMan.Profile profile = profiles[i];
                if (string.Equals(profile.Name, profileName, StringComparison.OrdinalIgnoreCase))
                {
                    return profile;
                }
                // Each profile that does not match is released before the next index is read. The
                // matching one is returned unreleased and is owned by the caller.
                SafeReleaseComObject(profile);
            }

            reason = string.Format("The profile '{0}' was not found", profileName);
            return null;
        }
    }
}
