// Plain stand-in of Outlook's MAPI (Redemption) for this machine, written from the project's callers:
// folders (directories under stores\<id>\folders), their item collections and MAPI tables.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Redemption
{
    public interface IRDOFolder
    {
        RDOFolders Folders { get; }
    }

    public class RDOFolder : IRDOFolder
    {
        internal readonly RDOStore StoreObject;
        internal string FolderPath;

        internal RDOFolder(RDOStore store, string path)
        {
            StoreObject = store;
            FolderPath = path;
        }

        private FolderData Data => OutlookData.ReadFolder(FolderPath);

        /// <summary>
        /// Setting the name renames the folder.
        /// </summary>
        public string Name
        {
            get { return Path.GetFileName(FolderPath); }
            set
            {
                string path = Path.Combine(Path.GetDirectoryName(FolderPath), value);
                Directory.Move(FolderPath, path);
                FolderPath = path;
            }
        }

        /// <summary>
        /// A folder's id is its store's id and its path in the store.
        /// </summary>
        public string EntryID => StoreObject.EntryID + "/" + FolderPath.Substring(StoreObject.Data.FoldersPath.Length).TrimStart('/', '\\').Replace('\\', '/');

        public RDOStore Store => StoreObject;

        public string DefaultMessageClass => Data.DefaultMessageClass;

        public int DefaultItemType => (int)RDOMail.ItemTypeOf(DefaultMessageClass);

        public rdoFolderKind FolderKind => Data.FolderKind;

        public string Description
        {
            get { return Data.Description; }
            set
            {
                FolderData data = Data;
                data.Description = value;
                OutlookData.WriteFolder(FolderPath, data);
            }
        }

        public RDOFolders Folders => new RDOFolders(this);

        public RDOItems Items => new RDOItems(this, FolderPath);

        public RDOItems HiddenItems => new RDOItems(this, Path.Combine(FolderPath, OutlookData.HiddenFolder));

        /// <summary>
        /// Copies this folder with its subfolders and items into the destination folder.
        /// </summary>
        public RDOFolder CopyTo(object DestinationFolder)
        {
            RDOFolder destination = (RDOFolder)DestinationFolder;
            string target = Path.Combine(destination.FolderPath, Name);
            CopyDirectory(FolderPath, target);
            return new RDOFolder2(destination.StoreObject, target);
        }

        private static void CopyDirectory(string source, string target)
        {
            Directory.CreateDirectory(target);
            foreach (string file in Directory.GetFiles(source))
            {
                string name = Path.GetFileName(file);
                File.Copy(file, Path.Combine(target, name == OutlookData.FolderFile ? name : Guid.NewGuid().ToString("N").ToUpperInvariant() + ".json"), true);
            }
            foreach (string directory in Directory.GetDirectories(source))
                CopyDirectory(directory, Path.Combine(target, Path.GetFileName(directory)));
        }
    }

    public class RDOFolder2 : RDOFolder
    {
        internal RDOFolder2(RDOStore store, string path)
            : base(store, path)
        {
        }

        /// <summary>
        /// All folders below this one, at any depth.
        /// </summary>
        public RDOFolders GetAllChildFolders()
        {
            return new RDOFolders(this, Directory.GetDirectories(FolderPath, "*", SearchOption.AllDirectories)
                .Where(d => !d.Split('/', '\\').Contains(OutlookData.HiddenFolder)).ToList());
        }
    }

    public class RDOFolders : IEnumerable
    {
        private readonly RDOFolder _parent;
        private readonly List<string> _paths;

        internal RDOFolders(RDOFolder parent, List<string> paths = null)
        {
            _parent = parent;
            _paths = paths;
        }

        private List<RDOFolder> List => (_paths ?? (Directory.Exists(_parent.FolderPath)
                ? Directory.GetDirectories(_parent.FolderPath).Where(d => Path.GetFileName(d) != OutlookData.HiddenFolder).OrderBy(d => d, StringComparer.OrdinalIgnoreCase).ToList()
                : new List<string>()))
            .Select(p => (RDOFolder)new RDOFolder2(_parent.StoreObject, p)).ToList();

        public int Count => List.Count;

        /// <summary>
        /// The subfolder at a 1-based index.
        /// </summary>
        public RDOFolder this[int Index] => List[Index - 1];

        /// <summary>
        /// Adds a subfolder; its item class follows the default folder type given (mail otherwise).
        /// </summary>
        public RDOFolder Add(string Name, object Type = null)
        {
            string path = Path.Combine(_parent.FolderPath, Name);
            if (Directory.Exists(path))
                throw new System.Runtime.InteropServices.COMException("A folder named " + Name + " already exists", unchecked((int)0x80040604));
            string messageClass = "IPM.Note";
            if (Type is rdoDefaultFolders || Type is int)
            {
                if (OutlookData.DefaultFolders.TryGetValue((rdoDefaultFolders)Convert.ToInt32(Type), out Tuple<string, string> folder))
                    messageClass = folder.Item2;
            }
            OutlookData.WriteFolder(path, new FolderData { DefaultMessageClass = messageClass });
            return new RDOFolder2(_parent.StoreObject, path);
        }

        public IEnumerator GetEnumerator()
        {
            return List.GetEnumerator();
        }
    }

    /// <summary>
    /// The items of a folder, one file each, or a restricted and sorted selection of them.
    /// </summary>
    public class RDOItems : IEnumerable
    {
        private readonly RDOFolder _folder;
        private readonly string _path;
        private List<RDOMail> _selection;

        internal RDOItems(RDOFolder folder, string path, List<RDOMail> selection = null)
        {
            _folder = folder;
            _path = path;
            _selection = selection;
        }

        internal List<RDOMail> List => _selection ?? (Directory.Exists(_path)
            ? Directory.GetFiles(_path, "*.json").Where(f => Path.GetFileName(f) != OutlookData.FolderFile).OrderBy(f => f, StringComparer.Ordinal).Select(f => RDOMail.Load(_folder, f)).ToList()
            : new List<RDOMail>());

        public int Count => List.Count;

        public RDOMail GetFirst()
        {
            return List.FirstOrDefault();
        }

        /// <summary>
        /// Copies the items with the given entry ids into the folder.
        /// </summary>
        public void CopyMultiple(string[] EntryIDs, RDOFolder DestinationFolder)
        {
            foreach (RDOMail item in List.Where(i => EntryIDs.Contains(i.EntryID)))
                item.CopyTo(DestinationFolder);
        }

        public MAPITable MAPITable => new MAPITable(this);

        /// <summary>
        /// A new item of the given class in this folder, written when it is saved.
        /// </summary>
        public RDOMail Add(object Type = null)
        {
            string messageClass = Type as string ?? _folder.DefaultMessageClass;
            return RDOMail.Create(_folder, Path.Combine(_path, Guid.NewGuid().ToString("N").ToUpperInvariant() + ".json"), new Dictionary<string, object> { ["MessageClass"] = messageClass });
        }

        /// <summary>
        /// The items matching a filter of terms such as [ReceivedTime] > '2024-03-01' or
        /// [Subject] LIKE 'Re:%', joined by AND or OR (AND binds first) and grouped by parentheses.
        /// </summary>
        public RDOItems Restrict(string Filter)
        {
            return new RDOItems(_folder, _path, List.Where(item => Evaluate(item, Filter)).ToList());
        }

        private static bool Evaluate(RDOMail item, string filter)
        {
            List<string> any = SplitOutside(filter, " OR ");
            if (any.Count > 1)
                return any.Any(f => Evaluate(item, f));
            List<string> all = SplitOutside(filter, " AND ");
            if (all.Count > 1)
                return all.All(f => Evaluate(item, f));
            filter = filter.Trim();
            if (filter.StartsWith("(") && filter.EndsWith(")"))
                return Evaluate(item, filter.Substring(1, filter.Length - 2));
            return Matches(item, filter);
        }

        /// <summary>
        /// The parts of a filter between the separators that stand outside parentheses and quotes.
        /// </summary>
        private static List<string> SplitOutside(string filter, string separator)
        {
            List<string> parts = new List<string>();
            int depth = 0, start = 0;
            bool quoted = false;
            for (int i = 0; i < filter.Length; i++)
            {
                char c = filter[i];
                if (c == '\'')
                    quoted = !quoted;
                else if (!quoted && c == '(')
                    depth++;
                else if (!quoted && c == ')')
                    depth--;
                else if (!quoted && depth == 0 && string.Compare(filter, i, separator, 0, separator.Length, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    parts.Add(filter.Substring(start, i - start));
                    start = i + separator.Length;
                    i = start - 1;
                }
            }
            parts.Add(filter.Substring(start));
            return parts;
        }

        private static bool Matches(RDOMail item, string term)
        {
            Match match = Regex.Match(term.Trim(), @"^\[(\w+)\]\s*(<=|>=|<>|=|<|>|LIKE)\s*'([^']*)'$", RegexOptions.IgnoreCase);
            if (!match.Success)
                throw new System.Runtime.InteropServices.COMException("Unsupported restriction: " + term, unchecked((int)0x80070057));
            object value = item.GetProperty(match.Groups[1].Value);
            string text = match.Groups[3].Value;
            if (match.Groups[2].Value.Equals("LIKE", StringComparison.OrdinalIgnoreCase))
                return value != null && Regex.IsMatch(Convert.ToString(value, CultureInfo.InvariantCulture), "^" + Regex.Escape(text).Replace("%", ".*") + "$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            int comparison;
            if (value is DateTime date && DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime limit))
                comparison = date.CompareTo(limit);
            else if (value is bool flag && bool.TryParse(text, out bool wanted))
                comparison = flag.CompareTo(wanted);
            else if (value == null)
                return match.Groups[2].Value == "<>";
            else
                comparison = string.Compare(Convert.ToString(value, CultureInfo.InvariantCulture), text, StringComparison.OrdinalIgnoreCase);
            switch (match.Groups[2].Value)
            {
                case "=": return comparison == 0;
                case "<>": return comparison != 0;
                case "<": return comparison < 0;
                case "<=": return comparison <= 0;
                case ">": return comparison > 0;
                default: return comparison >= 0;
            }
        }

        /// <summary>
        /// Orders the items by a property, ascending.
        /// </summary>
        public void Sort(string Columns, object Descending = null)
        {
            List<RDOMail> list = List;
            string column = Columns.Trim('[', ']', ' ');
            _selection = list.OrderBy(i => i.GetProperty(column) as IComparable).ToList();
            if (Descending is bool descending && descending)
                _selection.Reverse();
        }

        public IEnumerator GetEnumerator()
        {
            return List.GetEnumerator();
        }
    }

    /// <summary>
    /// A table over a folder's items that answers "SELECT column, ... FROM Folder".
    /// </summary>
    public class MAPITable
    {
        private readonly RDOItems _items;

        internal MAPITable(RDOItems items)
        {
            _items = items;
        }

        public string Columns { get; set; }

        public void Sort(string Columns, object Descending = null)
        {
            _items.Sort(Columns, Descending);
        }

        public object ExecSQL(string SQL)
        {
            Match match = Regex.Match(SQL, @"^\s*select\s+(.+?)\s+from\s+\w+\s*$", RegexOptions.IgnoreCase);
            if (!match.Success)
                throw new System.Runtime.InteropServices.COMException("Unsupported SQL: " + SQL, unchecked((int)0x80070057));
            List<string> columns = match.Groups[1].Value.Split(',').Select(c => c.Trim()).ToList();
            List<object[]> rows = _items.List.Select(item => columns.Select(item.GetProperty).ToArray()).ToList();
            return new ADODB.Recordset(rows);
        }
    }
}
