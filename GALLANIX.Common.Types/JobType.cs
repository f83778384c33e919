/*
 * Kinds of background job, backed by int with explicit codes. The numbering has gaps: no member
 * has 3, 15 to 17, 30, 31, 33 or 34. A value in those gaps casts without error yet matches no
 * named job, and Enum.IsDefined tells such values apart.
 */
namespace GALLANIX.Common.Types
{
	public enum JobType : int
	{
		NA = 0,
		FullSnapshot = 1,
		FastSnapshot = 2,
		Restore = 4,
		Delete = 5,
		CreateCredentials = 6,
		FullDelete = 7,
		UpdateStats = 8,
		BillPartner = 9,
		BillDistributor = 10,
		ExchangeDiscovery = 11,
		SharepointDiscovery = 12,
		CreateBackupService = 13,
		Batch = 14,
		SqlMaintenance = 18,
		EntityEnabled = 19,
		EntityDisabled = 20,
		EntityAdded = 21,
		EntityRemoved = 22,
		ArchiveServiceJobStatus = 23,
		ArchiveEntityJobStatus = 24,
		MigrateStorageAccount = 25,
		RecordDailyUsage = 26,
		CleanOrphanedBlobs = 27,
		AddMailboxesToService = 28,
		CreateBackupAdmins = 29,
		ReconcileMonthlyUsage = 32,
		GroupsDiscovery = 35,
		PurgeRequested = 36,
		PurgeCanceled = 37,
		PurgeRunning = 38,
		RedirectionRestore = 39,
		DeleteOldZZAdmins = 40,
		ForceSecurityGroupAssignment = 41,
		ArchivedOrderRestore = 42,
		SharePointDailyUsage = 43
	}

}
