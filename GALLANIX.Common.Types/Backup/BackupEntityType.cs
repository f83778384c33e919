namespace GALLANIX.Common.Types.Backup
{
	public enum BackupEntityType : int
	{
		// not stored in DB
		Web = 0,
		/// <summary>
		/// Values appear in a stored procedure too, so a change here must be made there as well.
		/// </summary>
		Folder = 1,
		File = 2,
		Mailbox = 3, 
		Message = 4,
		Contact = 5,
		Appointment = 6,
		Group = 7,
		Task = 8,
		Note = 9,
		JournalEntry = 10,
		Share = 11,
		List = 12,
		ListItem = 13,
		ListItemAttachment = 14, // update this and the stored proc if we change it!
		Conversation = 15,
		ConversationMessage = 16,
	}
}
