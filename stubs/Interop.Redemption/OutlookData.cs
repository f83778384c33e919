// Plain stand-in of Outlook's MAPI (Redemption) for this machine, written from the project's callers.
// Outlook's profiles and message stores are kept as files under one folder, named by the environment
// variable OUTLOOK_STANDIN_ROOT (else %LOCALAPPDATA%\OutlookStandIn):
//   profiles\<name>\profile.json  a profile: its default flag, global section and services; a service
//                                 (MSEMS, MSUPST MS, MSPST MS, POP3, IMAP, HTTP, LDAP, EAS) holds its
//                                 section, its providers and the id of the store it opens
//   stores\<id>\store.json        a store: name, kind, paths and settings (categories, quick steps,
//                                 searches, junk mail, calendar and out-of-office options, nicknames)
//   stores\<id>\folders\          its folder tree, one directory a folder ("Top of Information Store"
//                                 is the IPM subtree); folder.json holds a folder's class and default
//                                 folder number, each item is one <entry id>.json file of its
//                                 properties (MessageClass, Subject, Body, ...), associated items sit
//                                 under .hidden
//   addressbook.json              the address book's entries (Name, Address, SMTPAddress, Type, Alias)
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Newtonsoft.Json;

[assembly: InternalsVisibleTo("Interop.ProfMan")]
[assembly: InternalsVisibleTo("Microsoft.Office.Interop.Outlook")]

namespace Redemption
{
    internal static class OutlookData
    {
        internal const string RootVariable = "OUTLOOK_STANDIN_ROOT";
        internal const string IpmSubtree = "Top of Information Store";
        internal const string HiddenFolder = ".hidden";
        internal const string FolderFile = "folder.json";
        internal const int MAPI_E_NOT_FOUND = unchecked((int)0x8004010F);
        internal const int MAPI_E_LOGON_FAILED = unchecked((int)0x80040111);

        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            Formatting = Formatting.Indented,
            Converters = { new Newtonsoft.Json.Converters.StringEnumConverter() }
        };

        /// <summary>
        /// The default folders a new store gets under its IPM subtree, with their item classes.
        /// </summary>
        internal static readonly Dictionary<rdoDefaultFolders, Tuple<string, string>> DefaultFolders = new Dictionary<rdoDefaultFolders, Tuple<string, string>>
        {
            { rdoDefaultFolders.olFolderInbox, Tuple.Create("Inbox", "IPM.Note") },
            { rdoDefaultFolders.olFolderSentMail, Tuple.Create("Sent Items", "IPM.Note") },
            { rdoDefaultFolders.olFolderDeletedItems, Tuple.Create("Deleted Items", "IPM.Note") },
            { rdoDefaultFolders.olFolderCalendar, Tuple.Create("Calendar", "IPM.Appointment") },
            { rdoDefaultFolders.olFolderContacts, Tuple.Create("Contacts", "IPM.Contact") },
            { rdoDefaultFolders.olFolderTasks, Tuple.Create("Tasks", "IPM.Task") },
            { rdoDefaultFolders.olFolderNotes, Tuple.Create("Notes", "IPM.StickyNote") },
            { rdoDefaultFolders.olFolderJournal, Tuple.Create("Journal", "IPM.Activity") }
        };

        internal static string Root
        {
            get
            {
                string root = Environment.GetEnvironmentVariable(RootVariable);
                return string.IsNullOrEmpty(root)
                    ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "OutlookStandIn")
                    : root;
            }
        }

        internal static string ProfilesFolder => Path.Combine(Root, "profiles");

        internal static string StoresFolder => Path.Combine(Root, "stores");

        internal static T Read<T>(string path) where T : class
        {
            return File.Exists(path) ? JsonConvert.DeserializeObject<T>(File.ReadAllText(path), Settings) : null;
        }

        internal static void Write(string path, object value)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, JsonConvert.SerializeObject(value, Settings));
            lock (Loaded)
            {
                if (Loaded.ContainsKey(path))
                    Loaded[path] = Tuple.Create(File.GetLastWriteTimeUtc(path), value);
            }
        }

        private static readonly Dictionary<string, Tuple<DateTime, object>> Loaded = new Dictionary<string, Tuple<DateTime, object>>();

        /// <summary>
        /// Profiles and stores are read once and shared by the objects that show them, so that one
        /// object's save keeps another's changes; a file changed by someone else is read again.
        /// </summary>
        private static T ReadShared<T>(string path) where T : class
        {
            if (!File.Exists(path))
                return null;
            lock (Loaded)
            {
                DateTime written = File.GetLastWriteTimeUtc(path);
                if (!Loaded.TryGetValue(path, out Tuple<DateTime, object> loaded) || loaded.Item1 != written)
                {
                    loaded = Tuple.Create(written, (object)Read<T>(path));
                    Loaded[path] = loaded;
                }
                return (T)loaded.Item2;
            }
        }

        /// <summary>
        /// JSON gives whole numbers back as long; MAPI's PT_LONG values are read as int.
        /// </summary>
        internal static object FromJson(object value)
        {
            if (value is long l && l >= int.MinValue && l <= int.MaxValue)
                return (int)l;
            return value;
        }

        /// <summary>
        /// The key of a MAPI property in a profile section: a tag as "0x" and 8 hex digits, else the name.
        /// </summary>
        internal static string PropertyKey(object name)
        {
            return name is int tag ? "0x" + tag.ToString("X8") : Convert.ToString(name);
        }

        internal static COMException NotFound(string what)
        {
            return new COMException(what + " was not found", MAPI_E_NOT_FOUND);
        }

        internal static List<string> ProfileNames()
        {
            if (!Directory.Exists(ProfilesFolder))
                return new List<string>();
            return Directory.GetDirectories(ProfilesFolder)
                .Where(d => File.Exists(Path.Combine(d, "profile.json")))
                .Select(Path.GetFileName)
                .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        internal static ProfileData LoadProfile(string name)
        {
            if (string.IsNullOrEmpty(name))
                return null;
            ProfileData profile = ReadShared<ProfileData>(Path.Combine(ProfilesFolder, name, "profile.json"));
            if (profile != null)
                profile.Name = name;
            return profile;
        }

        internal static string DefaultProfileName
        {
            get { return ProfileNames().Select(LoadProfile).Where(p => p.Default).Select(p => p.Name).FirstOrDefault(); }
        }

        internal static ProfileData AddProfile(string name)
        {
            if (LoadProfile(name) != null)
                throw new ArgumentException("The profile " + name + " already exists", nameof(name));
            ProfileData profile = new ProfileData { Name = name };
            profile.Save();
            return LoadProfile(name);
        }

        internal static void SetDefaultProfile(string name)
        {
            foreach (ProfileData profile in ProfileNames().Select(LoadProfile))
            {
                bool isDefault = string.Equals(profile.Name, name, StringComparison.OrdinalIgnoreCase);
                if (profile.Default != isDefault)
                {
                    profile.Default = isDefault;
                    profile.Save();
                }
            }
        }

        internal static void DeleteProfile(string name)
        {
            Directory.Delete(Path.Combine(ProfilesFolder, name), true);
        }

        /// <summary>
        /// Makes a new store with its IPM subtree and default folders.
        /// </summary>
        internal static StoreData CreateStore(string name, TxStoreKind kind)
        {
            StoreData store = new StoreData { Id = Guid.NewGuid().ToString("N").ToUpperInvariant(), Name = name, Kind = kind };
            store.Save();
            store = LoadStore(store.Id);
            string ipm = Path.Combine(store.FoldersPath, IpmSubtree);
            WriteFolder(ipm, new FolderData());
            foreach (var folder in DefaultFolders)
                WriteFolder(Path.Combine(ipm, folder.Value.Item1), new FolderData { DefaultMessageClass = folder.Value.Item2, DefaultFolder = folder.Key });
            return store;
        }

        internal static StoreData LoadStore(string id)
        {
            StoreData store = ReadShared<StoreData>(Path.Combine(StoresFolder, id ?? string.Empty, "store.json"));
            if (store != null)
                store.Id = id;
            return store;
        }

        internal static IEnumerable<StoreData> AllStores()
        {
            if (!Directory.Exists(StoresFolder))
                return Enumerable.Empty<StoreData>();
            return Directory.GetDirectories(StoresFolder).Select(d => LoadStore(Path.GetFileName(d))).Where(s => s != null);
        }

        internal static FolderData ReadFolder(string path)
        {
            return Read<FolderData>(Path.Combine(path, FolderFile)) ?? new FolderData();
        }

        internal static void WriteFolder(string path, FolderData folder)
        {
            Write(Path.Combine(path, FolderFile), folder);
        }

        internal static List<AddressEntryData> AddressBook()
        {
            return Read<List<AddressEntryData>>(Path.Combine(Root, "addressbook.json")) ?? new List<AddressEntryData>();
        }
    }

    internal class ProfileData
    {
        [JsonIgnore]
        public string Name;
        public bool Default;
        public Dictionary<string, object> GlobalSection = new Dictionary<string, object>();
        public List<ServiceData> Services = new List<ServiceData>();

        public void Save()
        {
            OutlookData.Write(Path.Combine(OutlookData.ProfilesFolder, Name, "profile.json"), this);
        }

        /// <summary>
        /// The stores the profile opens, the Exchange mailbox first.
        /// </summary>
        public List<StoreData> Stores()
        {
            return Services.Where(s => s.StoreId != null)
                .OrderBy(s => s.ServiceName == "MSEMS" ? 0 : 1)
                .Select(s => OutlookData.LoadStore(s.StoreId))
                .Where(s => s != null)
                .ToList();
        }
    }

    internal class ServiceData
    {
        public string ServiceName;
        public string DisplayName;
        public string StoreId;
        public Dictionary<string, object> Section = new Dictionary<string, object>();
        public List<ProviderData> Providers = new List<ProviderData>();
    }

    internal class ProviderData
    {
        public int ResourceType;
        public string DisplayName;
        public Dictionary<string, object> Section = new Dictionary<string, object>();
    }

    internal class StoreData
    {
        [JsonIgnore]
        public string Id;
        public string Name;
        public TxStoreKind Kind;
        public string PstPath;
        public string OstPath;
        public bool IsCached;
        public string ServerDN;
        public List<CategoryData> Categories = new List<CategoryData>();
        public string DefaultCategory;
        public List<QuickStepData> QuickSteps = new List<QuickStepData>();
        public List<SearchData> Searches = new List<SearchData>();
        public Dictionary<string, object> JunkEmailOptions = new Dictionary<string, object>();
        public Dictionary<string, object> CalendarOptions = new Dictionary<string, object>();
        public bool OutOfOffice;
        public string OutOfOfficeText;
        public List<NicknameData> Nicknames = new List<NicknameData>();

        [JsonIgnore]
        public string FoldersPath => Path.Combine(OutlookData.StoresFolder, Id, "folders");

        public void Save()
        {
            OutlookData.Write(Path.Combine(OutlookData.StoresFolder, Id, "store.json"), this);
        }
    }

    internal class FolderData
    {
        public string DefaultMessageClass = "IPM.Note";
        public rdoDefaultFolders? DefaultFolder;
        public rdoFolderKind FolderKind = rdoFolderKind.fkGeneric;
        public string Description;
    }

    internal class CategoryData
    {
        public string Name;
        public rdoCategoryColor Color;
        public rdoCategoryShortcutKey ShortcutKey;
    }

    internal class QuickStepData
    {
        public string Name;
        public string AsXML;
        public bool Builtin;
        public int Icon;
        public int Ordinal;
        public string Tooltip;
    }

    internal class SearchData
    {
        public string Name;
    }

    internal class NicknameData
    {
        public string Name;
        public string DisplayAs;
        public string Address;
        public string AddressType = "SMTP";
        public string SMTPAddress;
    }

    internal class AddressEntryData
    {
        public string Name;
        public string Address;
        public string SMTPAddress;
        public string Type = "SMTP";
        public string Alias;
        public List<string> Members = new List<string>();
        public Dictionary<string, object> Properties = new Dictionary<string, object>();

        /// <summary>
        /// An address entry's id is its address.
        /// </summary>
        [JsonIgnore]
        public string EntryID => Address ?? SMTPAddress;
    }
}
