using System;

namespace GALLANIX.Common.Types.Backup
{
    /// <summary>
    /// A search index document representing a Backup Entity.
    /// </summary>
    public class BackupEntitySearchDocument
    {
        /// <summary>
        /// A collection of unique file name extensions, where a value is present, for attachments belonging to this entity.
        /// </summary>
        public string[] Attachments { get; set; } = EmptyStringArray;

        /// <summary>
        /// The account associated with the user who created the entity.
        /// </summary>
        public string CreatedBy { get; set; }

        /// <summary>
        /// The time which the entity was first discovered to have been created, in UTC Ticks.
        /// </summary>
        public long? CreatedOnUtcTicks { get; set; }

        /// <summary>
        /// Developer friendly entity name.
        /// </summary>
        /// <example>
        /// mail
        /// </example>
        public string EntityName { get; set; }

        /// <summary>
        /// A value indicating the entity type.
        /// </summary>
        public BackupEntityType? EntityType { get; set; }

        /// <summary>
        /// No summary is given; the field keeps whatever value the indexer assigns.
        /// </summary>
        public string Extension { get; set; }

        /// <summary>
        /// The friendly URL to access the entity.
        /// </summary>
        public string FriendlyUrl { get; set; }

        public string From { get; set; }

        /// <summary>
        /// A collection of unique free-form categories applicable to the entity.
        /// </summary>
        public string[] Categories { get; set; } = EmptyStringArray;

        /// <summary>
        /// A collection of unique, friendly collection of Cc recipients applicable to the entity.
        /// </summary>
        public string[] Cc { get; set; } = EmptyStringArray;

        public string FromName { get; set; }

        public string LastModifiedBy { get; set; }

        public long? LastModifiedOnUtcTicks { get; set; }


        /// <summary>
        /// Nullable, so an entity with no parent carries null rather than an empty Guid.
        /// </summary>
        public Guid? ParentBravotroId { get; set; }

        /// <summary>
        /// A collection of unique, friendly collection of recipients applicable to the entity.
        /// </summary>
        public string[] To { get; set; } = EmptyStringArray;

        /// <summary>
        /// A collection of the unique addresses of senders applicable to the entity.
        /// </summary>
        public string[] UniqueSenders { get; set; } = EmptyStringArray;

        /// <summary>
        /// A collection of the unique addresses of addresses which are targets applicable to the entity.
        /// </summary>
        public string[] UniqueRecipients { get; set; } = EmptyStringArray;

        /// <summary>
        /// A value indicating whether attachments are present.
        /// </summary>
        public bool HasAttachments { get; set; }

        /// <summary>
        /// A value representing the time the entity was received or submitted, if aware of the particular usage.
        /// </summary>
        public DateTimeOffset? ReceivedOn { get; set; }

        /// <summary>
        /// A value representing the time the entity was sent, if aware of the particular usage.
        /// </summary>
        public DateTimeOffset? SentOn { get; set; }

        /// <summary>
        /// The service associated with the entity.
        /// </summary>
        public Guid ServiceId { get; set; }

        /// <summary>
        /// The identifier of the entity.
        /// </summary>
        /// <example>9e1f8ff7-a92b-45e6-943e-1de82e2fb8d9</example>
        public Guid BravotroId { get; set; }

        /// <summary>
        /// The identifier of the subscription.
        /// </summary>
        public Guid SubscriptionId { get; set; }

        /// <summary>
        /// The type of the subscription.
        /// </summary>
        public BackupSubscriptionType? SubscriptionType { get; set; }

        /// <summary>
        /// The UTC time, represented as a DateTimeOffset, that the entity was first discovered.
        /// </summary>
        public DateTimeOffset? DiscoveredOn { get; set; }

        /// <summary>
        /// The UTC time, represented as a DateTimeOffset, that the absence of the entity was first reported.
        /// </summary>
        public DateTimeOffset? DeleteDetectedOn { get; set; }

        /// <summary>
        /// The count of the message content represented as an entity in the index.
        /// </summary>
        public int MessageCount { get; set; }

        /// <summary>
        /// A boolean indicating whether an entity that represents a shared notebook is also a shared folder root.
        /// </summary>
        public bool? IsFilesRootDocumentsFolder { get; set; }

        /// <summary>
        /// A boolean indicating whether an entity that represents a notebook is a OneNote notebook or a shared notebook.
        /// </summary>
        public bool? IsFilesNotebookOneNote { get; set; }

        /// <summary>
        /// Where known to be available, the MIME type as a string.
        /// </summary>
        public string ContentType { get; set; }

        /// <summary>
        /// The uncompressed size of the object in bytes.
        /// </summary>
        public long? UncompressedBytes { get; set; }

        /// <summary>
        /// One shared empty array backs every collection default, so all fresh documents point at
        /// the same zero-length instance. Writing an element would throw, but replacing the whole
        /// array is fine. Because this is a static initializer, it runs before any instance
        /// property initializer reads it.
        /// </summary>
        private static string[] EmptyStringArray = new string[] { };
    }
}
