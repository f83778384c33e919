/*
 * Reasons a sync run failed or stopped, as int codes 0 to 28 with no gaps. NA (0) is the default,
 * while Other and Unknown are separate members at 14 and 15. Shared names with ErrorReason carry
 * other numbers; for example, MimeOrSchemaError is 8 here and 7 there.
 */
namespace GALLANIX.Common.Types
{
	public enum SyncErrorReason : int
	{
		NA = 0,
		NoMailboxAssociatedWithAddress = 1,
		TimeoutsReceived  = 2,
		TryAgainMessageReceived = 3,
		SourceServerError = 4,
		DestinationServerError = 5,
		PossibleSourceThrottling = 6,
		TooManySourceConnections = 7,
		MimeOrSchemaError = 8,
		ExceededTypeFailureRate = 9,
		MailboxExceededBravoTroMigrationThreshold = 10,
		MailboxReportedAsFull = 11,
		NoItemsWereMigrated = 12,
		NeedsManualIntervention = 13,
		Other = 14,
		Unknown = 15,
		OperationCanceled = 16,
		MailboxFailure = 17,
		FolderOrContentOrBatchFailure = 18,
		NoSourceFoldersFound = 19,
		PossibleSourceUriChanged = 20,
		OtoOSameEmailAddressIssue = 21,
		SourceDown = 22,
		CaughtThrottleInTime = 23,
		LargeItemMailboxDetected = 24,
        LargeSizeMailboxDetected = 25,
		PublicFolderNeedsManualCreation = 26,
		O365FolderAccessIssue = 27,
		SourceFolderAccessIssue = 28,
	}
}
