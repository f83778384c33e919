using System;
using System.Diagnostics;
using Annotations;
using Redemption;
using Redemption.API;
using BravoTro.MigrationAssistant.ClientFramework;
using BravoTro.MigrationAssistant.Common;
using BravoTro.MigrationAssistant.Common.Attributes;
using BravoTro.MigrationAssistant.Common.MessageHandlers;
using BravoTro.MigrationAssistant.Common.WebProxy;
using BravoTro.MigrationAssistant.Helpers;
using BravoTro.MigrationAssistant.Helpers.AnalyticsCollectionHelper;
using BravoTro.MigrationAssistant.Helpers.BatchMessageHandlers;
using BravoTro.MigrationAssistant.Helpers.ClientConfigurationSettingsValidator;
using BravoTro.MigrationAssistant.Helpers.Crypto;
using BravoTro.MigrationAssistant.Helpers.ErrorsAndWarnings;
using BravoTro.MigrationAssistant.Helpers.Logging;
using BravoTro.MigrationAssistant.Helpers.SystemHelpers;
using BravoTro.MigrationAssistant.Helpers.SystemHelpers.LocalDataStores.PersistedObjects;
using BravoTro.MigrationAssistant.Helpers.SystemHelpers.OutlookInterop;
using BravoTro.MigrationAssistant.Helpers.SystemHelpers.OutlookInterop.RedemptionInterop;
using BravoTro.MigrationAssistant.WebServiceObjects;
using Domain.Model.MigrationEngine.Redemption.Imap;
using MigrationEngine.ImapClientHelper;
using Common;
using GALLANIX.RALDEZO.Redemption;


namespace MigrationEngine
{
    public partial class RedemptionEngine : IMigrationEngine, IProgressReporter
    {
        /// <summary>
        /// Treats both Exchange and Exchange ActiveSync accounts as Exchange. Any exception reading
        /// the account is logged and yields false, so callers never see it.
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
        /// Returns false when the store is null, has no account, or reading the account throws. The
        /// failure is logged and never rethrown.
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
        /// Decides from the store kind, not from the account, so it still works when a store has no
        /// account. EAS stores count as Exchange here too.
        /// </summary>
        private static bool IsExchangeStore(RDOStore store)
        {
            return store.StoreKind == TxStoreKind.skPrimaryExchangeMailbox
                   || store.StoreKind == TxStoreKind.skEAS;
        }

        /// <summary>
        /// A delegate mailbox is a different store kind from the primary one, so a store never
        /// passes both this check and IsExchangeStore.
        /// </summary>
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
            // A null or empty store settings list stops validation before any profile work starts.
            if (data.MigrationSettings.ConfigurationSettings.StoreSettings == null || (data.MigrationSettings.ConfigurationSettings.StoreSettings.Count < 1))
            {
                reason = "Migration can not be completed due to a missing configuration setting.";
                return false;
            }

            var configurationSettings = data.MigrationSettings.ConfigurationSettings;
            // The profile must be openable before the profile list is read. On failure, reason is
            // already set by this call.
            var validateDestinationProfileCanBeOpenedResult = ValidateDestinationProfileCanBeOpened(configurationSettings, ref reason);
            if (validateDestinationProfileCanBeOpenedResult)
            {

                ClientAppLogging.Log(string.Format("Find the profile for Office 365 named '{0}'", configurationSettings.ProfileName),TraceEventType.Verbose);

                var profMan = GetProfManProfiles();

                // A null profile list means the profiles could not be read, which is not the same
                // as the profile missing.
                if (profMan == null)
                {
                    reason = "Failure to validate destination profile due to failure to get profiles";
                    return false;
                }

                // Find the Office 365 profile
                var office365Profile = FindProfileByName(profMan, configurationSettings.ProfileName, out reason);
                return ValidateDestinationProfileIsCorrect(office365Profile, configurationSettings, ref reason);
            }
            // Reached only when the open check failed, so this always returns false.
            return validateDestinationProfileCanBeOpenedResult;
        }
    }
}
