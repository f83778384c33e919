/*
 * Opens and prepares Redemption MAPI sessions for a mailbox migration: one on a source Outlook
 * profile and one on the destination profile, then finds the destination's Exchange mailbox store
 * and account and lines up its cached-mode setting. Every logon runs with MAPITimeoutShort turned
 * off. Error kinds are told apart by searching the exception text, and the listed MAPI errors get
 * one retry after a five-second pause. Source failures end in a null session plus an issue report
 * built from the caller's StringBuilder, while destination failures throw. The destination methods
 * chain by their types: the session from GetOffice365ProfileSessionAndExchangeStore feeds
 * GetExchangeMailboxStoreFromSession, whose store is what SetCacheModeOnProfile and the store
 * overload of GetDestinationAccount take.
 */
using MigrationEngine;
using Redemption;
using ProfMan;
using OutlookInterop = Microsoft.Office.Interop.Outlook;
using System;
using System.Text;
using System.Diagnostics;
using System.Threading;
using System.Runtime.InteropServices;
using static BravoTro.MigrationAssistant.Helpers.OutlookProcess;
using BravoTro.MigrationAssistant.Common;
using BravoTro.MigrationAssistant.Helpers.Logging;
using BravoTro.MigrationAssistant.WebServiceObjects;

namespace Common
{
  public partial class RedemptionHelper : IRedemptionHelper
  {
    /// <summary>
    /// Wrapper accommodating multiple Redemption API calls
    /// </summary>
    /// <param name="sourceIsExchange">Returned True if current source mailbox is hosted at an Exchange.</param>
    /// <returns>Source profile session or null on error</returns>
    public RDOSession GetSourceProfileSession(string sourceProfileName, 
      ClientMigrationStatistics statistics, ref bool sourceIsExchange, StringBuilder sb)
    {
      // The session is created before the try so that the catch branches can retry Logon on the
      // same instance. It is either returned or replaced by null when logon cannot be recovered.
      var currentProfileItemsSession = RedemptionLoader.new_RDOSession();
      try
      {
        string formatLog = string.Format("Logon to source profile '{0}'.", sourceProfileName);
        // The logon line is added to sb before the attempt, so if logon fails, the issue report
        // sent further down starts with the profile name that was tried.
        sb.AppendLine(formatLog);
        ClientAppLogging.Log(formatLog, TraceEventType.Verbose, (int)DebugLogging.TRACE);
        // Sign in to the old Outlook profile                            
        currentProfileItemsSession.MAPITimeoutShort = false;
        // Every Logon argument except the profile is passed as Type.Missing, so the COM defaults
        // apply for dialogs, new-session and UI behaviour. MAPITimeoutShort was turned off just
        // before the call.
        currentProfileItemsSession.Logon(Profile: sourceProfileName, ShowDialog: Type.Missing, NewSession: Type.Missing, ParentWindow: Type.Missing, DownloadNewMail: Type.Missing, LogonUI: Type.Missing);
      }
      catch (System.Exception ex)
      {
        // ToString includes the message and any inner exceptions, so the MAPI error name is
        // matched anywhere in that text. A timeout gets exactly one retry.
        if (ex.ToString().Contains("MAPI_E_TIMEOUT"))
        {
          var errorFormatLog = "Timeout exception while signing in to old Outlook profile.";
          sb.AppendLine(errorFormatLog);
          ClientAppLogging.Log(errorFormatLog, TraceEventType.Error, (int)MigrationError.ECODE_SOURCE_LOGON_TIMEOUT_ERROR);
          // The fixed 5000 ms pause comes before the single retry, and no further attempt follows
          // it.
          Thread.Sleep(5000);
          try
          {
            ClientAppLogging.Log("Logon to source profile after initial timeout.", TraceEventType.Error, (int)MigrationError.ECODE_SOURCE_LOGON_TIMEOUT_ERROR_RECOVERY);
            // The retry reuses the same session object. If it succeeds, the method goes on to the
            // store inspection below with a usable session.
            currentProfileItemsSession.Logon(Profile: sourceProfileName, ShowDialog: Type.Missing, NewSession: Type.Missing, ParentWindow: Type.Missing, DownloadNewMail: Type.Missing, LogonUI: Type.Missing);
            ClientAppLogging.Log("Successfully signed in to old profile after initial timeout.", TraceEventType.Verbose, (int)DebugLogging.TRACE);
          }
          catch (System.Exception ex2)
          {
            if (ex2.ToString().Contains("MAPI_E_TIMEOUT"))
            {
              var errorFormatLog2 = "Timeout exception while signing in to old Outlook profile second time.";
              sb.AppendLine(errorFormatLog2);
              ClientAppLogging.Log(errorFormatLog2, TraceEventType.Error, (int)MigrationError.ECODE_SOURCE_LOGON_TIMEOUT_ERROR_RECOVERY_TIMEOUT);
              // Null marks the logon as failed for the rest of the method, which then sends the
              // issue report and returns null.
              currentProfileItemsSession = null;
            }
            else
            {
              string exceptionError = "Exception while signing in to old Outlook profile second time.";

              sb.AppendLine(exceptionError);
              sb.AppendLine(ex2.Message);
              ClientAppLogging.Log(exceptionError, ex2, TraceEventType.Error, (int)MigrationError.ECODE_SOURCE_LOGON_TIMEOUT_ERROR_RECOVERY_TIMEOUT);
              currentProfileItemsSession = null;
            }
          }
        }
        else if (ex.ToString().Contains("MAPI_E_CALL_FAILED"))
        {
          // MAPI_E_CALL_FAILED follows the timeout pattern: log, wait five seconds, retry once,
          // and drop the session if the retry throws for any reason.
          var errorFormatLog = "MAPI_E_CALL_FAILED exception while signing in to old Outlook profile.";
          sb.AppendLine(errorFormatLog);
          ClientAppLogging.Log(errorFormatLog, TraceEventType.Error, (int)MigrationError.ECODE_SOURCE_LOGON_TIMEOUT_ERROR);
          Thread.Sleep(5000);
          try
          {
            ClientAppLogging.Log("Signing in to old profile after initial error.", TraceEventType.Error, (int)MigrationError.ECODE_SOURCE_LOGON_TIMEOUT_ERROR_RECOVERY);
            currentProfileItemsSession.Logon(Profile: sourceProfileName, ShowDialog: Type.Missing, NewSession: Type.Missing, ParentWindow: Type.Missing, DownloadNewMail: Type.Missing, LogonUI: Type.Missing);
            ClientAppLogging.Log("Successfully signed in to old profile after initial error.", TraceEventType.Verbose, (int)DebugLogging.TRACE);
          }
          catch (System.Exception ex2)
          {
            if (ex2.ToString().Contains("MAPI_E_CALL_FAILED"))
            {
              var errorFormatLog2 = "MAPI_E_CALL_FAILED exception while signing in to old Outlook profile second time.";
              sb.AppendLine(errorFormatLog2);
              ClientAppLogging.Log(errorFormatLog2, TraceEventType.Error, (int)MigrationError.ECODE_SOURCE_LOGON_TIMEOUT_ERROR_RECOVERY_TIMEOUT);
            }
            else
            {
              string exceptionError = "Exception while signing in to old Outlook profile second time.";

              sb.AppendLine(exceptionError);
              sb.AppendLine(ex2.Message);
              ClientAppLogging.Log(exceptionError, ex2, TraceEventType.Error, (int)MigrationError.ECODE_SOURCE_LOGON_TIMEOUT_ERROR_RECOVERY_TIMEOUT);
            }
            // Both second-failure cases end here, so whatever the retry throws, the caller
            // receives null.
            currentProfileItemsSession = null;
          }
        }
        else
        {
          // Any other first failure gets no retry. The error and its message go into sb and the
          // session is dropped at once.
          string exceptionError = "Error while signing in to old Outlook profile.";

          sb.AppendLine(exceptionError);
          sb.AppendLine(ex.Message);
          ClientAppLogging.Log(exceptionError, ex, TraceEventType.Error, (int)MigrationError.ECODE_SOURCE_LOGON_TIMEOUT_ERROR_OTHER);
          currentProfileItemsSession = null;
        }
      }

      // Only a session that logged on is inspected. Its default store decides sourceIsExchange and
      // records the mailbox kind in the statistics.
      if (currentProfileItemsSession != null)
      {
        try
        {
          // Get information about the old profile
          RDOStore sourceProfileDefaultStore = currentProfileItemsSession.Stores.DefaultStore as RDOStore;
          // sourceIsExchange is assigned only here, so if reading the default store throws, the
          // ref value keeps whatever the caller passed in.
          sourceIsExchange = IsExchangeStore(sourceProfileDefaultStore);
          // The store kind is recorded as its enum name text, not as a number.
          statistics.SourceMailboxType = sourceProfileDefaultStore.StoreKind.ToString();
          string storeName = SafeGetStoreName(sourceProfileDefaultStore);
          ClientAppLogging.Log("Source Default store " + storeName + " is " + (sourceIsExchange ? "Exchange" : "Not Exchange"), TraceEventType.Warning, (int)DebugLogging.TRACE);
        }
        catch (System.Exception ex)
        {
          // Inspection errors are logged and swallowed, so the logged-on session is still
          // returned, while statistics.SourceMailboxType may keep its previous value.
          ClientAppLogging.Log("Exception caught getting Source Default Store Type", ex, TraceEventType.Error, (int)MigrationError.ECODE_ERROR_1_GETTING_SOURCE_DEFAULT_STORE);
        }
      }
      else
      {
        IssueReport issueReport = new IssueReport("Source Profile could not be opened for migration.", false);
        // The whole sb text becomes the report's single issue, including the logon line and every
        // error message appended above.
        issueReport.AddIssue(sb.ToString(), InterventionLevelEnum.NoIntervention);
        _communications.SendIssueReport(issueReport);
      }

      // Logon and store-inspection exceptions are all caught above, so a null return is how
      // callers learn the source profile could not be opened.
      return currentProfileItemsSession;
    }

    public RDOSession GetOffice365ProfileSessionAndExchangeStore(
      Configuration configuration, bool tryToUseExistingOutlookSessionForDestinationSession, 
      string userName, string password,
      out bool releaseDestinationProfileSession)
    {
      // releaseDestinationProfileSession starts false and turns true only when this method itself
      // calls Logon. The same flag later decides whether a mismatched session is logged off.
      RDOSession destinationProfileSession = RedemptionLoader.new_RDOSession();
      releaseDestinationProfileSession = false;
      string profileNameInUseByOutlookForReference;
      // A running Outlook session is borrowed only when the caller asks for it and isOutlookOpen
      // reports Outlook as running.
      if (tryToUseExistingOutlookSessionForDestinationSession && isOutlookOpen())
      {
        try
        {
          ClientAppLogging.Log(String.Format("Attempt to use existing Outlook session for new profile in StartMigration"),
            TraceEventType.Verbose, (int)DebugLogging.TRACE);
          // Outlook runs as a single instance, so creating the Application attaches to it. Handing
          // its Session.MAPIOBJECT to the RDO session shares that MAPI logon without calling
          // Logon.
          OutlookInterop.Application outlookApp = (OutlookInterop.Application)Activator.CreateInstance(typeof(OutlookInterop.Application));
          destinationProfileSession.MAPIOBJECT = outlookApp.Session.MAPIOBJECT;
          // The borrowed session is kept only if Outlook is signed in to the destination profile.
          // Otherwise a fresh RDOSession replaces it, so the logon step below opens the right
          // profile.
          if (destinationProfileSession.ProfileName != configuration.DestinationProfile)
          {
            ClientAppLogging.Log(String.Format("Existing session for StartMigration is with profile '{0}' - which is not the destination profile '{1}'",
              destinationProfileSession.ProfileName, configuration.DestinationProfile), TraceEventType.Verbose, (int)DebugLogging.TRACE);
            destinationProfileSession = RedemptionLoader.new_RDOSession();
          }
          else
          {
            ClientAppLogging.Log(String.Format("Existing session for StartMigration is with profile '{0}' - which is the destination profile '{1}'",
              destinationProfileSession.ProfileName, configuration.DestinationProfile), TraceEventType.Verbose, (int)DebugLogging.TRACE);
          }
        }
        catch (System.Exception ex)
        {
          ClientAppLogging.Log(String.Format("Attempt to use Outlook session for StartMigration failed for profile '{0}'",
            configuration.DestinationProfile), ex, TraceEventType.Error, 7575757);
          // Any failure while borrowing also falls back to a fresh session, which the logon branch
          // below then signs in.
          destinationProfileSession = RedemptionLoader.new_RDOSession();
        }
        if (destinationProfileSession.MAPIOBJECT != null)
        {
          ClientAppLogging.Log(String.Format("Using Outlook session for StartMigration for profile '{0}'",
            destinationProfileSession.ProfileName), TraceEventType.Verbose, (int)DebugLogging.TRACE);
        }
      }

      //Access destination profile
      Boolean openRDOSession = (tryToUseExistingOutlookSessionForDestinationSession) ? (destinationProfileSession.MAPIOBJECT == null) : true;
      // Logon runs when borrowing was not requested, or when it was requested but the session has
      // no MAPIOBJECT attached.
      if (openRDOSession)
      {
        try
        {
          // The flag is set before Logon is attempted. Every logon failure below throws, so the
          // caller only sees true together with a session this method signed in.
          releaseDestinationProfileSession = true;
          ClientAppLogging.Log(string.Format("Logon to destination profile named '{0}'.", 
            configuration.DestinationProfile), TraceEventType.Verbose, (int)DebugLogging.TRACE);
          destinationProfileSession.MAPITimeoutShort = false;
          destinationProfileSession.Logon(
            Profile: configuration.DestinationProfile, 
            ShowDialog: Type.Missing,
            NewSession: Type.Missing, 
            ParentWindow: Type.Missing, 
            DownloadNewMail: Type.Missing,
            LogonUI: Type.Missing 
          );
        }
        catch (System.Exception ex1)
        {
          // Unlike the source logon, destination failures are never turned into null. A timeout
          // gets one retry after five seconds, and any failure on that retry throws.
          if (ex1.ToString().Contains("MAPI_E_TIMEOUT"))
          {
            ClientAppLogging.Log("Timeout exception while signing in to new Outlook profile.", TraceEventType.Error, (int)MigrationError.ECODE_DEST_LOGON_TIMEOUT_ERROR);
            Thread.Sleep(5000);
            try
            {
              ClientAppLogging.Log("Logon to destination profile after initial timeout .", TraceEventType.Error, (int)MigrationError.ECODE_DEST_LOGON_TIMEOUT_ERROR_RECOVERY);   
              destinationProfileSession.Logon(
                Profile: configuration.DestinationProfile, 
                ShowDialog: Type.Missing, 
                NewSession: Type.Missing, 
                ParentWindow: Type.Missing, 
                DownloadNewMail: Type.Missing, 
                LogonUI: Type.Missing);
              ClientAppLogging.Log("Successful logon to destination profile after initial timeout.", TraceEventType.Verbose, (int)DebugLogging.TRACE);
            }
            catch (System.Exception ex2)
            {
              if (ex2.ToString().Contains("MAPI_E_TIMEOUT"))
              {
                ClientAppLogging.Log("Timeout exception while signing in to new Outlook profile second time for StartMigration.", TraceEventType.Error, (int)MigrationError.ECODE_DEST_LOGON_TIMEOUT_ERROR_RECOVERY_TIMEOUT);
                throw new System.Exception("Error logging in to the newly provisioned profile due to MAPI_E_TIMEOUT exception for StartMigration.");
              }
              else
              {
                ClientAppLogging.Log("Exception while signing in to new Outlook profile for StartMigration.", ex2, 
                  TraceEventType.Error, (int)MigrationError.ECODE_DEST_LOGON_TIMEOUT_ERROR_RECOVERY_TIMEOUT);                
                throw new System.Exception("Error logging in to the newly provisioned profile due to MAPI_E_TIMEOUT exception for StartMigration.");
              }
            }
          }
          else if (ex1.ToString().Contains("MAPI_E_CALL_FAILED"))
          {
              // MAPI_E_CALL_FAILED is not retried for the destination profile; it throws at once.
              ClientAppLogging.Log("MAPI_E_CALL_FAILED exception while signing in to new Outlook profile for StartMigration.", TraceEventType.Error, (int)MigrationError.ECODE_DEST_LOGON_TIMEOUT_ERROR);
              throw new System.Exception("Error logging in to the newly provisioned profile due to MAPI_E_CALL_FAILED exception for StartMigration.");
          }
          else
          {
            ClientAppLogging.Log("Error while signing in to new Outlook profile for StartMigration.", ex1, 
              TraceEventType.Error, (int)MigrationError.ECODE_DEST_LOGON_TIMEOUT_ERROR_OTHER);            
            // Only this branch passes the original exception on as the inner exception of the one
            // it throws.
            throw new System.Exception("Error logging in to the newly provisioned profile for StartMigration.", ex1);
          }
        }
      }

      // The profile the session reports is checked against DestinationProfile, whether the session
      // was borrowed or opened above.
      profileNameInUseByOutlookForReference = SafeGetSessionProfileName(destinationProfileSession);
      try
      {
        // String.Equals is ordinal and case-sensitive, so names that differ only in case count as
        // a mismatch and trigger the re-logon below. A null name throws and is handled by the
        // catch.
        if (profileNameInUseByOutlookForReference.Equals(configuration.DestinationProfile))
        {
          ClientAppLogging.Log("Verified opening of target profile named: \"" + profileNameInUseByOutlookForReference + "\"", TraceEventType.Information, (int)DebugLogging.TRACE);
        }
        else
        {
          string warningMessage = String.Format("The profile open in Outlook is not the target profile for migration. Target: '{0}' Current: '{1}'.", configuration.DestinationProfile, profileNameInUseByOutlookForReference);
          ClientAppLogging.Log(warningMessage, TraceEventType.Warning, (int)DebugLogging.TRACE);
          var formatLog = string.Format("Signing out of profile named '{0}'.", profileNameInUseByOutlookForReference);
          ClientAppLogging.Log(formatLog, TraceEventType.Verbose, (int)DebugLogging.TRACE);
          // When the flag is false the session came from Outlook, so it is not logged off, only
          // dropped.
          if (releaseDestinationProfileSession)
          {
            ClientAppLogging.Log("Logoff destination session", TraceEventType.Verbose, (int)DebugLogging.TRACE);
            destinationProfileSession.Logoff();
          }
          // The replacement is created with new RDOSession() instead of
          // RedemptionLoader.new_RDOSession(). It is signed in without any retry, so a logon
          // failure here goes straight to the catch below.
          destinationProfileSession = new RDOSession();
          destinationProfileSession.MAPITimeoutShort = false;
          formatLog = string.Format("Signing in again to new profile named '{0}'.", configuration.DestinationProfile);
          ClientAppLogging.Log(formatLog, TraceEventType.Verbose, (int)DebugLogging.TRACE);
          destinationProfileSession.Logon(Profile: configuration.DestinationProfile, ShowDialog: Type.Missing, NewSession: Type.Missing, ParentWindow: Type.Missing, DownloadNewMail: Type.Missing,LogonUI: Type.Missing);
          // This method signed in the replacement session, so the flag becomes true even if the
          // first session was borrowed.
          releaseDestinationProfileSession = true;
          profileNameInUseByOutlookForReference = SafeGetSessionProfileName(destinationProfileSession);
          // A mismatch after a direct logon to DestinationProfile is fatal and throws.
          if (!profileNameInUseByOutlookForReference.Equals(configuration.DestinationProfile))
          {
            warningMessage = String.Format("The profile currently open in Outlook is not the target profile for migration. Target: '{0}' Current: '{1}'.", configuration.DestinationProfile, profileNameInUseByOutlookForReference);
            throw new System.Exception(warningMessage);
          }
        }
      }

      catch (System.Exception ex1)
      {
        string warningMessage = String.Format("Error accessing destProfileName: {0} where intended profile was: {1}.", 
          configuration.DestinationProfile, profileNameInUseByOutlookForReference);
        ClientAppLogging.Log(warningMessage, ex1, TraceEventType.Error, 2000386);
        // Every failure in the check or re-logon, including the mismatch thrown just above, is
        // rethrown as a new exception naming both profiles. The original exception is logged but
        // not attached.
        throw new System.Exception(warningMessage);
      }
      // The returned session reports DestinationProfile as its profile name.
      // releaseDestinationProfileSession tells whether it was opened here or borrowed from
      // Outlook.
      return destinationProfileSession;
    }

    public RDOExchangeMailboxStore GetExchangeMailboxStoreFromSession(RDOSession destinationProfileSession)
    {
      // The profile name is read once and used only in log and exception messages.
      string profileNameInUseByOutlookForReference = SafeGetSessionProfileName(destinationProfileSession);
      ClientAppLogging.Log(String.Format("Get Destination Exchange Stores for {0}", profileNameInUseByOutlookForReference), TraceEventType.Verbose, (int)DebugLogging.TRACE);
      RDOStores destinationStores = destinationProfileSession.Stores;
      // A missing store collection, default store or Exchange cast all throw instead of returning
      // null, so callers get either an Exchange mailbox store or an exception.
      if (destinationStores == null)
      {
        ClientAppLogging.Log("Null Stores on destinationProfileSession", TraceEventType.Error, (int)DebugLogging.TRACE);
        throw new System.Exception(String.Format("Null Stores on profile {0}.", profileNameInUseByOutlookForReference));
      }
      ClientAppLogging.Log(String.Format("Get Destination Exchange Store Default from {0} stores", destinationStores.Count), TraceEventType.Verbose, (int)DebugLogging.TRACE);
      // SafeGetDefaultStore turns a failing DefaultStore read into null, which the check below
      // turns into an exception naming the profile.
      RDOStore destinationStoreReference = SafeGetDefaultStore(destinationStores);
      if (destinationStoreReference == null)
      {
        ClientAppLogging.Log("Null DefaultStore on destinationProfileSession.Stores", TraceEventType.Error, (int)DebugLogging.TRACE);
        throw new System.Exception(String.Format("Null DefaultStore on profile {0}.", profileNameInUseByOutlookForReference));
      }
      String storeName = SafeGetStoreName(destinationStoreReference);
      ClientAppLogging.Log(String.Format("Destination Exchange Store Default: {0}", storeName), TraceEventType.Verbose, (int)DebugLogging.TRACE);
      // An empty default store name triggers a diagnostic listing of every store. Redemption
      // collections are 1-based, so with three stores the loop logs #1, #2 and #3.
      if (String.IsNullOrEmpty(storeName))
      {
        for (int f = 1; f <= destinationStores.Count; f++)
        {
          ClientAppLogging.Log(String.Format("Destination Exchange Store #{0}, {1}", f, SafeGetStoreName(destinationStores.Item(f))), TraceEventType.Verbose, (int)DebugLogging.TRACE);
        }
      }
      ClientAppLogging.Log("Cast Destination Exchange Store as RDOExchangeMailboxStore", TraceEventType.Verbose, (int)DebugLogging.TRACE);
      // The as cast gives null when the default store is not an Exchange mailbox store, and that
      // case throws below.
      RDOExchangeMailboxStore DestinationExchangeStore = destinationStoreReference as RDOExchangeMailboxStore;
      if (DestinationExchangeStore == null)
      {
        ClientAppLogging.Log("Cast of DestinationExchangeStore on destinationProfileSession.Stores.Default as RDOExchangeMailboxStore failed", TraceEventType.Error, (int)DebugLogging.TRACE);
        throw new System.Exception(String.Format("Cast of DestinationExchangeStore on destinationProfileSession.Stores.Default as RDOExchangeMailboxStore failed on profile {0}.", profileNameInUseByOutlookForReference));
      }
      ClientAppLogging.Log("Obtained Destination Exchange Store using Default", TraceEventType.Verbose, (int)DebugLogging.TRACE);
      return DestinationExchangeStore;
    }

    public void SetCacheModeOnProfile(
      RDOExchangeMailboxStore DestinationExchangeStore, bool isCacheModeSupposedToBeOn, 
      RDOSession destinationProfileSession, string destProfileName, bool returnNewSession = false)
    {
      // A null result means the current mode could not be read. It is handled like a mismatch, so
      // the setter is still called with the desired mode.
      var isOn = SafeGetIsCached(DestinationExchangeStore);
      if (!isOn.HasValue)
      {
        ClientAppLogging.Log(string.Format("Profile '{0}' CacheMode is currently: {1}, but will be reconfigured to be: {2}",
          destProfileName, "undefined", (isCacheModeSupposedToBeOn) ? "On" : "Off"), TraceEventType.Verbose, (int)DebugLogging.TRACE);
        // returnNewSession is passed through, so the caller's session may be logged off and back
        // on inside the setter.
        SafeSetIsCachedSession(DestinationExchangeStore, isCacheModeSupposedToBeOn, destinationProfileSession, destProfileName, returnNewSession);
      }
      else if (isOn.Value != isCacheModeSupposedToBeOn)
      {
        // Example: isOn is true and isCacheModeSupposedToBeOn is false, so the values differ and
        // cached mode is switched off. With both true, only the last branch's log line is written.
        ClientAppLogging.Log(string.Format("Profile '{0}' CacheMode is currently: {1}, but will be reconfigured to be: {2}",
          destProfileName, (isOn.Value) ? "On" : "Off",
          (isCacheModeSupposedToBeOn) ? "On" : "Off"), TraceEventType.Verbose, (int)DebugLogging.TRACE);
        // The bool returned by SafeSetIsCachedSession is not used here, so this method gives the
        // caller no sign of whether the switch took effect.
        SafeSetIsCachedSession(DestinationExchangeStore, isCacheModeSupposedToBeOn, destinationProfileSession, destProfileName, returnNewSession);
      }
      else
      {
        ClientAppLogging.Log(string.Format("Profile '{0}' CacheMode is currently: {1} and configured to be: {2}",
          destProfileName, (isOn.Value) ? "On" : "Off",
          (isCacheModeSupposedToBeOn) ? "On" : "Off"), TraceEventType.Verbose, (int)DebugLogging.TRACE);
      }
    }

    public RDOAccount GetDestinationAccount(string userName, RDOExchangeMailboxStore DestinationExchangeStore)
    {
      // Null is returned instead of an exception, both for a null store and when reading
      // StoreAccount throws.
      RDOAccount DestinationAccount = null;
      try
      {
        if (DestinationExchangeStore != null)
        {
          DestinationAccount = DestinationExchangeStore.StoreAccount;
        }
        else
        {
          ClientAppLogging.Log("Exception attempting to get DestinationExchangeStore.StoreAccount with null store", TraceEventType.Error, 7575757);
        }
      }
      catch (System.Exception ex2)
      {
        ClientAppLogging.Log("Exception attempting to get DestinationExchangeStore.StoreAccount", ex2, TraceEventType.Error, 7575757);
      }
      return DestinationAccount;
    }

    public RDOAccount GetDestinationAccount(String userName, RDOSession destinationProfileSession)
    {

      RDOAccount DestinationAccount = null;
      try
      {
        // A null Accounts collection is logged at verbose level and leaves the result null.
        if (destinationProfileSession.Accounts == null)
        {
          ClientAppLogging.Log(String.Format("destinationProfileSession.Accounts is null"), TraceEventType.Verbose, (int)DebugLogging.TRACE);
        }
        else
        {
          RDOAccounts destinationAccounts = destinationProfileSession.Accounts;
          int accountCount = destinationAccounts.Count;
          ClientAppLogging.Log(String.Format("destinationProfileSession has {0} Accounts", accountCount), TraceEventType.Verbose, (int)DebugLogging.TRACE);

          // Accounts are scanned by 1-based index and the loop never breaks, so when several
          // accounts match, the last one wins. Example: #1 is named userName and #2 is named
          // Microsoft Exchange, so #2 is returned.
          for (int f = 1; f <= accountCount; f++)
          {
            RDOAccount destAccountInSession = destinationAccounts.Item(f);
            string accountName = SafeGetAccountName(destAccountInSession);
            // == is an exact, case-sensitive comparison. An account named exactly Microsoft
            // Exchange is accepted even when nothing matches userName.
            if (accountName == userName)
            {
              DestinationAccount = destAccountInSession;
              ClientAppLogging.Log(String.Format("Use destinationProfileSession account# {0} name: {1} as DestinationAccount", f, accountName),
                TraceEventType.Verbose, (int)DebugLogging.TRACE);
            }
            else if (accountName == "Microsoft Exchange")
            {
              DestinationAccount = destAccountInSession;
              ClientAppLogging.Log(String.Format("Use destinationProfileSession account# {0} name: {1} as DestinationAccount", f, accountName),
                TraceEventType.Verbose, (int)DebugLogging.TRACE);
            }
            else
            {
              ClientAppLogging.Log(String.Format("Skip destinationProfileSession account# {0} name: {1} as DestinationAccount", f, accountName),
                TraceEventType.Verbose, (int)DebugLogging.TRACE);
            }
          }
        }
      }
      catch (System.Exception ex3)
      {
        // A failure mid-scan is logged, and any account already matched is still returned.
        ClientAppLogging.Log("Exception attempting to find DestinationAccount through accounts", ex3, TraceEventType.Error, 7575757);
      }
      // Null means that no account matched, that Accounts was null, or that the scan failed before
      // a match.
      return DestinationAccount;
    }
    public string SafeGetDefaultProfileName(Profiles profiles)
    {
      try
      {
        // The null checks and property reads are all inside the try, so a null collection, a
        // missing default profile or a failing read all yield String.Empty. A default profile
        // whose Name is null still returns null.
        if (profiles != null && profiles.DefaultProfile != null)
          return profiles.DefaultProfile.Name;
      }
      catch (Exception ex)
      {
        ClientAppLogging.Log("Exception getting default profile name", ex, TraceEventType.Error, 7575757);
      }
      return String.Empty;
    }

    public RDOStore SafeGetDefaultStore(RDOStores destinationStores)
    {
      try
      {
        // If reading DefaultStore throws, the failure is logged and reported as null, which
        // GetExchangeMailboxStoreFromSession then turns into an exception.
        return destinationStores.DefaultStore;
      }
      catch (Exception ex)
      {
        ClientAppLogging.Log("Exception in SafeGetDefaultStore", ex, TraceEventType.Error, 7575757);
        return null;
      }
    }

    /// <summary>
    /// Wrapper to prevent exceptions and reconnect session if syncing process times out.
    /// </summary>
    public bool SafeSetIsCachedSession(RDOExchangeMailboxStore ExchangeStore, bool value, RDOSession session, string profileName, bool returnNewSession = false)
    {
      // The session is touched only when SafeSetIsCached reports that the mode was set. A false
      // result is returned straight away.
      bool wasset = SafeSetIsCached(ExchangeStore, value);
      if (wasset)
      {
        try
        {
          // With returnNewSession, the same session object is logged off and back on to
          // profileName with MAPITimeoutShort off. Callers holding this reference see a
          // reconnected session, not a new object.
          if (returnNewSession)
          {
            session.Logoff();
            session.MAPITimeoutShort = false;
            session.Logon(Profile: profileName, ShowDialog: Type.Missing, NewSession: Type.Missing, ParentWindow: Type.Missing, DownloadNewMail: Type.Missing, LogonUI: Type.Missing);
            ClientAppLogging.Log(
              string.Format("Profile {0} store switched to cachemode: {1} and new profile session created.",
              profileName, (value) ? "On" : "Off"),
              TraceEventType.Verbose,
              (int)DebugLogging.TRACE);
          }
          else
          {
            ClientAppLogging.Log(
              string.Format("Profile {0} store switched to cachemode: {1}.",
              profileName, (value) ? "On" : "Off"),
              TraceEventType.Verbose,
              (int)DebugLogging.TRACE);
          }
        }
        catch (System.Exception ex)
        {
          // A failed logoff or logon is only logged and leaves the result unchanged, so true is
          // returned even if the re-logon did not succeed.
          ClientAppLogging.Log("Exception when attempting to logoff/logon session in SafeSetIsCached.", ex, TraceEventType.Error, 2000480);
        }
      }
      return wasset;
    }

  }
}
