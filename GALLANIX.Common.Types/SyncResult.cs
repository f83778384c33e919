/*
 * Result codes for a sync run, 0 to 31 without gaps, where only Success is 0. Several names match
 * SyncErrorReason but with different numbers; SourceDown is 13 here and 22 there.
 * LargeItemMailboxDetected and LargeSizeMailboxDetected share 24 and 25 in both enums.
 */
namespace GALLANIX.Common.Types
{
	public enum SyncResult
	{
		Success = 0,
		MigrationAlreadyComplete = 1,
		MigrateMailSetToNo = 2,
		BadStateFile = 3,
		UnauthorizedAtSource = 4,
		UnauthorizedAtDestination = 5,
		ForbiddenAtSource = 6,
		NoSourceMailboxAssociatedWithAddress = 7,
		Error = 8,
		Exception = 9,
		ShutdownInitiated = 10,
		StopAndCloseCtpTask = 11,
		StopAndRescheduleCtpTask = 12,
		SourceDown = 13,
		TryAgainLater = 14,
		ErrorCreatingFolderMapDict = 15,
		ErrorConfiguringLanugageAndTimezone = 16,
		ImpersonationPermissionsProblem = 17,
		DeltaTooLarge = 18,
		ZeroMessageInSource = 19,
		CategoryDeserializationProblem = 20,
		QuantumBridgeNonResponsive = 21,
		NeedToCopyStateFileFromBlobToRedis = 22,
		RevertToLastKnownGoodStateFile = 23,
		LargeItemMailboxDetected = 24,
        LargeSizeMailboxDetected = 25,
		O365AdminImpersonationFailedException = 26,
		O365MailboxNotLicensedException = 27,
		O365MailboxContainsOutdatedInfoException = 28,
		O365FolderAccessException = 29,
		SourceFolderAccessException = 30,
		PreDeleteStateFile = 31,
	}
}
