/*
 * Works with Outlook profiles through Redemption RDO objects. It sizes one named store and counts
 * its rules and any extra mail connections, reads the Outlook version, and lists a profile's email
 * accounts along with their stores and default flag. It also raises progress, milestone and
 * completion events, and turns stores and accounts into log lines or file paths.
 * CalculateStoreSize and GetEmailCollectionForProfile open an RDOSession, walk its 1-based Stores
 * or Accounts collections, and log off at the end only if they logged on themselves.
 * CalculateStoreSize can instead borrow the running Outlook session, and in that case it leaves
 * that session alone.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using GALLANIX.Common.Types;
using MigrationEngine.Arguments;
using Redemption;
using BravoTro.MigrationAssistant.ClientFramework;
using BravoTro.MigrationAssistant.Helpers.Logging;
using BravoTro.MigrationAssistant.Helpers;
using BravoTro.MigrationAssistant.WebServiceObjects;
using Application = Microsoft.Office.Interop.Outlook.Application;
using System.Runtime.InteropServices;
using DetailedResults = GALLANIX.Common.Types.DetailedResults;

namespace MigrationEngine
{
    public partial class RedemptionEngine : IMigrationEngine, IProgressReporter
    {
        /// <summary>
        /// Returns the size of the store whose name equals storeName, and fills in the counts
        /// through the out parameters. The size comes back as 0.0 when there are no stores, when no
        /// store matches, or when the match is a primary Exchange, EAS, IMAP or delegate store. It
        /// returns 1.0 when logon fails. On return, rulesCount is null unless a matching store
        /// reached a rule count. additionalConnectionsCount is null unless another Exchange store
        /// or a POP-delivery PST was seen.
        /// </summary>
        public double CalculateStoreSize(string profile, string storeName, out int? rulesCount, out int? additionalConnectionsCount)
        {
            // Null is the "not found" result for both outputs, so callers can tell "no data" apart
            // from zero.
            rulesCount = null;
            additionalConnectionsCount = null;

            var totalSize = 0.0;
            // Paired with StopWindowsAutomationLoop(true) in the finally block, so the stop runs
            // on every exit path, including the early returns.
            StartWindowsAutomationLoop(false);
            // Create RDOSession
            RDOSession session = RedemptionLoader.new_RDOSession();
            
            // Records whether this method logged the session on. The finally block logs off only
            // in that case, so a session borrowed from a running Outlook is never logged off here.
            bool loggedOn = false;
            try
            {
                // Check for existing session
                if (OutlookProcess.isOutlookOpen())
                {
                    try
                    {
                        ClientAppLogging.Log($"Attempt to use existing session for CalculateStoreSize");
                        Application tmpApp = new Application();
                        // Attaches the RDO session to Outlook's own MAPI session. If that session
                        // belongs to another profile, a fresh session replaces it; its MAPIOBJECT
                        // is then null, which sends control to the logon branch below.
                        session.MAPIOBJECT = tmpApp.Session.MAPIOBJECT;
                        if (session.ProfileName != profile)
                        {
                            ClientAppLogging.Log($"Existing session for CalculateStoreSize is with profile '{session.ProfileName}' - which is not the expected profile '{profile}'");
                            session = RedemptionLoader.new_RDOSession();
                        }

                    }
                    catch (Exception ex)
                    {
                        ClientAppLogging.Log($"Attempt to use existing session for CalculateStoreSize failed for profile {profile}", ex,
                            TraceEventType.Error, 7575757);
                        // On failure the session is also replaced with a fresh one, so the check
                        // below falls through to an explicit logon.
                        session = RedemptionLoader.new_RDOSession();
                    }
                }

                // If existing session is not used then create new ones.
                if (session.MAPIOBJECT != null)
                {
                    // A non-null MAPIOBJECT here means the borrowed Outlook session matched the
                    // requested profile.
                    ClientAppLogging.Log($"Using existing session for profile '{session.ProfileName}' for CalculateStoreSize");
                }
                else
                {
                    try
                    {
                        ClientAppLogging.Log("Logon to session");
                        // Set before Logon, so that even when Logon throws and the method returns
                        // 1.0, the finally block still tries to log off and release the session.
                        loggedOn = true;
                        // MAPITimeoutShort = false, causing the mapi action timeout to use the longer timeout than the initial mapi logon
                        session.MAPITimeoutShort = false;
                        session.Logon(profile);
                    }
                    catch (Exception ex)
                    {
                        ClientAppLogging.Log("Exception when attempting to logon to profile session for CalculateStoreSize.", ex,
                            TraceEventType.Error, 2000480);
                        return 1.0; // auto-fail this, so they don't accidentally try to fly during this.
                    }
                }

                ClientAppLogging.Log($"Calculate Store Size for Store '{storeName}' on profile '{profile}'");

                var storeList = session.Stores;

                // With no stores, the result is 0.0 and both out parameters stay null.
                if (storeList.Count < 1)
                    return totalSize;


                // Redemption collections are 1-based, so the loop runs from 1 up to and including
                // Count.
                for (int j = 1; j <= storeList.Count; j++)
                {
                    try
                    {
                        var store = storeList.Item(j);
                        TxStoreKind storeKind = TxStoreKind.skUnknown;
                        // Returns the store's display name and fills storeKind. It returns the
                        // ExceptionInStore marker instead when reading the store failed.
                        var sName = SafeGetStoreNameAndKind(store, ref storeKind);

                        ClientAppLogging.Log($"Store[{j}] {sName} is of type :{(storeKind).ToString()}");

                        // The branches below are checked in order. A name match wins first, so the
                        // target store itself is never counted as an extra connection. The IMAP
                        // and MAPI checks come before the Exchange check.
                        if (sName == ExceptionInStore)
                        {
                            // Dont log/respond to exception, already logged
                        }
                        //Only count the store that the user has configured on this machine
                        else if (sName == storeName)
                        {
                            // For these kinds only the rule count is taken, and totalSize stays
                            // 0.0. The break also ends the scan, so stores listed after the target
                            // add nothing to additionalConnectionsCount.
                            if (storeKind == TxStoreKind.skPrimaryExchangeMailbox
                                || storeKind == TxStoreKind.skEAS
                                || storeKind == TxStoreKind.skIMAP4)
                            {
                                rulesCount = CountRulesInStore(store);
                                break; // do not count any cached mode store sizes. It will count against rules
                            }
                            else if (storeKind == TxStoreKind.skDelegateExchangeMailbox)
                            {
                                // A delegate store ends the scan with rulesCount still null and
                                // the size at 0.0.
                                break; // do not count shared exchange or imap or eas mailboxes, just let that data migrate directly to M365
                            }
                            else
                            {
                                // Any other kind, such as a PST, gets both rules and size, and the
                                // loop carries on. If a later store has the same name, it
                                // overwrites both values.
                                rulesCount = CountRulesInStore(store);
                                totalSize = CalculateStoreSize(store);
                            }
                        }
                        else if(IsIMAPStore(store))
                        {
                            ClientAppLogging.Log($"Do not count IMAP store: \"{sName}\"");
                        }
                        else if (IsMAPIStore(store))
                        {
                            ClientAppLogging.Log($"Do not count MAPI store: \"{sName}\"");
                        }
                        else if (storeKind == TxStoreKind.skDelegateExchangeMailbox)
                        {
                            // do not count shared exchange mailboxes
                        }
                        //add all other exchange mailboxes to the connections count
                        else if (IsExchangeStore(store))
                        {
                            //sum up how many effective additional exchange connections the user has
                            if (additionalConnectionsCount == null)
                            {
                                // The first extra Exchange store sets the count to 0, and each
                                // later one adds 1. For example, three non-target Exchange stores
                                // give 0, 1, 2, so the result is 2, one less than the number of
                                // stores.
                                additionalConnectionsCount = 0;
                            }
                            else
                            {
                                additionalConnectionsCount++;
                            }
                            ClientAppLogging.Log($"Count Exchange store as an additional connection: \"{sName}\"");
                        }
                        else if (!IsStorePst(store))
                        {
                            ClientAppLogging.Log($"Do not count non-pst store: \"{sName}\"");
                        }
                        else
                        {
                            // A PST counts only when it is the delivery store of a POP3 account.
                            // Other PSTs leave the count unchanged.
                            if (IsStoreAssociatedWithPOPAccount(session, store.EntryID))
                            {
                                //sum up how many effective additional connections the user has
                                if (additionalConnectionsCount == null)
                                {
                                    // Unlike the Exchange branch, the first POP store starts the
                                    // count at 1. So one POP PST alone gives 1, and one POP PST
                                    // followed by one Exchange store gives 2.
                                    additionalConnectionsCount = 1;
                                }
                                else
                                {
                                    additionalConnectionsCount++;
                                }
                            }
                        }
                        SafeReleaseComObject(store);
                    }
                    catch (Exception ex)
                    {
                        // A failure on one store is logged and the loop moves on to the next
                        // index. Values already set are kept.
                        ClientAppLogging.Log($"Exception when attempting to calculate store size for store [{j}]", ex, TraceEventType.Error, 2000480);
                    }
                }

            }
            finally
            {
                if (session != null && loggedOn)
                {
                    // The log-off helper's return value replaces the local session reference.
                    session = SafeLogOffAndReleaseSession(session, "CalculateStoreSize");
                }
                StopWindowsAutomationLoop(true);
            }

            return totalSize;
        }

        /// <summary>
        /// Raises OnUpdate only when a handler is attached, stamping each update with the current
        /// UTC time. The log line formats currentPercent with P0, which multiplies by 100, so
        /// callers pass a fraction: 0.42 logs as about "42 %".
        /// </summary>
        private void UpdateProgress(string currentTask, double currentPercent = 0, int currentTaskNamber = 1, int totalNumberOfTasks = 10, bool bringToFront = false, bool nolog = false, bool incrementProgress = false, bool progressIsIntermediate = false)
        {

            if (OnUpdate != null)
            {
                OnUpdate(this, new UpdateArgs
                {
                    CurrentTask = currentTask,
                    PercentComplete = currentPercent,
                    CurrentTaskNumber = currentTaskNamber,
                    TotalNumberOfTasks = totalNumberOfTasks,
                    BringToFront = bringToFront,
                    LastUpdate = DateTime.UtcNow
                });
            }

            // nolog suppresses only the log line. Subscribers still get the event.
            if (!nolog)
            {
                ClientAppLogging.Log($"RedemptionEngine Progress: {currentTask} {currentPercent:P0}", TraceEventType.Information);
            }
        }

        /// <summary>
        /// Raises OnMilestone when there are subscribers, passing passed through as given (null,
        /// true or false). The message is written to the log whether or not anyone listens.
        /// </summary>
        private void UpdateMilestones(string message, bool? passed = null, bool bringToFront = false)
        {

            if (OnMilestone != null)
            {
                OnMilestone(this, new MilestoneArgs
                {
                    Message = message
                    , Passed = passed
                    , BringToFront = bringToFront
                });
            }

            ClientAppLogging.Log($"RedemptionEngine Milestone: {message}", TraceEventType.Information);
        }
        
        /// <summary>
        /// Raises OnMigrationComplete with the success flag and detailed results when a handler is
        /// attached. With no subscribers, nothing happens and nothing is logged.
        /// </summary>
        private void TriggerMigrationComplete(bool success, DetailedResults detailedMigrationResults, bool bringToFront, ClientMigrationStatistics statistics = null)
        {
            if (OnMigrationComplete != null)
            {
                OnMigrationComplete(this, new CompletedArgs
                {
                    Success = success
                    ,DetailedResults = detailedMigrationResults
                    ,BringToFront = false
                });
            }
        }

        /// <summary>
        /// Maps a store to a location string. PST, Hotmail and IMAP stores are cast to RDOPstStore
        /// and give their PstPath. Primary, EAS and delegate Exchange stores, and public folders,
        /// give their ServerDN. Any other kind, or a failed cast or read, gives an empty string.
        /// </summary>
        private string GetStoreFilePath(RDOStore store)
        {
            string path = String.Empty;

            TxStoreKind storeKind = TxStoreKind.skUnknown;
            // The kind is read outside the try block, so the branches below depend on this
            // helper's own error handling.
            var sName = SafeGetStoreNameAndKind(store, ref storeKind);

            try
            {
                if ((storeKind == TxStoreKind.skPstAnsi || storeKind == TxStoreKind.skPstUnicode))
                {
                    RDOPstStore s = (RDOPstStore)store;
                    path = s.PstPath;
                }
                else if (storeKind == TxStoreKind.skHotmail || storeKind == TxStoreKind.skIMAP4)
                {
                    RDOPstStore s = (RDOPstStore)store;
                    path = s.PstPath;
                }
                else if (storeKind == TxStoreKind.skPrimaryExchangeMailbox || storeKind == TxStoreKind.skEAS ||
                         storeKind == TxStoreKind.skDelegateExchangeMailbox)
                {
                    RDOExchangeStore s = (RDOExchangeStore)store;
                    path = s.ServerDN;
                }
                else if (storeKind == TxStoreKind.skPublicFolders)
                {
                    RDOExchangePublicFoldersStore s = (RDOExchangePublicFoldersStore)store;
                    path = s.ServerDN;
                }
            }
            catch (Exception ex)
            {
                // The error is logged and swallowed, so the caller gets the empty string or
                // whatever path was already set.
                ClientAppLogging.Log("Exception getting PST path from store ", ex, TraceEventType.Error, 2000481);
            }

            return path;
        }

        /// <summary>
        /// Cuts a path after its last backslash and keeps the backslash. For example,
        /// "C:\Mail\a.pst" becomes "C:\Mail\". A path with no backslash gives an empty string. A
        /// null filepath throws at LastIndexOf.
        /// </summary>
        private string GetDirectoryPath(string filepath)
        {
            string path = filepath;

            int index = filepath.LastIndexOf("\\");
            if (index >= 0)
            {
                path = filepath.Substring(0, index + 1);
                return path;
            }

            return String.Empty;
        }

        /// <summary>
        /// Writes one or more log lines per account type, all at the given eventType and eventId.
        /// Each typed case casts acct to the matching Redemption account interface, so it relies on
        /// AccountType agreeing with the object's real type. atOther and unlisted types share the
        /// same "(Unknown)" line.
        /// </summary>
        private static void LogAccountInformation(RDOAccount acct, TraceEventType eventType = TraceEventType.Verbose, int eventId = 0)
        {
            switch (acct.AccountType)
            {
                case rdoAccountType.atExchange:
                    {
                        ClientAppLogging.Log($"Account: {acct.Name}, ID: {acct.ID}, Type: {acct.AccountTypeStr}", eventType, eventId);
                        ClientAppLogging.Log("Exchange account", eventType, eventId);
                        break;
                    }
                case rdoAccountType.atHTTP:
                    {
                        // HTTP accounts log login, server, SMTP address, user name and the SPA
                        // flag in a single entry.
                        RDOHTTPAccount httpAcct = (RDOHTTPAccount)acct;
                        ClientAppLogging.Log($"Account: {httpAcct.Name}, ID: {httpAcct.ID}, Type: {httpAcct.AccountTypeStr} " +
                                             $"Login Name: {httpAcct.LoginName}, Server: {httpAcct.Server}, SMTP Address: {httpAcct.SMTPAddress}, " +
                                             $"User Name: {httpAcct.UserName}, UseSPA: {httpAcct.UseSPA}", eventType, eventId);
                        break;
                    }
                case rdoAccountType.atIMAP:
                    {
                        // IMAP accounts log both the incoming IMAP settings and the outgoing SMTP
                        // settings in a single entry.
                        RDOIMAPAccount imapAcct = (RDOIMAPAccount) acct;
                        ClientAppLogging.Log($"Account: {imapAcct.Name}, ID: {imapAcct.ID}, Type: {imapAcct.AccountTypeStr}, " +
                                             $"IMAP Port: {imapAcct.IMAP_Port}, IMAP Server: {imapAcct.IMAP_Server}, " +
                                             $"IMAP Root Path: {imapAcct.IMAP_RootPath}, IMAP User Name: {imapAcct.IMAP_UserName}, " +
                                             $"SMTP Address: {imapAcct.SMTPAddress}, SMTP Port: {imapAcct.SMTP_Port}, SMTP Server: {imapAcct.SMTP_Server}, " +
                                             $"SMTP Username: {imapAcct.SMTP_UserName}", eventType, eventId);
                        break;
                    }
                case rdoAccountType.atLDAP:
                    {
                        var ldapAcct = (RDOLDAPAccount)acct; 
                        ClientAppLogging.Log($"Account: {ldapAcct.Name}, ID: {ldapAcct.ID}, Type: {ldapAcct.AccountTypeStr}", eventType, eventId);
                        ClientAppLogging.Log($"Service Name: {ldapAcct.ServiceName}, Port: {ldapAcct.Port}, Server Name: {ldapAcct.ServerName}, User Name: {ldapAcct.UserName}, UseSPA: {ldapAcct.UseSPA}", eventType, eventId);
                        break;
                    }
                case rdoAccountType.atMAPI:
                    {
                        var mapiAcct = (RDOMAPIAccount)acct;
                        ClientAppLogging.Log($"Account: {mapiAcct.Name}, ID: {mapiAcct.ID}, Type: {mapiAcct.AccountTypeStr}", eventType, eventId);
                        break;
                    }
                case rdoAccountType.atPOP3:
                    {
                        // POP3 accounts log three lines: identity, POP3 server settings, and SMTP
                        // settings.
                        var pop3Acct = (RDOPOP3Account)acct;
                        ClientAppLogging.Log($"Account: {pop3Acct.Name}, ID: {pop3Acct.ID}, Type: {pop3Acct.AccountTypeStr}", eventType, eventId);
                        ClientAppLogging.Log($"POP 3 Server: {pop3Acct.POP3_Server}, Port: {pop3Acct.POP3_Port}," 
                                             + $"User Name: {pop3Acct.POP3_UserName}", eventType, eventId);
                        ClientAppLogging.Log($"SMTP Address: {pop3Acct.SMTPAddress}, Server: {pop3Acct.SMTP_Server}, Port: {pop3Acct.SMTP_Port}, User Name: {pop3Acct.UserName}", eventType, eventId);

                        break;
                    }
                case rdoAccountType.atOther:
                    {
                        ClientAppLogging.Log($"Account: {acct.Name}, ID: {acct.ID}, Type: {acct.AccountTypeStr} (Unknown)", eventType, eventId);
                        break;
                    }
                default:
                    {
                        ClientAppLogging.Log($"Account: {acct.Name}, ID: {acct.ID}, Type: {acct.AccountTypeStr} (Unknown)", eventType, eventId);
                        break;
                    }
            }
        }

        /// <summary>
        /// Logs a store's name, account and kind, then either its PST path or "Non-PST" after
        /// prefixMessage. The first line uses the logger's default level; only the second uses
        /// eventType. Any exception is logged and not rethrown, so callers can use it freely while
        /// handling other errors.
        /// </summary>
        private static void LogStoreIssue(RDOStore store, string prefixMessage, TraceEventType eventType = TraceEventType.Verbose)
        {
            try
            {
                TxStoreKind storeKind = TxStoreKind.skUnknown;
                var sName = SafeGetStoreNameAndKind(store, ref storeKind);
                var storeAcct = SafeGetStoreAccount(store, sName);

                // A store with no account is shown as "None configured".
                ClientAppLogging.Log($"Store Name: \"{sName}\" Store Account: \"{(storeAcct != null ? storeAcct.Name : "None configured")}\" Store Type: \"{(storeKind).ToString()}\"");

                if (IsStorePst(store))
                {
                    // The cast is reached only after IsStorePst returned true.
                    ClientAppLogging.Log(prefixMessage + $"PST Path: \"{((RDOPstStore)store).PstPath}\"", eventType);
                }
                else
                {
                    ClientAppLogging.Log(prefixMessage + "Non-PST", eventType);
                }
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log("Exception logging store information", ex, TraceEventType.Error, 1000113);
            }
        }

        #region outlook info via redemption
        /// <summary>
        /// Returns Outlook's version string as reported by Redemption, or an empty string when no
        /// session could be created or the version could not be read. A version that fails to parse
        /// is still returned; the failed parse is only logged.
        /// </summary>
        public string GetOutlookVersionViaRedemption()
        {
            String outlookVer = string.Empty;
            RDOSession session = null;
            try
            {
                try
                {
                    ClientAppLogging.Log("Create session to determine Outlook version");
                    session = RedemptionLoader.new_RDOSession();
                    if (session != null)
                    {
                        // Read version of Application object.
                        outlookVer = session.OutlookVersion;
                        ClientAppLogging.Log($"Outlook version from Redemption: {outlookVer}");

                        // The parsed Version is only a format check and is never used.
                        Version testVer;
                        try
                        {
                            testVer = new Version(outlookVer);
                        }
                        catch (Exception)
                        {
                            ClientAppLogging.Log($"Outlook version from Redemption: {outlookVer} failed to parse", TraceEventType.Error, 7575757);
                        }
                    }
                    else
                    {
                        ClientAppLogging.Log("GetOutlookVersionViaRedemption session failed.", TraceEventType.Warning);
                    }
                }
                catch (Exception ex)
                {
                    // The message text decides only which log wording is used. Both paths then go
                    // on to the retry check.
                    if (ex.Message.Contains("COMException"))
                    {
                        ClientAppLogging.Log(
                            "GetOutlookVersionViaRedemption did not succeed with expected COM exception when Outlook is not installed.",
                            ex, TraceEventType.Error, 1000114);
                    }
                    else
                    {
                        ClientAppLogging.Log(
                            "GetOutlookVersionViaRedemption encountered an exception attempting to load RDOSession and Outlook version",
                            ex, TraceEventType.Error, 1000114);
                    }

                    // The single retry after five seconds happens only when session creation
                    // itself failed. If the session exists but reading OutlookVersion threw, there
                    // is no retry and the result stays empty.
                    if (session == null)
                    {
                        // Sleep 5 seconds since the Redemption session may not be ready.
                        System.Threading.Thread.Sleep(5000);
                        try
                        {
                            ClientAppLogging.Log("Create session to determine Outlook version a second time");
                            session = RedemptionLoader.new_RDOSession();
                            if (session != null)
                            {
                                // Read version of Application object.
                                outlookVer = session.OutlookVersion;
                                ClientAppLogging.Log($"Outlook version from Redemption: {outlookVer}");
                            }
                            else
                            {
                                ClientAppLogging.Log("GetOutlookVersionViaRedemption session failed.", TraceEventType.Warning);
                            }
                        }
                        catch (Exception redemptionException)
                        {
                            ClientAppLogging.Log(
                                "GetOutlookVersionViaRedemption encountered an exception attempting to load RDOSession and Outlook version",
                                redemptionException, TraceEventType.Error, 1000114);
                        }
                    }
                }
            }
            finally
            {
                // Releases whichever session exists, from the first attempt or the retry, on every
                // path out of the method.
                if (session != null)
                    SafeReleaseComObject(session);
            }

            return outlookVer;
        }
        #endregion


        /// <summary>
        /// Scans every account in the session. It returns true as soon as a POP3 account's
        /// DeliverToStore has an EntryID equal to storeId, and false when none matches. Because the
        /// whole loop sits inside one try, an exception on any account stops the scan and gives
        /// false, even if a later account would have matched.
        /// </summary>
        public static bool IsStoreAssociatedWithPOPAccount(RDOSession session, string storeId)
        {
            try
            {
                foreach (RDOAccount account in session.Accounts)
                {
                    if (account.AccountType == rdoAccountType.atPOP3)
                    {
                        RDOPOP3Account popAcct = account as RDOPOP3Account;
                        if (storeId == popAcct.DeliverToStore.EntryID)
                            return true;
                    }
                }

            }
            catch (Exception ex)
            {
                ClientAppLogging.Log("Exception in IsStoreAssociatedWithPOPAccount", ex, TraceEventType.Error, 1000114);
            }
            return false;
        }


        /// <summary>
        /// Logs on to the profile, picks a default account ID, then builds one EmailAccount per
        /// account in 1-based order. A logon failure is logged and rethrown to the caller. Later
        /// failures are logged and swallowed, so the collection can be partial or empty, and the
        /// log-off step below is still reached.
        /// </summary>
        public EmailAccountCollection GetEmailCollectionForProfile(ProfMan.Profile profile, ref string reason)
        {
            EmailAccountCollection ret = new EmailAccountCollection();

            ClientAppLogging.Log($"GetEmailAccountCollection", TraceEventType.Information);

            RDOSession session = RedemptionLoader.new_RDOSession();
            bool loggedOn = false;
            try
            {
                // Set before Logon. A failed logon leaves through the rethrow below, so it never
                // reaches the log-off step at the end.
                loggedOn = true;
                // MAPITimeoutShort = false, causing the mapi action timeout to use the longer timeout than the initial mapi logon
                session.MAPITimeoutShort = false;
                session.Logon(profile.Name);
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log($"Attempt to login to profile session to get EmailCollection failed", ex, TraceEventType.Error, 7575757);
                throw ex;
            }

            //REDEMPTION 6.6 update to this code - number 1 is for exchange, so use inbox
            var defaultAccountId = -1;
            try
            {
                try
                {
                    // The default account is found through the chain inbox folder, its store, and
                    // that store's account. A null at any step is logged at Verbose level, leaves
                    // the ID at -1, and lets the fallback below run.
                    var def = session.GetDefaultFolder(rdoDefaultFolders.olFolderInbox);
                    if (def == null)
                    {
                        ClientAppLogging.Log($"DefaultFolder is null for inbox: {rdoDefaultFolders.olFolderInbox.ToString()}", TraceEventType.Verbose, 1000104);
                    }
                    else
                    {
                        var rdoStore = def.Store;
                        if (rdoStore == null)
                        {
                            ClientAppLogging.Log($"Store is null for Folder: {def.Name}", TraceEventType.Verbose, 1000105);
                        }
                        else
                        {
                            var defaultAccount = rdoStore.StoreAccount;
                            if (defaultAccount == null)
                            {
                                ClientAppLogging.Log($"StoreAccount is null for rdoStore: {rdoStore.Name}", TraceEventType.Verbose, 1000106);
                            }
                            else
                            {
                                defaultAccountId = defaultAccount.ID;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    ClientAppLogging.Log($"Account Store Exception: {ex.Message}\n{ex.StackTrace}", TraceEventType.Error, 1000107);
                }
                //fallback: if no inbox, use the first item in the list for the default account
                if (defaultAccountId == -1 && session.Accounts.Count > 0)
                {
                    try
                    {
                        // The fallback takes the account at index 1 and releases its COM object
                        // once the ID has been read.
                        var defaultAccount = (RDOAccount)session.Accounts.Item(1);
                        defaultAccountId = defaultAccount.ID;
                        SafeReleaseComObject(defaultAccount);
                    }
                    catch (Exception ex)
                    {
                        ClientAppLogging.Log($"Account Store Exception with default item(1): {ex.Message}\n{ex.StackTrace}", TraceEventType.Error, 1000107);
                    }
                }

                if ((session.Accounts.Count > 0))
                {

                    for (var i = 1; i <= session.Accounts.Count; i++)
                    {
                        // Starts as a placeholder such as "Acct #3", so a failure before Name is
                        // read still names the account index in the error log.
                        var accountName = $"Acct #{i}";
                        try
                        {
                            var acct = (RDOAccount)session.Accounts.Item(i);
                            accountName = $"{acct.Name} ({i})";

                            ClientAppLogging.Log($"GetEmailAccountCollection calling GetProfileStoreCollection for account '{accountName}'");
                            // Stores are gathered per account by ID, and the same list is stored
                            // on the EmailAccount added below.
                            var stores = GetProfileStoreCollection(session, acct.ID);

                            // if this email account has at least 1 store and this is a mapi or pst type, then check if it's a POP3 account
                            var acountType = acct.AccountTypeStr;
                            
                            // Only MAPI or PST accounts with at least one store are checked. Only
                            // the first store's ID is tested for POP delivery.
                            if ((stores.Count > 0 && (acct.AccountType == rdoAccountType.atMAPI || acct.AccountType == rdoAccountType.atPST)))
                            {
                                ClientAppLogging.Log($"GetEmailAccountCollection checking '{accountName}' for an associated store");
                                var storeID = stores[0].StoreID;

                                if (IsStoreAssociatedWithPOPAccount(session, storeID))
                                {
                                    // The suffix changes only the reported type text. AccountType
                                    // on the account itself is unchanged.
                                    acountType = acct.AccountTypeStr + " (POP Store)";
                                    ClientAppLogging.Log($"GetEmailAccountCollection identified account '{accountName}' as a POP Store", TraceEventType.Information);
                                }
                            }

                            ClientAppLogging.Log($"GetEmailAccountCollection adding account '{accountName}'", TraceEventType.Information);
                            // IsDefault is true for the account whose ID equals the chosen
                            // default. AccountID holds the account's display name, not its numeric
                            // ID.
                            ret.Add(new EmailAccount
                            {
                                AccountType = acountType,
                                IsDefault = acct.ID == defaultAccountId,
                                Stores = stores,
                                AccountID = acct.Name
                            });
                            ClientAppLogging.Log($"GetEmailAccountCollection completed adding account '{acct.Name}'", TraceEventType.Verbose);
                        }
                        catch (Exception ex)
                        {

                            // A failing account is logged and left out, and the loop goes on with
                            // the next index.
                            ClientAppLogging.Log($"Account Adding Exception: {accountName}\n{ex.Message}\n{ex.StackTrace}", TraceEventType.Error, 1000109);
                        }
                    }
                }
                else
                {
                    // Reached only when the session has no accounts, so the logged count is 0 and
                    // the result is empty.
                    ClientAppLogging.Log($"GetEmailAccountCollection found profile count = {session.Accounts.Count:0}", TraceEventType.Information);
                }
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log($"GetEmailAccountCollection Exception: {ex.Message}\n{ex.StackTrace}", TraceEventType.Error, 1000111);
            }

            ClientAppLogging.Log($"GetEmailAccountCollection logging off session");
            // Not inside a finally block. It is still reached after any failure in the account
            // steps, because the surrounding catch handles every exception from them.
            if (session != null && loggedOn)
            {
                session = SafeLogOffAndReleaseSession(session, "GetEmailCollection");
                loggedOn = false;
            }

            return ret;
        }
    }
}
