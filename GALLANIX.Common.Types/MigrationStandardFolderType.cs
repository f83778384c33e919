/*
 * Well-known mailbox folders as int codes 0 to 40, covering standard folders, roots, archive and
 * recoverable-items folders, sync-issue folders and contact lists. None is 40, the last value, not
 * 0. A zeroed field therefore reads as Calendar rather than None, so code meaning no folder must
 * set None explicitly.
 */
namespace GALLANIX.Common.Types
{
	public enum MigrationStandardFolderType : int
	{
		Calendar = 0,
		Contacts = 1,
		DeletedItems = 2,
		Drafts = 3,
		Inbox = 4,
		Journal = 5,
		Notes = 6,
		Outbox = 7,
		SentItems = 8,
		Tasks = 9,
		MailboxRoot = 10,
		PublicFoldersRoot = 11,
		Root = 12,
		JunkEmail = 13,
		SearchFolders = 14,
		VoiceMail = 15,
		ArchiveDeletedItems = 16,
		ArchiveMessageFolderRoot = 17,
		ArchiveRecoverableItemsDeletions = 18,
		ArchiveRecoverableItemsPurges = 19,
		ArchiveRecoverableItemsRoot = 20,
		ArchiveRecoverableItemsVersions = 21,
		ArchiveRoot = 22,
		RecoverableItemsDeletions = 23,
		RecoverableItemsPurges = 24,
		RecoverableItemsRoot = 25,
		RecoverableItemsVersions = 26,
		SyncIssues = 27,
		Conflicts = 28,
		LocalFailures = 29,
		ServerFailures = 30,
		RecipientCache = 31,
		QuickContacts = 32,
		ConversationHistory = 33,
		AdminAuditLogs = 34,
		ToDoSearch = 35,
		MyContacts = 36,
		Directory = 37,
		IMContactList = 38,
		PeopleConnect = 39,
		None = 40,
	}
}
