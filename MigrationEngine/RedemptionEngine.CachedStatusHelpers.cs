/*
 * Wraps Redemption store and account calls, and writes to the status table, so that failures are
 * logged instead of thrown. The cache-mode getter and setter report failure through their return
 * values (null or false), which leaves the caller to decide whether to go on. The signature
 * capture walks the profile's accounts until one yields settings, and records a reason on the
 * email data when that fails. The two status helpers write into a DetailedResults table and share
 * one static flag, so the first failure in either is logged with its exception at Error level and
 * later failures only as warnings.
 */
using GALLANIX.Common.Types;
using Redemption;
using BravoTro.MigrationAssistant.Common;
using BravoTro.MigrationAssistant.Helpers.IO;
using BravoTro.MigrationAssistant.Helpers.Logging;
using BravoTro.MigrationAssistant.Helpers.SystemHelpers;
using BravoTro.MigrationAssistant.Helpers.SystemHelpers.LocalDataStores.PersistedObjects;
using System;
using System.Diagnostics;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Serialization;

namespace MigrationEngine
{
    public partial class RedemptionEngine : IMigrationEngine, IProgressReporter
    {
        /// <summary>
        /// Safe version of set ExchangeStore.IsCached that logs and does not throw exceptions
        /// </summary>
        /// <param name="ExchangeStore"></param>
        /// <param name="value"></param>
        /// <returns>True if succeed, false if not</returns>
        private static bool SafeSetIsCached(Redemption.RDOExchangeMailboxStore ExchangeStore, bool value)
        {
			// Any exception, including one thrown while reading the current IsCached value, ends
			// in the catch and makes the method return false.
			try
			{
				// The current value is read once so the property is only written when it differs;
				// for example, asking for true on a store that is already cached just logs and
				// returns true without a write.
				bool ExchangeStore_IsCached = ExchangeStore.IsCached;
				if (value == true)
				{
                    if (ExchangeStore_IsCached != true)
                    {
                        ClientAppLogging.Log("Set Exchange Store to cache mode on", TraceEventType.Verbose);
                        ExchangeStore.IsCached = true;
                        ClientAppLogging.Log("Completed setting Exchange Store to cache mode on", TraceEventType.Verbose);
                    }
                    else
                    {
                        ClientAppLogging.Log("Exchange Store already set to cache mode on", TraceEventType.Verbose);
                    }
				}
				else
				{
                    if (ExchangeStore_IsCached != false)
                    {
                        ClientAppLogging.Log("Set Exchange Store to cache mode off", TraceEventType.Verbose);
                        ExchangeStore.IsCached = false;
                        ClientAppLogging.Log("Completed setting Exchange Store to cache mode off", TraceEventType.Verbose);
                    }
                    else
                    {
                        ClientAppLogging.Log("Exchange Store already set to cache mode off", TraceEventType.Verbose);
                    }

                }
			}
			catch (Exception ex)
			{
				ClientAppLogging.Log("Exchange Store cache mode could not be set", ex, TraceEventType.Error, 7575757);
                return false;
            }
            // True covers both a completed write and the case where no write was needed.
            return true;
        }

        /// <summary>
        /// Gets if the store is cached - returns nothing if the store is not accessible otherwise returns the value
        /// </summary>
        /// <param name="ExchangeStore"></param>
        /// <returns></returns>
        private static bool? SafeGetIsCached(Redemption.RDOExchangeMailboxStore ExchangeStore)
        {
            // The store name is read before the try so that each error message below can include
            // it, even when reading IsCached fails.
            string storeName = SafeGetStoreName(ExchangeStore as Redemption.RDOStore);
            try
            {
                bool isCached = ExchangeStore.IsCached;
                return isCached;
            }
            catch (Exception ex)
            {
                IsFileNotFoundErrorValid(ex.Message);

                // The message is matched by substring in this order, so a message containing both
                // MAPI_E_FAILONEPROVIDER and (.ost) is logged under the first branch.
                if (ex.Message.Contains("MAPI_E_FAILONEPROVIDER"))
                {
                    ClientAppLogging.Log(String.Format("Exchange Store cache mode could not be determined for {0} because of MAPI_E_FAILONEPROVIDER error.", storeName),
                        ex, TraceEventType.Error, 7575757);
                }
                else if (ex.Message.Contains("(.ost)"))
                {
                    ClientAppLogging.Log(String.Format("Exchange Store cache mode could not be determined for {0} because of Exchange OST error.", storeName),
                        ex, TraceEventType.Error, 7575757);
                }
                else
                {
                    ClientAppLogging.Log(String.Format("Exchange Store cache mode could not be determined for {0}", storeName),
                        ex, TraceEventType.Error, 7575757);
                }
                // Null tells the caller the cache mode is unknown, as distinct from false, which
                // means the store was read and is not cached.
                return null;
            }
        }

        /// <summary>
        /// Captures the first available signature/stationary settings from the accounts of the source profile
        /// </summary>
        /// <param name="profileSession"></param>
        /// <param name="emailData"></param>
        /// <returns></returns>
        private bool CaptureSignatureSettingsFromMatchingStoreAccount(Redemption.RDOSession profileSession, EmailData emailData, bool releaseObjects)
        {
            bool succeeded = false;
            // The reason starts as Unknown so it holds a value even when accounts exist but none
            // yields settings and nothing later overwrites it.
            emailData.SignatureErrorReason = "Unknown";
            try
            {
                Redemption.RDOAccounts accounts = profileSession.Accounts;
                // A null or empty collection skips the loop and records No Source Accounts, and
                // succeeded stays false.
                if (accounts != null && accounts.Count > 0)
                {
                    if (accounts.Count > 0)
                    {
                        // Redemption collections are indexed from 1, so the loop runs from 1 to
                        // Count inclusive.
                        for (int i = 1; i <= accounts.Count; i++)
                        {
                            Redemption.RDOAccount account = accounts.Item(i);
                            if (CaptureSignatureSettings(account, emailData))
                            {
                                succeeded = true;
                            }

                            // The account is released before the break check, so the matching
                            // account is released too when releaseObjects is set.
                            if (releaseObjects) SafeReleaseComObject(account);
                            if (succeeded)
                            {
                                //once we have the info no longer need to keep 
                                //checking other accounts
                                break;
                            }
                        }
                    }
                }
                else
                {
                    emailData.SignatureErrorReason = "No Source Accounts";
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and turned into a reason string instead of being rethrown, so
                // a failed signature capture returns false to the caller rather than stopping the
                // migration code that called it.
                ClientAppLogging.Log("Error capturing signature settings - ignore",ex, TraceEventType.Error, 2000392);
                emailData.SignatureErrorReason = "Unable to capture signature settings due to " + ex.Message;
            }
            return succeeded;
        }

        /// <summary>
        /// Sets the status (NotStarted or NotApplicable) for a task so that the progress checks on the parent task work
        /// </summary>
        /// <param name="key"></param>
        /// <param name="value"></param>
        private static void AddStatusInDetailedResultsIfKeyNotPresent(DetailedResults detailedMigrationResults, string key, string value)
        {
            try
            {
                // Add keeps a value already present for the key.
                detailedMigrationResults.Add(key, value);
            }
            catch (Exception ex)
            {
                // The flag is static and shared with UpdateStatusInDetailedResults, so only the
                // first failure across both helpers logs the full exception at Error; later ones
                // log a Warning without the exception.
                if(loggedUpdateStatusExceptionOnce == false)
                {
                    ClientAppLogging.Log(String.Format("Exception in SetStatusInDetailedResultsIfKeyNotPresent {0} => {1} (update failed)", key, value), ex, TraceEventType.Error, 7575757);
                    loggedUpdateStatusExceptionOnce = true;
                }
                else
                {
                    ClientAppLogging.Log(String.Format("Exception in SetStatusInDetailedResultsIfKeyNotPresent {0} => {1} (update failed)", key, value), TraceEventType.Warning);
                }
            }
        }

        /// <summary>
        /// Updates the status in detailed results for a particular task
        /// </summary>
        /// <param name="key"></param>
        /// <param name="value"></param>
        private static void UpdateStatusInDetailedResults(DetailedResults detailedMigrationResults, string key, string value)
        {
            try
            {
                // Unlike the helper above, this calls AddOrUpdate, so it is the one used when a
                // task's status has to change after it was first recorded.
                detailedMigrationResults.AddOrUpdate(key, value);
            }
            catch (Exception ex)
            {
                // Failures are handled as in the helper above and use the same once-only flag, so
                // an earlier failure there also turns this one into a Warning.
                if (loggedUpdateStatusExceptionOnce == false)
                {
                    ClientAppLogging.Log(String.Format("Exception in UpdateStatusInDetailedResults {0} => {1} (update failed)", key, value), ex, TraceEventType.Error, 7575757);
                    loggedUpdateStatusExceptionOnce = true;
                }
                else
                {
                    ClientAppLogging.Log(String.Format("UpdateStatusInDetailedResults {0} => {1} (update failed)", key, value), TraceEventType.Warning);
                }                
            }
        }
    }
}
