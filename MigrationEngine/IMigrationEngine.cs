using System;
using System.Collections.Generic;
using System.Globalization;
using GALLANIX.Common.Types;
using BravoTro.MigrationAssistant.Helpers.SystemHelpers.LocalDataStores.PersistedObjects;
using UpdateArgs = MigrationEngine.UpdateArgs;

namespace MigrationEngine
{
	/// <summary>
	/// Contract for the Outlook migration steps. It extends IProgressReporter so every
	/// implementation also raises progress updates.
	/// </summary>
	public interface IMigrationEngine : IProgressReporter
	{
		string GetOutlookVersionViaRedemption();

		/// <summary>
		/// Get list of Outlook profiles using Redemption
		/// </summary>
		/// <param name="defaultProfile"></param>
		/// <param name="skipBravoTroProfiles"></param>
		/// <param name="useProfMan"></param>
		/// <returns></returns>
		List<string> GetListOfProfiles(out string defaultProfile, bool skipBravoTroProfiles = true, bool useProfMan = true);

		/// <summary>
		/// Get list of accounts from a profiles using Redemption
		/// </summary>
		/// <param name="sourceProfileName"></param>
		/// <returns></returns>
		List<string> GetAllAccountsInSourceProfile(string sourceProfileName);

		/// <summary>
		/// Get list of stores from a profile using Redemption
		/// </summary>
		/// <param name="sourceProfileName"></param>
		/// <param name="strDefaultStoreName"></param>
		/// <param name="isCurrentProfileInOutlook">Gets a value indicating whether the subject profile is the same as the one set in outlook.</param>
		/// <returns></returns>
		List<string> GetNamesOfStoresAvailableToMigrateOnProfile(string sourceProfileName,
			out string strDefaultStoreName, out bool isCurrentProfileInOutlook);

		/// <summary>
		/// Returns the profile name (if any) currently bound to an Outlook session.
		/// </summary>
		/// <param name="profileName">Output: A profile name or null if outlook is not currently started.</param>
		/// <returns>Returns true if Outlook is running and bound to a profile, otherwise, false.</returns>
		bool GetActiveProfileFromOutlookSession(out string profileName);

		/// <summary>
		/// Looks for BravoTro Invitation emails in the inbox and calculates if any of the invitations
		/// were revoked by the admin account.
		/// </summary>
		/// <param name="sourceProfileName">Source profile name</param>
		/// <param name="asFarBackAsDate">An earliest date to search inbox and calculate which invites were cancelled after.</param>
		/// <param name="storeName">Name of the Store</param>
		/// <returns></returns>
		bool IsBravoTroInvitationInProfile(string sourceProfileName, DateTime asFarBackAsDate, out string storeName);

		/// <summary>
		/// Calculates how much space on the system all the files will use
		/// after migration.
		/// This includes all account PSTs
		/// </summary>
		/// <returns></returns>
		bool GetEmailConfigurationReport();

		/// <summary>
		/// Method to calculate the size of a given store
		/// </summary>
		/// <param name="storeName">Store to calculate the size of</param>
		/// <param name="rulesCount">Number of rules encountered while traversing the store, null if rules were not retrieved</param>
		/// <param name="additionalConnectionsCount">Number of additional connections encountered while traversing the store, null if the connections were not retrieved</param>
		/// <returns></returns>
		double CalculateStoreSize(string profile, string storeName, out int? rulesCount, out int? additionalConnectionsCount);

		/// <summary>
		/// Gather locations of various Business Data (Calendar, Mail, Contacts, etc).
		/// </summary>
		/// <param name="sourceProfileName">Source profile name</param>
		/// <param name="emailData">UserDataStoreLocations</param>
		/// <param name="taskNumber">Task Number</param>
		/// <param name="reason">Failure message</param>
		/// <param name="includeAutocompleteItems">Include ability to gather autocomplete items</param>
		/// <param name="includeSignatures">Include ability to gather signatures</param>
		/// <returns></returns>
		bool CaptureEmailData(string sourceProfileName, EmailData emailData, int taskNumber,
			ref string reason, bool includeAutocompleteItems = true, bool includeSignatures = true);

		/// <summary>
		/// Get User's Business Rules
		/// </summary>
		/// <param name="sourceProfileName">Source profile</param>
		/// <param name="reason">Failure message</param>
		/// <returns></returns>
		bool GetBusinessRules(string sourceProfileName, ref string reason);

		/// <summary>
		/// Sets the profile with the given newly defaultProfileName to be defaulted in Outlook
		/// </summary>
		/// <param name="newDefaultProfileName">Profile name</param>
		/// <param name="reason">Failure message</param>
		/// <param name="wasAlreadyDefault">Was the profile already the default profile</param>
		/// <returns></returns>
		bool MakeProfileDefaultByName(string newDefaultProfileName, ref string reason, ref bool wasAlreadyDefault);

		/// <summary>
		/// Create a profile and attempt to automatically enter credentials.
		/// </summary>
		/// <param name="newProfileName">New profile name</param>
		/// <param name="userName">User name. It's the alias or the SIP address</param>
		/// <param name="destpw">User password</param>
		/// <param name="emailAddress">SMTP address</param>
		/// <param name="server">Email server endpoint</param>
		/// <param name="proxy">Email proxy server endpoint</param>
		/// <param name="certPrinName">Certificate Principal Name</param>
		/// <param name="serverIsConnectionPoint">Is the server a connection point server</param>
		/// <param name="cacheModeOff">Turn value to true to set online mode</param>
		/// <param name="sourceProfileName">The source profile name. This is only used in case no email server is provided. In this case CreateDestinationProfileByMigCat is used.</param>
		/// <param name="reason">Failure message</param>
		/// <param name="automationIsAlreadyStarted">This value should be true only if the caller of this method is already calling SetProfileCreationAutomation before calling this method</param>
		/// <returns></returns>
		bool CreateProfile(string newProfileName, string userName, string destpw, string emailAddress, string server, string proxy,
			string certPrinName, bool serverIsConnectionPoint, bool cacheModeOff, string sourceProfileName, out string reason, bool automationIsAlreadyStarted = false);

		/// <summary>
		/// Update IMAP/POP/SMTP profile to Exchange
		/// </summary>
		/// <param name="repairingProfileName">Profile name</param>
		/// <param name="userName">User name ie. alias@domain.com</param>
		/// <param name="destpw">User password</param>
		/// <param name="emailAddress">Email address</param>
		/// <param name="server">MS Email application server endpoint</param>
		/// <param name="proxy">Proxy server</param>
		/// <param name="certPrinName">Certificate Principal Name</param>
		/// <param name="serverIsConnectionPoint">Is the server a connection point server</param>
		/// <param name="cacheModeOn">Turn value to true to set cached mode</param>
		/// <param name="reason">Failure message</param>
		/// <param name="automationIsAlreadyStarted">This value should be true only if the caller of this method is already calling RepairProfileByName before calling this method</param>
		/// <param name="reopenOutlook"></param>
		/// <returns></returns>
		bool RepairProfileByName(string repairingProfileName, string userName, string destpw, string emailAddress, string server,
			string proxy, string certPrinName, bool serverIsConnectionPoint, bool cacheModeOn, out string reason, bool automationIsAlreadyStarted = false, bool reopenOutlook = true);

		/// <summary>
		/// Delete Existing Profile
		/// </summary>
		/// <param name="deleteProfileName">Profile name</param>
		/// <param name="reason">Failure message</param>
		/// <returns></returns>
		bool DeleteExistingProfileByName(string deleteProfileName, out string reason);

		/// <summary>
		/// Method to handle pre-checks before actual migration is started.
		/// </summary>
		/// <param name="destProfileName">Destination profile name</param>
		/// <param name="sourceProfileName">Source profile name</param>
		/// <param name="storeToMigrate">Store name to migrate data from</param>
		/// <param name="userName">User name for target (office 365) account</param>
		/// <param name="destpw">Destination user password</param>
		/// <param name="reason">Failure message, available on method exit due to ref keyword</param>
		/// <returns></returns>
		bool PreMigrationCheck(string destProfileName, string sourceProfileName, string storeToMigrate, string userName,
			string destpw, ref string reason);

		/// <summary>
		/// Checks Outlook AutoDiscover IMAP, POP & SMTP, intermediate state before changed to Exchange
		/// </summary>
		/// <param name="reason">Failure message</param>
		/// <returns></returns>
		bool ValidateDestinationProfile(ref string reason);

		/// <summary>
		/// Handle an exception raised during migration
		/// </summary>
		/// <param name="detailedResults">Detailed results</param>
		/// <param name="ex">Exception object</param>
		/// <returns></returns>
		DetailedResults MigrationException(DetailedResults detailedResults, Exception ex);

		/// <summary>
		/// Perform Null Migration
		/// </summary>
		/// <param name="detailedResults">Detailed results</param>
		/// <returns></returns>
		DetailedResults NullMigration(DetailedResults detailedResults);

		/// <summary>
		/// Runs the migration scopes and returns the results object, updated with their outcome.
		/// </summary>
		DetailedResults PerformMigrationScopes(DetailedResults detailedResults);
	}
}
