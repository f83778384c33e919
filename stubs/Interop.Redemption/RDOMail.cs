// Plain stand-in of Outlook's MAPI (Redemption) for this machine, written from the project's callers:
// items, one <entry id>.json file of named properties each, typed by their message class.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Redemption
{
    public class RDOMail
    {
        internal readonly RDOFolder Folder;
        internal readonly string FilePath;
        internal readonly Dictionary<string, object> Properties;

        internal RDOMail(RDOFolder folder, string path, Dictionary<string, object> properties)
        {
            Folder = folder;
            FilePath = path;
            Properties = properties;
        }

        internal static RDOMail Load(RDOFolder folder, string path)
        {
            return Create(folder, path, OutlookData.Read<Dictionary<string, object>>(path) ?? new Dictionary<string, object>());
        }

        internal static RDOMail Create(RDOFolder folder, string path, Dictionary<string, object> properties)
        {
            properties.TryGetValue("MessageClass", out object messageClass);
            switch (ItemTypeOf(messageClass as string))
            {
                case rdoItemType.olAppointmentItem:
                    return new RDOAppointmentItem(folder, path, properties);
                case rdoItemType.olContactItem:
                    return new RDOContactItem(folder, path, properties);
                case rdoItemType.olTaskItem:
                    return new RDOTaskItem(folder, path, properties);
                case rdoItemType.olNoteItem:
                    return new RDONoteItem(folder, path, properties);
                default:
                    return new RDOMail(folder, path, properties);
            }
        }

        internal static rdoItemType ItemTypeOf(string messageClass)
        {
            string name = messageClass ?? string.Empty;
            if (name.StartsWith("IPM.Appointment", StringComparison.OrdinalIgnoreCase))
                return rdoItemType.olAppointmentItem;
            if (name.StartsWith("IPM.Contact", StringComparison.OrdinalIgnoreCase))
                return rdoItemType.olContactItem;
            if (name.StartsWith("IPM.Task", StringComparison.OrdinalIgnoreCase))
                return rdoItemType.olTaskItem;
            if (name.StartsWith("IPM.StickyNote", StringComparison.OrdinalIgnoreCase))
                return rdoItemType.olNoteItem;
            return rdoItemType.olMailItem;
        }

        /// <summary>
        /// A property by name; EntryID and Size come from the item's file.
        /// </summary>
        internal object GetProperty(string name)
        {
            if (name == nameof(EntryID))
                return EntryID;
            if (name == nameof(Size))
                return Size;
            return Properties.TryGetValue(name, out object value) ? OutlookData.FromJson(value) : null;
        }

        internal T Get<T>(string name)
        {
            object value = GetProperty(name);
            return value == null ? default(T) : (T)Convert.ChangeType(value, typeof(T));
        }

        public string EntryID => Path.GetFileNameWithoutExtension(FilePath);

        public string MessageClass => Get<string>(nameof(MessageClass));

        public string Subject => Get<string>(nameof(Subject));

        public string Body => Get<string>(nameof(Body));

        public string To => Get<string>(nameof(To));

        public string SenderEmailAddress => Get<string>(nameof(SenderEmailAddress));

        public DateTime ReceivedTime => Get<DateTime>(nameof(ReceivedTime));

        /// <summary>
        /// The size of the item's file in bytes.
        /// </summary>
        public int Size => File.Exists(FilePath) ? (int)new FileInfo(FilePath).Length : 0;

        /// <summary>
        /// The values of the named properties, in a 1-based array as MAPI hands them out.
        /// </summary>
        public Array GetProps(object PropTags)
        {
            string[] names = PropTags is string list ? list.Split(',').Select(n => n.Trim()).ToArray() : ((IEnumerable<object>)PropTags).Select(Convert.ToString).ToArray();
            Array values = Array.CreateInstance(typeof(object), new[] { names.Length }, new[] { 1 });
            for (int i = 0; i < names.Length; i++)
                values.SetValue(GetProperty(names[i]), i + 1);
            return values;
        }

        public void Save()
        {
            Properties["LastModificationTime"] = DateTime.Now;
            OutlookData.Write(FilePath, Properties);
        }

        /// <summary>
        /// Copies the item into a folder (returning the copy) or its properties onto another item.
        /// </summary>
        public object CopyTo(object DestinationFolderOrItem)
        {
            Dictionary<string, object> properties = new Dictionary<string, object>(Properties);
            if (DestinationFolderOrItem is RDOMail item)
            {
                foreach (var property in properties)
                    item.Properties[property.Key] = property.Value;
                return item;
            }
            RDOFolder folder = (RDOFolder)DestinationFolderOrItem;
            RDOMail copy = Create(folder, Path.Combine(folder.FolderPath, Guid.NewGuid().ToString("N").ToUpperInvariant() + ".json"), properties);
            copy.Save();
            return copy;
        }
    }

    public class RDOAppointmentItem : RDOMail
    {
        internal RDOAppointmentItem(RDOFolder folder, string path, Dictionary<string, object> properties)
            : base(folder, path, properties)
        {
        }

        public DateTime Start => Get<DateTime>(nameof(Start));

        public DateTime End => Get<DateTime>(nameof(End));
    }

    public class RDOContactItem : RDOMail
    {
        internal RDOContactItem(RDOFolder folder, string path, Dictionary<string, object> properties)
            : base(folder, path, properties)
        {
        }

        public string FirstName => Get<string>(nameof(FirstName));

        public string LastName => Get<string>(nameof(LastName));

        public string FullName => Get<string>(nameof(FullName));

        public string CompanyName => Get<string>(nameof(CompanyName));

        public string BusinessAddress => Get<string>(nameof(BusinessAddress));

        public string PrimaryTelephoneNumber => Get<string>(nameof(PrimaryTelephoneNumber));
    }

    public class RDOTaskItem : RDOMail
    {
        internal RDOTaskItem(RDOFolder folder, string path, Dictionary<string, object> properties)
            : base(folder, path, properties)
        {
        }

        public DateTime DueDate => Get<DateTime>(nameof(DueDate));
    }

    public class RDONoteItem : RDOMail
    {
        internal RDONoteItem(RDOFolder folder, string path, Dictionary<string, object> properties)
            : base(folder, path, properties)
        {
        }
    }
}
