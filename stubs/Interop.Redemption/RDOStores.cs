// Plain stand-in of Outlook's MAPI (Redemption) for this machine, written from the project's callers:
// the stores of the logged-on profile and their settings, kept in stores\<id>\store.json.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Redemption
{
    public class RDOStores : IEnumerable
    {
        private readonly RDOSession _session;

        internal RDOStores(RDOSession session)
        {
            _session = session;
        }

        private List<RDOStore> List => _session.Profile.Stores().Select(s => RDOStore.Create(s, _session)).ToList();

        public int Count => List.Count;

        /// <summary>
        /// The store at a 1-based index.
        /// </summary>
        public RDOStore Item(object Index)
        {
            return List[Convert.ToInt32(Index) - 1];
        }

        [System.Runtime.CompilerServices.IndexerName("ItemAt")]
        public RDOStore this[object Index] => Item(Index);

        /// <summary>
        /// The Exchange mailbox of the profile, else its first store.
        /// </summary>
        public RDOStore DefaultStore => List.FirstOrDefault() ?? throw OutlookData.NotFound("Default store");

        /// <summary>
        /// Adds the PST file at the path to the profile, reopening its store when it was added before.
        /// </summary>
        public RDOPstStore AddPSTStore(string Path, object Format = null, object DisplayName = null)
        {
            StoreData store = OutlookData.AllStores().FirstOrDefault(s => string.Equals(s.PstPath, Path, StringComparison.OrdinalIgnoreCase));
            if (store == null)
            {
                string name = DisplayName as string ?? System.IO.Path.GetFileNameWithoutExtension(Path);
                store = OutlookData.CreateStore(name, Convert.ToInt32(Format ?? 1) == 1 ? TxStoreKind.skPstUnicode : TxStoreKind.skPstAnsi);
                store.PstPath = Path;
                store.Save();
            }
            ProfileData profile = _session.Profile;
            if (!profile.Services.Any(s => s.StoreId == store.Id))
            {
                profile.Services.Add(new ServiceData { ServiceName = "MSUPST MS", DisplayName = store.Name, StoreId = store.Id });
                profile.Save();
            }
            return (RDOPstStore)RDOStore.Create(store, _session);
        }

        /// <summary>
        /// Opens another user's Exchange mailbox (named by its display name or address) in the profile.
        /// </summary>
        public RDOStore AddDelegateExchangeMailBoxStore(string NameOrAddress)
        {
            StoreData store = OutlookData.AllStores().FirstOrDefault(s => s.Kind == TxStoreKind.skPrimaryExchangeMailbox && string.Equals(s.Name, NameOrAddress, StringComparison.OrdinalIgnoreCase))
                ?? throw OutlookData.NotFound("Mailbox " + NameOrAddress);
            ProfileData profile = _session.Profile;
            profile.Services.Add(new ServiceData { ServiceName = "MSEMS", DisplayName = store.Name, StoreId = store.Id, Section = { ["Delegate"] = true } });
            profile.Save();
            return RDOStore.Create(store, _session);
        }

        public IEnumerator GetEnumerator()
        {
            return List.GetEnumerator();
        }
    }

    public class RDOStore
    {
        internal StoreData Data;
        internal readonly RDOSession Session;

        internal RDOStore(StoreData data, RDOSession session)
        {
            Data = data;
            Session = session;
        }

        internal static RDOStore Create(StoreData data, RDOSession session)
        {
            switch (data.Kind)
            {
                case TxStoreKind.skPstAnsi:
                case TxStoreKind.skPstUnicode:
                    return new RDOPstStore(data, session);
                case TxStoreKind.skPrimaryExchangeMailbox:
                case TxStoreKind.skDelegateExchangeMailbox:
                    return new RDOExchangeMailboxStore(data, session);
                case TxStoreKind.skPublicFolders:
                    return new RDOExchangePublicFoldersStore(data, session);
                default:
                    return new RDOStore(data, session);
            }
        }

        public string Name => Data.Name;

        public string EntryID => Data.Id;

        /// <summary>
        /// A delegate mailbox opened in another user's profile is a delegate store there.
        /// </summary>
        public TxStoreKind StoreKind
        {
            get
            {
                if (Data.Kind == TxStoreKind.skPrimaryExchangeMailbox && Session != null
                    && Session.Profile.Services.Any(s => s.StoreId == Data.Id && s.Section.ContainsKey("Delegate")))
                    return TxStoreKind.skDelegateExchangeMailbox;
                return Data.Kind;
            }
        }

        public RDOFolder RootFolder => new RDOFolder2(this, Data.FoldersPath);

        public RDOFolder IPMRootFolder => new RDOFolder2(this, Path.Combine(Data.FoldersPath, OutlookData.IpmSubtree));

        public RDOFolder GetDefaultFolder(rdoDefaultFolders FolderType)
        {
            string ipm = Path.Combine(Data.FoldersPath, OutlookData.IpmSubtree);
            string path = Directory.Exists(ipm)
                ? Directory.GetDirectories(ipm).FirstOrDefault(d => OutlookData.ReadFolder(d).DefaultFolder == FolderType)
                : null;
            return path == null ? throw OutlookData.NotFound("Default folder " + FolderType) : new RDOFolder2(this, path);
        }

        /// <summary>
        /// The account of the profile's service that opens this store, or null.
        /// </summary>
        public RDOAccount StoreAccount
        {
            get
            {
                if (Session == null)
                    return null;
                ProfileData profile = Session.Profile;
                int index = profile.Services.FindIndex(s => s.StoreId == Data.Id);
                return index < 0 ? null : RDOAccount.Create(Session, profile, index);
            }
        }

        /// <summary>
        /// Takes the store out of the session's profile.
        /// </summary>
        public void Remove()
        {
            ProfileData profile = Session.Profile;
            profile.Services.RemoveAll(s => s.StoreId == Data.Id);
            profile.Save();
        }

        public RDOCategories Categories => new RDOCategories(Data);

        public RDOQuickSteps QuickSteps => new RDOQuickSteps(Data);

        public RDOSearches Searches => new RDOSearches(Data);

        public void Save()
        {
            Data.Save();
        }
    }

    public interface IRDOPstStore
    {
        string PstPath { get; }
    }

    public class RDOPstStore : RDOStore, IRDOPstStore
    {
        internal RDOPstStore(StoreData data, RDOSession session)
            : base(data, session)
        {
        }

        public string PstPath => Data.PstPath;
    }

    public class RDOExchangeStore : RDOStore
    {
        internal RDOExchangeStore(StoreData data, RDOSession session)
            : base(data, session)
        {
        }

        public string ServerDN => Data.ServerDN;
    }

    public class RDOExchangePublicFoldersStore : RDOExchangeStore
    {
        internal RDOExchangePublicFoldersStore(StoreData data, RDOSession session)
            : base(data, session)
        {
        }
    }

    public class RDOExchangeMailboxStore : RDOExchangeStore
    {
        internal RDOExchangeMailboxStore(StoreData data, RDOSession session)
            : base(data, session)
        {
        }

        public string OstPath => Data.OstPath;

        public bool IsCached
        {
            get { return Data.IsCached; }
            set
            {
                Data.IsCached = value;
                Data.Save();
            }
        }

        public new RDOSession Session => base.Session;

        public RDOJunkEmailOptions JunkEmailOptions => new RDOJunkEmailOptions(Data);

        public RDOCalendarOptions CalendarOptions => new RDOCalendarOptions(Data);

        public RDOOutOfOfficeAssistant OutOfOfficeAssistant => new RDOOutOfOfficeAssistant(Data);
    }

    /// <summary>
    /// Settings kept in a store's store.json under one dictionary; each change is written at once.
    /// </summary>
    public abstract class RDOStoreOptions
    {
        internal readonly StoreData Data;
        private readonly Dictionary<string, object> _values;

        internal RDOStoreOptions(StoreData data, Dictionary<string, object> values)
        {
            Data = data;
            _values = values;
        }

        internal T Get<T>(string name)
        {
            return _values.TryGetValue(name, out object value) && value != null ? (T)Convert.ChangeType(value, typeof(T)) : default(T);
        }

        internal void Set(string name, object value)
        {
            _values[name] = value;
            Data.Save();
        }

        internal Strings List(string name)
        {
            if (!_values.TryGetValue(name, out object value) || !(value is List<string>))
            {
                List<string> list = value is Newtonsoft.Json.Linq.JArray array ? array.ToObject<List<string>>() : new List<string>();
                _values[name] = list;
            }
            return new Strings((List<string>)_values[name], Data);
        }

        public void Save()
        {
            Data.Save();
        }
    }

    public class RDOJunkEmailOptions : RDOStoreOptions
    {
        internal RDOJunkEmailOptions(StoreData data)
            : base(data, data.JunkEmailOptions)
        {
        }

        public bool AddRecipientsToSafeSendersList { get => Get<bool>(nameof(AddRecipientsToSafeSendersList)); set => Set(nameof(AddRecipientsToSafeSendersList), value); }

        public bool IncludeContacts { get => Get<bool>(nameof(IncludeContacts)); set => Set(nameof(IncludeContacts), value); }

        public bool PermanentlyDelete { get => Get<bool>(nameof(PermanentlyDelete)); set => Set(nameof(PermanentlyDelete), value); }

        public bool PhishingEnableLinks { get => Get<bool>(nameof(PhishingEnableLinks)); set => Set(nameof(PhishingEnableLinks), value); }

        public bool PostmarkOutgoingMail { get => Get<bool>(nameof(PostmarkOutgoingMail)); set => Set(nameof(PostmarkOutgoingMail), value); }

        public int FilteringLevel { get => Get<int>(nameof(FilteringLevel)); set => Set(nameof(FilteringLevel), value); }

        public Strings BlockedSenders => List(nameof(BlockedSenders));

        public Strings BlockedDomains => List(nameof(BlockedDomains));

        public Strings BlockedEncodings => List(nameof(BlockedEncodings));

        public Strings TrustedSenders => List(nameof(TrustedSenders));

        public Strings TrustedContacts => List(nameof(TrustedContacts));

        public Strings TrustedRecipients => List(nameof(TrustedRecipients));
    }

    public class RDOCalendarOptions : RDOStoreOptions
    {
        internal RDOCalendarOptions(StoreData data)
            : base(data, data.CalendarOptions)
        {
        }

        public bool AutoAccept { get => Get<bool>(nameof(AutoAccept)); set => Set(nameof(AutoAccept), value); }

        public bool AutoDeclineConflict { get => Get<bool>(nameof(AutoDeclineConflict)); set => Set(nameof(AutoDeclineConflict), value); }

        public bool AutoDeclineRecurring { get => Get<bool>(nameof(AutoDeclineRecurring)); set => Set(nameof(AutoDeclineRecurring), value); }

        public int PublishMonths { get => Get<int>(nameof(PublishMonths)); set => Set(nameof(PublishMonths), value); }
    }

    public class RDOOutOfOfficeAssistant
    {
        private readonly StoreData _data;

        internal RDOOutOfOfficeAssistant(StoreData data)
        {
            _data = data;
        }

        public bool OutOfOffice
        {
            get { return _data.OutOfOffice; }
            set
            {
                _data.OutOfOffice = value;
                _data.Save();
            }
        }

        public string OutOfOfficeText
        {
            get { return _data.OutOfOfficeText; }
            set
            {
                _data.OutOfOfficeText = value;
                _data.Save();
            }
        }
    }

    /// <summary>
    /// A 1-based list of strings (junk mail senders, domains ...).
    /// </summary>
    public class Strings
    {
        private readonly List<string> _list;
        private readonly StoreData _data;

        internal Strings(List<string> list, StoreData data)
        {
            _list = list;
            _data = data;
        }

        public int Count => _list.Count;

        public string Item(int Index)
        {
            return _list[Index - 1];
        }

        public void Add(string Value)
        {
            _list.Add(Value);
            _data.Save();
        }
    }

    public class RDOCategories : IEnumerable
    {
        private readonly StoreData _data;

        internal RDOCategories(StoreData data)
        {
            _data = data;
        }

        public RDOCategory Add(string Name, object Color = null, object ShortcutKey = null)
        {
            if (_data.Categories.Any(c => string.Equals(c.Name, Name, StringComparison.OrdinalIgnoreCase)))
                throw new System.Runtime.InteropServices.COMException("The category " + Name + " already exists", unchecked((int)0x80040604));
            CategoryData category = new CategoryData
            {
                Name = Name,
                Color = Color == null ? rdoCategoryColor.olCategoryColorNone : (rdoCategoryColor)Convert.ToInt32(Color),
                ShortcutKey = ShortcutKey == null ? rdoCategoryShortcutKey.olCategoryShortcutKeyNone : (rdoCategoryShortcutKey)Convert.ToInt32(ShortcutKey)
            };
            _data.Categories.Add(category);
            _data.Save();
            return new RDOCategory(category);
        }

        public RDOCategory DefaultCategory
        {
            get
            {
                CategoryData category = _data.Categories.FirstOrDefault(c => c.Name == _data.DefaultCategory);
                return category == null ? null : new RDOCategory(category);
            }
            set
            {
                _data.DefaultCategory = value?.Name;
                _data.Save();
            }
        }

        public IEnumerator GetEnumerator()
        {
            return _data.Categories.Select(c => new RDOCategory(c)).ToList().GetEnumerator();
        }
    }

    public class RDOCategory
    {
        private readonly CategoryData _data;

        internal RDOCategory(CategoryData data)
        {
            _data = data;
        }

        public string Name => _data.Name;

        public rdoCategoryColor Color => _data.Color;

        public rdoCategoryShortcutKey ShortcutKey => _data.ShortcutKey;
    }

    public class RDOQuickSteps : IEnumerable
    {
        private readonly StoreData _data;

        internal RDOQuickSteps(StoreData data)
        {
            _data = data;
        }

        /// <summary>
        /// A new quick step, kept once it is saved.
        /// </summary>
        public RDOQuickStep Add(string Name)
        {
            return new RDOQuickStep(new QuickStepData { Name = Name, Ordinal = _data.QuickSteps.Count + 1 }, _data);
        }

        public IEnumerator GetEnumerator()
        {
            return _data.QuickSteps.Select(q => new RDOQuickStep(q, _data)).ToList().GetEnumerator();
        }
    }

    public class RDOQuickStep
    {
        private readonly QuickStepData _step;
        private readonly StoreData _data;

        internal RDOQuickStep(QuickStepData step, StoreData data)
        {
            _step = step;
            _data = data;
        }

        public string Name => _step.Name;

        public bool Builtin => _step.Builtin;

        public string AsXML { get => _step.AsXML; set => _step.AsXML = value; }

        public int Icon { get => _step.Icon; set => _step.Icon = value; }

        public int Ordinal { get => _step.Ordinal; set => _step.Ordinal = value; }

        public string Tooltip { get => _step.Tooltip; set => _step.Tooltip = value; }

        public void Save()
        {
            if (!_data.QuickSteps.Contains(_step))
                _data.QuickSteps.Add(_step);
            _data.Save();
        }
    }

    public class RDOSearches : IEnumerable
    {
        private readonly StoreData _data;

        internal RDOSearches(StoreData data)
        {
            _data = data;
        }

        public IEnumerator GetEnumerator()
        {
            return _data.Searches.Select(s => new RDOSearch()).ToList().GetEnumerator();
        }
    }

    public class RDOSearch
    {
        internal RDOSearch()
        {
        }
    }
}
