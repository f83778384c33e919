/*
 * Plain data holders for contact, appointment, note, task and email items. Each class has its own
 * type-specific fields plus the same three shared fields: Body, Recipient and EntryId. None of
 * them holds behaviour or validation.
 */
using System;

namespace MigrationEngine.Domain
{
	#region Item Metadata - Used for Things not in an EDB mailbox

	/// <summary>
	/// FullName is stored on its own and is not built from FirstName and LastName here.
	/// </summary>
	public class ContactInfo
	{
		public string FullName { get; set; }
		public string FirstName { get; set; }
		public string LastName { get; set; }
		public string CompanyName { get; set; }
		public string Address { get; set; }
		public string PhoneNumber { get; set; }

		// Common
		public string Body { get; set; }
		public string Recipient { get; set; }
		public string EntryId { get; set; }
	}

	public class AppointmentInfo
	{
		public string Subject { get; set; }
		/// <summary>
		/// Start and End are set independently, and nothing here checks their order.
		/// </summary>
		public DateTime Start { get; set; }
		public DateTime End { get; set; }

		// Common
		public string Body { get; set; }
		public string Recipient { get; set; }
		public string EntryId { get; set; }
	}

	public class NoteInfo
	{
		public string Subject { get; set; }
		/// <summary>
		/// DueDate is a non-nullable DateTime, so an unset value reads as DateTime.MinValue.
		/// </summary>
		public DateTime DueDate { get; set; }

		// Common
		public string Body { get; set; }
		public string Recipient { get; set; }
		public string EntryId { get; set; }
	}

	public class TaskInfo
	{
		public string Subject { get; set; }
		public DateTime DueDate { get; set; }

		// Common
		public string Body { get; set; }
		public string Recipient { get; set; }
		public string EntryId { get; set; }
	}

	/// <summary>
	/// Holds only the shared fields.
	/// </summary>
	public class EmailInfo
	{
		// Common
		public string Body { get; set; }
		public string Recipient { get; set; }
		public string EntryId { get; set; }
	}

	#endregion Item Metadata - Used for Things not in an EDB mailbox

}
