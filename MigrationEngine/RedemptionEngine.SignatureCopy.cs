/*
 * Writes a default and a reply/forward signature string into the given Redemption account through
 * its integer-keyed property indexer. Each signature is handled the same way: write it, save the
 * account, then read it back to check. Results are recorded in the statistics flags and in verbose
 * log lines. The method returns true when at least one signature reads back unchanged, and false
 * when an exception is thrown.
 */
using System;
using System.Diagnostics;
using System.Linq;
using GALLANIX.Common.Types;
using Redemption;
using BravoTro.MigrationAssistant.Helpers.Logging;
using BravoTro.MigrationAssistant.Helpers.IO;

namespace MigrationEngine
{
    /// <summary>
    /// Used for Redemption Objects parsing and exporting
    /// </summary>
    public partial class RedemptionEngine : IMigrationEngine, IProgressReporter
    {
        #region COPY EMAIL SETTINGS FROM OUTLOOK DATA FILE TO SOURCE ACCOUNT

        /// <summary>
        /// Copies the signature settings from the data file to the source Redemption Account
        /// returns true if was successful
        /// returns false if it was not successful
        /// </summary>
        /// <param name="MigrateToExchange"></param>
        /// <param name="defaultSignature"></param>
        /// <param name="replySignature"></param>
        /// <param name="statistics"></param>
        /// <param name="detailedMigrationResults"></param>
        /// <param name="destAccount"></param>
        /// <returns></returns>
        private static bool CopySignatureSettingsFromEmailData(
            RDOExchangeMailboxStore MigrateToExchange, 
            string defaultSignature, 
            string replySignature, 
            ClientMigrationStatistics statistics, 
            DetailedResults detailedMigrationResults,
            RDOAccount destAccount)
        {
            // Stays false unless a read-back matches. Either signature succeeding sets it on its
            // own, so true does not mean both were stored.
            var copySignatureResult = false;

            // https://support.office.com/en-us/article/Create-and-add-a-signature-to-messages-39ccbfac-4e88-4575-8953-2878cc93e6ab

            const int defaultSignatureKey = 1441823; // property name: http://schemas.microsoft.com/mapi/proptag/0x360C001F
            const int replySignatureKey = 1507359;  //  property name: http://schemas.microsoft.com/mapi/proptag/0x362A001F
            // This third property is only read, never written, and only to name the account in the
            // mismatch log messages.
            const int destionationAccount = 131103; //  property name: http://schemas.microsoft.com/mapi/proptag/0x0FFF001F

            // Any exception from the indexers, Save or logging goes to the catch below. That
            // returns false even if the default signature was already verified.
            try
            {
                #region DEFAULT SIGNATURE

                // Step 1  // do NOT use rdoAccount.Pop... it causes file corruption! should use the new destAccount from the method variable.

                // Step 2
                if (!String.IsNullOrEmpty(defaultSignature))
                {
                    // Step 3
                    statistics.DefaultSignatureWasSet = true;

                    ((IRDOAccount) destAccount)[defaultSignatureKey] = defaultSignature;
                    // DefaultSignatureWasSet is already true here, so it records an attempt rather
                    // than a success. The write is only committed by the Save call that follows.
                    ClientAppLogging.Log(
                        String.Format("Set Default Signature to '{0}'", defaultSignature),
                        TraceEventType.Verbose);

                    // Step 4
                    destAccount.Save();
                    ClientAppLogging.Log("Signature settings (Account) saved", TraceEventType.Verbose);

                    // Step 5
                    dynamic defaultSigResultValue = destAccount[defaultSignatureKey];


                    // The read-back is dynamic, so both the emptiness check and the equality are
                    // resolved at runtime. For example, writing "Regards" and reading back
                    // "Regards" takes this branch, while a null or empty read-back falls to the
                    // else branch.
                    if (!String.IsNullOrEmpty(defaultSigResultValue) &&
                        defaultSigResultValue == defaultSignature
                    )
                    {
                        copySignatureResult = true;
                        statistics.DefaultSignatureSuccessful = true;
                    }
                    else
                    {
                        // Read only so the log line can identify which account the mismatch
                        // happened on.
                        string defaultSetResultValues = destAccount[destionationAccount];

#pragma warning disable 642
                        ClientAppLogging.Log(
                            String.Format("Default signature {0} on account {1} did not save as expected. {2}", defaultSignature,
                                defaultSetResultValues, defaultSigResultValue), TraceEventType.Verbose);
#pragma warning restore 642
                    }
                }
                else
                {
                    #region NO DEFAULT SIG

                    // An empty default skips the write and Save and leaves both default flags
                    // untouched; the reply block still runs.
                    ClientAppLogging.Log("Default New Signature is empty or null", TraceEventType.Verbose);

                    #endregion
                }

                #endregion

                #region REPLY SIGNATURE

                // Step 1  // do NOT use rdoAccount.Pop... it causes file corruption! should use the new destAccount from the method variable.

                // Step 2
                if (!String.IsNullOrEmpty(replySignature))
                {
                    // Step 3
                    statistics.ReplySignatureWasSet = true;

                    ((IRDOAccount) destAccount)[replySignatureKey] = replySignature;
                    // Same write, save and read-back sequence as the default block, so the account
                    // may be saved twice. A verified reply signature alone is enough for the
                    // method to return true.
                    ClientAppLogging.Log(
                        String.Format("Set Reply/Forward Signature to '{0}'", replySignature),
                        TraceEventType.Verbose);

                    // Step 4
                    destAccount.Save();
                    ClientAppLogging.Log("Signature settings (Account) saved", TraceEventType.Verbose);

                    // Step 5
                    dynamic replySigResultValue = destAccount[replySignatureKey];


                    // Same runtime string comparison as for the default signature. A mismatch here
                    // does not undo a true result already set by the default block.
                    if (!String.IsNullOrEmpty(replySigResultValue) &&
                        replySigResultValue == replySignature
                    )
                    {
                        copySignatureResult = true;
                        statistics.ReplySignatureSuccessful = true;
                    }
                    else
                    {
                        // As with the default signature, this value is fetched only to include in
                        // the log message.
                        string replySetResultValue = destAccount[destionationAccount];

#pragma warning disable 642
                        ClientAppLogging.Log(
                            String.Format("Reply signature {0} on account {1} did not save as expected {2}.", replySignature,
                                replySetResultValue, replySigResultValue), TraceEventType.Verbose);
#pragma warning restore 642
                    }
                }
                else
                {
                    #region NO REPLY SIG

                    // When both signatures are empty, nothing is written or saved, and the method
                    // returns false.
                    ClientAppLogging.Log("Reply/Forward Signature is empty or null", TraceEventType.Verbose);

                    #endregion
                }

                #endregion

            }

            catch (Exception ex)
            {
                // The error is logged and false returned, even if statistics flags were already
                // set to true earlier in the method.
                ClientAppLogging.Log("Error copying the signature settings", ex, TraceEventType.Error, 2000401);
                return false;
            }

            // True only when at least one signature was written and read back equal to its input.
            return copySignatureResult;
        }
        #endregion
    }
}
