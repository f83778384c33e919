/*
 * Part of RedemptionHelper that inspects Outlook stores and accounts through Redemption RDO
 * objects, writes what it finds to ClientAppLogging, and copies or creates PST files.
 * CountItemsOfMessageClass walks the inbox's hidden items and counts those of one message class.
 * For rule messages it reads each rule's name and state through GetRuleMessageName and
 * GetRuleMessageState, then sends an IssueReport through _communications. LogStoreIssue gets the
 * store's name, kind and account from SafeGetStoreNameAndKind and SafeGetStoreAccount, and uses
 * IsStorePst to choose between logging a PST path and logging "Non-PST". Every method except
 * LogAccountInformation catches its exceptions, logs them, and returns a fallback (the partial
 * count, an empty string, 0, false or null) instead of throwing.
 */
using ADODB;
using MigrationEngine;
using ProfMan;
using Redemption;
using BravoTro.MigrationAssistant.Helpers.Logging;
using BravoTro.MigrationAssistant.WebServiceObjects;
using System;
using System.Diagnostics;
using System.Text;

namespace Common
{
    public partial class RedemptionHelper : IRedemptionHelper
    {
        /// <summary>
        /// Returns how many hidden inbox items have a MessageClass exactly equal to
        /// messageClassName, using case-sensitive string Equals. If an exception occurs partway
        /// through, it is logged and the count reached so far is returned.
        /// </summary>
        public int CountItemsOfMessageClass(RDOStore store, string messageClassName)
        {
            int s_rule_cnt = 0;
            try
            {
                var logMsg = new StringBuilder();
                // The leading blank line leaves room for the summary header inserted at index 0
                // later, so the header sits on its own line above the item list.
                logMsg.AppendLine();
                var inboxFolder = store.GetDefaultFolder(rdoDefaultFolders.olFolderInbox);

                // Hidden items are the folder's associated contents, which is where
                // IPM.Rule.Message items are stored.
                foreach (RDOMail rm in inboxFolder.HiddenItems)
                {
                    if (rm.MessageClass.Equals(messageClassName))
                    {
                        s_rule_cnt += 1;
                        // The counter is incremented before this check, so only matches 1 through
                        // 50 are listed. For example, 60 matches log 50 entries, while the header
                        // still reports 60.
                        if (s_rule_cnt < 51)
                        {
                            if (messageClassName == "IPM.Rule.Message")
                            {
                                var rule_name = GetRuleMessageName(rm);
                                var rule_state = GetRuleMessageState(rm);
                                // Each line has the subject in quotes, the rule state in
                                // hexadecimal and the rule name in quotes. For example, a state of
                                // 26 is written as 1A.
                                logMsg.AppendLine(string.Format("'{0}':{1:X}:'{2}'", rm.Subject, rule_state, rule_name));
                            }
                            else
                            {
                                logMsg.AppendLine(rm.Subject);
                            }
                        }
                    }
                    // Each item is released, matching or not, so COM references do not build up
                    // while the loop runs over a large folder.
                    SafeReleaseComObject(rm);
                }
                SafeReleaseComObject(inboxFolder);
                // When nothing matches, nothing is logged or reported and 0 is returned.
                if (s_rule_cnt > 0)
                {
                    logMsg.Insert(0, string.Format("{0} hiddenMessages of type {1} found in store {2}. ", s_rule_cnt, messageClassName, store.Name));
                    ClientAppLogging.Log(logMsg.ToString(), TraceEventType.Verbose, 0);

                    if (messageClassName == "IPM.Rule.Message")
                    {
                        // The issue report carries the full log text, header included, at
                        // InterventionLevelEnum.NoAction.
                        var rule_issue = new IssueReport(string.Format("{0} rules found in store {1}. ", s_rule_cnt, store.Name), false);
                        rule_issue.AddIssue(logMsg.ToString(), InterventionLevelEnum.NoAction);
                        _communications.SendIssueReport(rule_issue);
                    }
                }
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log(string.Format("Unable to count rules in store {0}. ", store.Name), ex, TraceEventType.Error, 2000447);
            }
            return s_rule_cnt;
        }
        /// <summary>
        /// Reads element 1 of the array returned by GetProps. A missing property, a bad cast or any
        /// other failure is logged, and an empty string is returned.
        /// </summary>
        public string GetRuleMessageName(RDOMail item)
        {
            string retVal = string.Empty;
            try
            {
                Array msgName = item.GetProps("PR_RULE_MSG_NAME");
                retVal = (string)msgName.GetValue(1);
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log(string.Format("GetRuleMessageName unable to get PR_RULE_MSG_NAME."), ex, TraceEventType.Error, 2000447);
            }
            return retVal;
        }
        /// <summary>
        /// Returns 0 on any failure. Because 0 can also be a real state value, callers cannot tell
        /// a failure from a stored 0.
        /// </summary>
        public int GetRuleMessageState(RDOMail item)
        {
            int retVal = 0;
            try
            {
                Array state = item.GetProps("PR_RULE_STATE");
                retVal = (int)state.GetValue(1);
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log(string.Format("GetRuleMessageState unable to get PR_RULE_STATE."), ex, TraceEventType.Error, 2000447);
            }
            return retVal;
        }

        /// <summary>
        /// Returns true as soon as a POP3 account's DeliverToStore EntryID equals storeId by exact,
        /// case-sensitive string comparison. Returns false when no account matches or when any
        /// exception occurs during the scan.
        /// </summary>
        public bool IsStoreAssociatedWithPOPAccount(RDOSession session, string storeId)
        {
            try
            {
                foreach (RDOAccount account in session.Accounts)
                {
                    // Only POP3 accounts are checked; accounts of every other type are skipped
                    // without being compared.
                    if (account.AccountType == rdoAccountType.atPOP3)              
                    {
                        var popAccount = account as RDOPOP3Account;
                        if (storeId == popAccount.DeliverToStore.EntryID)
                        {
                            return true;
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                ClientAppLogging.Log("Exception in IsStoreAssociatedWithPOPAccount", ex, TraceEventType.Error, 1000114);
            }
            return false;
        }

        /// <summary>
        /// Always writes the name, account and kind line at Verbose, then writes the PST path or
        /// "Non-PST" at eventType. prefixMessage is concatenated with no separator, so callers must
        /// supply their own trailing space or punctuation.
        /// </summary>
        public void LogStoreIssue(RDOStore store, string prefixMessage, TraceEventType eventType = TraceEventType.Verbose)
        {
            try
            {
                // Starts as skUnknown and is passed by ref so that SafeGetStoreNameAndKind can
                // fill in the store's kind.
                TxStoreKind storeType = TxStoreKind.skUnknown;
                var storeName = SafeGetStoreNameAndKind(store, ref storeType);
                var account = SafeGetStoreAccount(store, storeName);

                // When the store has no account, the log shows "None configured" in place of an
                // account name.
                ClientAppLogging.Log(string.Format("Store Name: \"{0}\" Store Account: \"{1}\" Store Type: \"{2}\"", 
                    storeName, 
                    (account != null) ? account.Name : "None configured", 
                    storeType.ToString()),
                    TraceEventType.Verbose, 0);

                if (IsStorePst(store))
                {
                    // The cast to RDOPstStore relies on IsStorePst having returned true for this
                    // store.
                    ClientAppLogging.Log(prefixMessage + string.Format("PST Path: \"{0}\"", ((RDOPstStore)store).PstPath), eventType, 0);
                }
                else
                {
                    ClientAppLogging.Log(prefixMessage + "Non-PST", eventType, 0);
                }
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log("Exception logging store information", ex, TraceEventType.Error, 1000113);
            }
        }

        /// <summary>
        /// Has no try/catch, so any exception from reading account properties reaches the caller.
        /// Every branch logs Name, ID and AccountTypeStr with the same eventType and eventId. HTTP,
        /// IMAP, LDAP and POP3 accounts add fields specific to their type.
        /// </summary>
        public void LogAccountInformation(RDOAccount acct, TraceEventType eventType = TraceEventType.Verbose, int eventId = 0)
        {
            switch (acct.AccountType)
            {
                case rdoAccountType.atExchange:
                    ClientAppLogging.Log(
                        string.Format("Account: {0}, ID: {1}, Type: {2}", acct.Name, acct.ID, acct.AccountTypeStr),
                        eventType, eventId);
                    // Exchange accounts get only a fixed second line; no Exchange-specific
                    // properties are read.
                    ClientAppLogging.Log("Exchange account",
                        eventType, eventId);
                    break;

                case rdoAccountType.atHTTP:
                    var acctHttp = (RDOHTTPAccount)acct;
                    ClientAppLogging.Log(
                        string.Format("Account: {0}, ID: {1}, Type: {2} Login Name: {3}, Server: {4}, SMTP Address: {5}, User Name: {6}, UseSPA: {7}",
                            acct.Name, acct.ID, acct.AccountTypeStr, acctHttp.LoginName, acctHttp.Server, acctHttp.SMTPAddress, acctHttp.UserName, acctHttp.UseSPA),
                        eventType, eventId);
                    break;

                case rdoAccountType.atIMAP:
                    var acctImap = (RDOIMAPAccount)acct;
                    ClientAppLogging.Log(
                        string.Format("Account: {0}, ID: {1}, Type: {2}, IMAP Port: {3}, IMAP Server: {4}, IMAP Root Path: {5}, IMAP User Name: {6}, SMTP Address: {7}, SMTP Port: {8}, SMTP Server: {9}, SMTP Username: {10}",
                            acct.Name, acct.ID, acct.AccountTypeStr, acctImap.IMAP_Port,
                            acctImap.IMAP_Server, acctImap.IMAP_RootPath,
                            acctImap.IMAP_UserName, acctImap.SMTPAddress, acctImap.SMTP_Port,
                            acctImap.SMTP_Server, acctImap.SMTP_UserName),
                        eventType, eventId);
                    break;

                case rdoAccountType.atLDAP:
                    var acctLdap = (RDOLDAPAccount)acct;
                    ClientAppLogging.Log(
                        string.Format("Account: {0}, ID: {1}, Type: {2}",
                            acct.Name, acct.ID, acct.AccountTypeStr),
                        eventType, eventId);
                    ClientAppLogging.Log(string.Format("Service Name: {0}, Port: {1}, Server Name: {2}, User Name: {3}, UseSPA: {4}",
                        acctLdap.ServiceName, acctLdap.Port, acctLdap.ServerName, acctLdap.UserName, acctLdap.UseSPA),
                        eventType, eventId);
                    break;

                case rdoAccountType.atMAPI:
                    var acctMapi = (RDOMAPIAccount)acct;
                    ClientAppLogging.Log(
                        string.Format("Account: {0}, ID: {1}, Type: {2}",
                            acct.Name, acct.ID, acct.AccountTypeStr),
                        eventType, eventId);
                    break;

                case rdoAccountType.atPOP3:
                    var acctPop = (RDOPOP3Account)acct;
                    ClientAppLogging.Log(
                        string.Format("Account: {0}, ID: {1}, Type: {2}",
                            acct.Name, acct.ID, acct.AccountTypeStr),
                        eventType, eventId);
                    // POP3 details are split into a server line and an SMTP line. The SMTP line's
                    // user name comes from UserName, not from an SMTP-specific property.
                    ClientAppLogging.Log(string.Format("POP 3 Server: {0}, Port: {1},User Name: {2}",
                        acctPop.POP3_Server, acctPop.POP3_Port, acctPop.POP3_UserName),
                        eventType, eventId);
                    ClientAppLogging.Log(string.Format("SMTP Address: {0}, Server: {1}, Port: {2}, User Name: {3}",
                        acctPop.SMTPAddress, acctPop.SMTP_Server, acctPop.SMTP_Port, acctPop.UserName),
                        eventType, eventId);
                    break;

                case rdoAccountType.atOther:
                // atOther and any account type not listed above share this branch, which labels
                // the entry "(Unknown)".
                default:
                    ClientAppLogging.Log(
                        string.Format("Account: {0}, ID: {1}, Type: {2} (Unknown)",
                            acct.Name, acct.ID, acct.AccountTypeStr),
                        eventType, eventId);
                    break;
            }
        }

        /// <summary>
        /// Copy the PST file
        /// </summary>
        public bool CopyPST(string sourcePSTPath, string destPSTPath)
        {
            bool blnCopied = false;
            try
            {
                // This File.Copy overload does not overwrite, so an existing destination file
                // throws an exception; the method then logs it and returns false.
                System.IO.File.Copy(sourcePSTPath, destPSTPath);
                blnCopied = true;
            }
            catch (Exception copyEx)
            {
                ClientAppLogging.Log(string.Format("Exception copying a PST from {0} to {1}", sourcePSTPath, destPSTPath), copyEx, TraceEventType.Error, 2000483);
            }
            return blnCopied;
        }

        /// <summary>
        /// Create a new PST 
        /// </summary>
        public RDOPstStore CreateNewPST(RDOSession session, string PSTPath, int type, string name)
        {
            // Stays null if AddPSTStore throws, so callers must check for null before using the
            // store.
            RDOPstStore blnNewPst = null;

            try
            {
                // PSTPath, type and name are passed through unchanged to AddPSTStore.
                blnNewPst = session.Stores.AddPSTStore(PSTPath, type, name);
            }
            catch (Exception pstEx)
            {
                ClientAppLogging.Log(string.Format("Exception creating a new PST at the path {0}", PSTPath), pstEx, TraceEventType.Error, 2000482);
            }
            return blnNewPst;
        }

        /// <summary>
        /// Gives names to three MAPI property tags, each stored as its int tag value.
        /// </summary>
        private enum AdditionalMAPIEnums : int
        {
            PR_PROFILE_USER_SMTP_EMAIL_ADDRESS = 1715535903,
            PR_EMSMDB_SECTION_UID = 1024786690,
            PR_STORE_PROVIDERS = 1023410434,
        }
    }
}
