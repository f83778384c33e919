/*
 * Writes a default new-message signature and a reply/forward signature onto a Redemption account,
 * saving the account and reading each value back to confirm it took. Results go to the statistics
 * object and the log. The method returns true when at least one signature reads back as written,
 * and false when neither does or when any exception is thrown.
 */
using Redemption;
using System;
using System.Diagnostics;
using System.Net.Mail;
using GALLANIX.Common.Types;
using BravoTro.MigrationAssistant.Helpers.Logging;
using BravoTro.MigrationAssistant.ClientFramework;
using BravoTro.MigrationAssistant.WebServiceObjects;
using MigrationEngine;

namespace Outlook2016Migrator
{
    public partial class RedemptionManager
    {
        #region Messages
        /// <summary>
        /// Each signature is handled on its own, and an empty or null one is only logged. The
        /// WasSet flags mark an attempt, while the Successful flags mark a confirmed read-back.
        /// </summary>
        private static bool CopySignatureSettingsFromEmailData(RDOExchangeMailboxStore MigrateToExchange, string defaultSignature, string replySignature, ClientMigrationStatistics statistics, DetailedResults detailedMigrationResults, RDOAccount destAccount)
        {
            bool success = false;

            try
            {
                // Numeric property keys used as indexers on the account; the same key serves for
                // both the write and the read-back, so changing one here changes both.
                int DefaultNewMessageAccountProp = 1441823;
                int DefaultReplyForwardAccountProp = 1507359;

                // Read only when a read-back fails, cast to string and shown as the account in the
                // log message.
                int OldRDOAccountSignatureprop = 131103;

                #region default new message

                if (!string.IsNullOrEmpty(defaultSignature))
                {
                    // Set before the write, so if the write or Save throws, WasSet stays true
                    // while Successful stays false.
                    statistics.DefaultSignatureWasSet = true;
                    destAccount[DefaultNewMessageAccountProp] = defaultSignature;

                    ClientAppLogging.Log(string.Format("Set Default Signature to '{0}'", defaultSignature), TraceEventType.Verbose);

                    destAccount.Save();

                    ClientAppLogging.Log(string.Format("Signature settings (Account) saved"), TraceEventType.Verbose);

                    var defaultsig = destAccount[DefaultNewMessageAccountProp];

                    // Success needs a non-empty value equal to the one just written.
                    if (!string.IsNullOrEmpty(defaultsig) && defaultsig == defaultSignature)
                    {
                        success = true;
                        statistics.DefaultSignatureSuccessful = true;
                    }
                    else
                    {
                        var accountName = (string)destAccount[OldRDOAccountSignatureprop];

                        ClientAppLogging.Log(string.Format("Default signature {0} on account {1} did not save as expected. {2}", defaultSignature, accountName, defaultsig), TraceEventType.Verbose);
                    }
                }
                else
                {
                    ClientAppLogging.Log(string.Format("Default New Signature is empty or null"), TraceEventType.Verbose);
                }

                #endregion

                #region reply

                // Runs whatever the default block produced, and success set there is never reset
                // here.
                if (!string.IsNullOrEmpty(replySignature))
                {
                    statistics.ReplySignatureWasSet = true;
                    destAccount[DefaultReplyForwardAccountProp] = replySignature;
                    ClientAppLogging.Log(string.Format("Set Reply/Forward Signature to '{0}'", replySignature), TraceEventType.Verbose);

                    destAccount.Save();

                    ClientAppLogging.Log(string.Format("Signature settings (Account) saved"), TraceEventType.Verbose);

                    var replySig = destAccount[DefaultReplyForwardAccountProp];

                    if (!string.IsNullOrEmpty(replySig) && replySig == replySignature)
                    {
                        success = true;
                        statistics.ReplySignatureSuccessful = true;
                    }
                    else
                    {
                        var accountName = (string)destAccount[OldRDOAccountSignatureprop];

                        ClientAppLogging.Log(string.Format("Reply signature {0} on account {1} did not save as expected {2}.", replySignature, accountName, replySig), TraceEventType.Verbose);
                    }
                }
                else
                {
                    ClientAppLogging.Log(string.Format("Reply/Forward Signature is empty or null"), TraceEventType.Verbose);
                }
                #endregion
            }
            catch (Exception ex)
            {
                // Catches exceptions from either block, so a throw during the reply step returns
                // false even if the default signature was already confirmed.
                ClientAppLogging.Log(string.Format("Error copying the signature settings"), ex, TraceEventType.Error, 2000401);
                return false;
            }

            // For example, a confirmed default with an empty reply gives true, and two empty
            // signatures give false.
            return success;
        }
        #endregion
    }
}
