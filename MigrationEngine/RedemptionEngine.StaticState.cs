/*
 * Adds an inbox search to the Redemption-based engine. It reports whether messages received after
 * a date match a caller-supplied restriction and logs each mail match. It also declares the
 * engine's static state: automation flags with a start time and lock, a release flag, and an
 * object-release counter with its lock. The file also holds extra MAPI property tags and the
 * UpdateArgs progress event data.
 */
using System;
using System.Diagnostics;
using ADODB;
using GALLANIX.Common.Types;
using global::Common;
using MigrationEngine.Arguments;
using MigrationEngine.Domain;
using Microsoft.Win32;
using Redemption;
using ProfMan;
using RDO = Redemption;
using ClientAppLogging = BravoTro.MigrationAssistant.Helpers.Logging.ClientAppLogging;
using Profile = ProfMan.Profile;
using EmailData = BravoTro.MigrationAssistant.Helpers.SystemHelpers.LocalDataStores.PersistedObjects.EmailData;

namespace MigrationEngine
{
	public partial class RedemptionEngine : IMigrationEngine
	{
		/// <summary>
		/// A null or empty inbox returns false without querying. subjectQuery is appended verbatim
		/// as the second Restrict condition, so it must already be valid restriction syntax.
		/// </summary>
		bool IsBravoTroInvitationInInbox(RDOFolder inbox, DateTime asFarBackAsDate, string subjectQuery)
		{
			bool bFound = false;

			if (inbox == null || inbox.Items == null || inbox.Items.Count == 0)
			{ }
			else
			{
				bFound = false;

				// In the outlook MAPI Table, this sets the columns you can query. "*" gets everything.
				inbox.Items.MAPITable.Columns = "To, Body, EntryID, ReceivedTime, SenderEmailAddress";

				// Only the date part is used, and the quoted dashes are literal, so the date
				// renders as a four-digit year, a two-digit month and a two-digit day joined by
				// hyphens.
				string query = String.Format("[ReceivedTime] > '{0:yyyy'-'MM'-'dd}' AND {1}", 
					asFarBackAsDate, subjectQuery);

				RDOItems restrict = inbox.Items.Restrict(query);
				// Sorting affects only the order in which matches are logged below, not the
				// result.
				restrict.Sort("ReceivedTime");

				// The result is decided here, before the loop. True means at least one restricted
				// item exists, whether or not it is mail.
				bFound = (restrict != null && restrict.Count > 0);

				// Each RDOMail match is logged at Verbose level. Other item types are skipped
				// silently.
				foreach (object rdoItem in restrict)
				{
					RDOMail mail = (rdoItem as RDOMail);
					if (mail != null)
					{
						ClientAppLogging.Log(
							String.Format("Subject: '{0}' Received: {1:yyyyMMdd mm:ss} From: '{2}'", 
							mail.Subject, mail.ReceivedTime, mail.SenderEmailAddress), 
							TraceEventType.Verbose);
					}
				}
			}

			return bFound;
		}

		static string ExceptionInStore = "Exception!";
		static string ExceptionInProfileName = "Exception!";

		/// <summary>
		/// volatile makes flag writes visible across threads. C# does not allow volatile on long,
		/// so the start time is not marked.
		/// </summary>
		static volatile bool _bRunAutomation = false;
		static volatile bool _bAutomationCancelled = false;
		static volatile bool _bAutomationEnteredPassword = false;
		static long _bRunAutomationStartTime = 0;
		static object _objAutomationLock = new object();

		static bool releaseResources = false;

		static volatile bool loggedUpdateStatusExceptionOnce = false;

		/// <summary>
		/// volatile alone does not make an increment atomic, so updates to the counter need a lock
		/// such as _LockCount.
		/// </summary>
		static volatile int _CountObjectsReleased = 0;
		static object _LockCount = new object();

		#region 32-BIT AND 64-BIT PLATFORM S INTEROP TO AVOID SPEC 

		/// <summary>
		/// For a listing of additional PT_* and PR_* values, visit:
		/// https://msdn.microsoft.com/en-us/library/cc815472.aspx
		/// </summary>
		enum AdditionalMAPIEnums : int
		{
			PR_PROFILE_USER_SMTP_EMAIL_ADDRESS = 0x6641001F,
			PR_EMSMDB_SECTION_UID = 0x3d150102,
			PR_STORE_PROVIDERS = 0x3D000102
		}

		#endregion 32-BIT AND 64-BIT PLATFORM S INTEROP TO AVOID SPEC 
	}

	/// <summary>
	/// Update Status Arguments
	/// </summary>
	[Serializable]
	public class UpdateArgs : EventArgs
	{
		public string CurrentTask { get; set; }
		/// <summary>
		/// PercentComplete is stored separately and is not computed from the task number and total
		/// here.
		/// </summary>
		public double PercentComplete { get; set; }
		public double CurrentTaskNumber { get; set; }
		public double TotalNumberOfTasks { get; set; }
		/// <summary>
		/// Both nullable fields stay unset unless the sender assigns them.
		/// </summary>
		public bool? BringToFront { get; set; }
		public DateTime? LastUpdate { get; set; }
	}
}
