// Plain stand-in of Outlook's MAPI (Redemption) for this machine, written from the project's callers:
// the address book (addressbook.json under OutlookData's folder) and a store's nicknames (autocomplete).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Redemption
{
    public class RDOAddressBook
    {
        internal List<RDOAddressEntry> Entries()
        {
            return OutlookData.AddressBook().Select(e => new RDOAddressEntry(e)).ToList();
        }

        public RDOAddressList GAL => new RDOAddressList(this);

        public RDOAddressList DefaultAddressList => GAL;

        /// <summary>
        /// The entries whose name, alias or address is the given text, or else begins with it.
        /// </summary>
        public RDOAddressEntries ResolveNameEx(string Name)
        {
            List<RDOAddressEntry> entries = Entries();
            Func<string, bool> exact = s => string.Equals(s, Name, StringComparison.OrdinalIgnoreCase);
            List<RDOAddressEntry> found = entries.Where(e => exact(e.Name) || exact(e.Alias) || exact(e.SMTPAddress) || exact(e.Address)).ToList();
            if (found.Count == 0)
                found = entries.Where(e => (e.Name ?? string.Empty).StartsWith(Name, StringComparison.OrdinalIgnoreCase)).ToList();
            return new RDOAddressEntries(found);
        }
    }

    public class RDOAddressList
    {
        private readonly RDOAddressBook _addressBook;

        internal RDOAddressList(RDOAddressBook addressBook)
        {
            _addressBook = addressBook;
        }

        public RDOAddressEntries AddressEntries => new RDOAddressEntries(_addressBook.Entries());

        public RDOAddressEntries ResolveNameEx(string Name)
        {
            return _addressBook.ResolveNameEx(Name);
        }
    }

    public class RDOAddressEntries : IEnumerable
    {
        private readonly List<RDOAddressEntry> _entries;
        private int _next;

        internal RDOAddressEntries(List<RDOAddressEntry> entries)
        {
            _entries = entries;
        }

        public int Count => _entries.Count;

        public RDOAddressEntry Item(object Index)
        {
            return _entries[Convert.ToInt32(Index) - 1];
        }

        public RDOAddressEntry GetFirst()
        {
            _next = 0;
            return GetNext();
        }

        public RDOAddressEntry GetNext()
        {
            return _next < _entries.Count ? _entries[_next++] : null;
        }

        public IEnumerator GetEnumerator()
        {
            return _entries.GetEnumerator();
        }
    }

    public class RDOAddressEntry
    {
        private readonly AddressEntryData _data;

        internal RDOAddressEntry(AddressEntryData data)
        {
            _data = data;
        }

        public string Name => _data.Name;

        public string Address => _data.Address ?? _data.SMTPAddress;

        public string SMTPAddress => _data.SMTPAddress;

        public string Type => _data.Type;

        public string Alias => _data.Alias;

        public string EntryID => _data.EntryID;

        /// <summary>
        /// A further property of the entry by its name (e.g. the proxy addresses' tag URL).
        /// </summary>
        public dynamic this[object Name]
        {
            get
            {
                _data.Properties.TryGetValue(Convert.ToString(Name), out object value);
                return value is Newtonsoft.Json.Linq.JArray array ? array.ToObject<object[]>() : OutlookData.FromJson(value);
            }
        }

        /// <summary>
        /// The members of a distribution list, by their addresses in the address book.
        /// </summary>
        public RDOAddressEntries Members
        {
            get
            {
                List<RDOAddressEntry> book = new RDOAddressBook().Entries();
                return new RDOAddressEntries(_data.Members.Select(m => book.FirstOrDefault(e => e.EntryID == m || e.SMTPAddress == m)).Where(e => e != null).ToList());
            }
        }
    }

    /// <summary>
    /// A store's nicknames; changes are written by Save.
    /// </summary>
    public class RDONicknames : IEnumerable
    {
        private readonly StoreData _data;

        internal RDONicknames(StoreData data)
        {
            _data = data;
        }

        public int Count => _data.Nicknames.Count;

        public RDONickName Item(object Index)
        {
            return new RDONickName(_data.Nicknames[Convert.ToInt32(Index) - 1]);
        }

        [System.Runtime.CompilerServices.IndexerName("ItemAt")]
        public RDONickName this[object Index] => Item(Index);

        /// <summary>
        /// Adds an address entry or an address (text) to the list.
        /// </summary>
        public RDONickName Add(object Value)
        {
            NicknameData nickname;
            if (Value is RDOAddressEntry entry)
                nickname = new NicknameData { Name = entry.Name, DisplayAs = entry.Name, Address = entry.Address, AddressType = entry.Type, SMTPAddress = entry.SMTPAddress };
            else
            {
                string address = Convert.ToString(Value);
                nickname = new NicknameData { Name = address, DisplayAs = address, Address = address, SMTPAddress = address };
            }
            _data.Nicknames.Add(nickname);
            return new RDONickName(nickname);
        }

        public void Remove(object Index)
        {
            _data.Nicknames.RemoveAt(Convert.ToInt32(Index) - 1);
        }

        public void Clear()
        {
            _data.Nicknames.Clear();
        }

        public void Save()
        {
            _data.Save();
        }

        public IEnumerator GetEnumerator()
        {
            return _data.Nicknames.Select(n => new RDONickName(n)).ToList().GetEnumerator();
        }
    }

    public class RDONickName
    {
        private readonly NicknameData _data;

        internal RDONickName(NicknameData data)
        {
            _data = data;
        }

        public string Name => _data.Name;

        public string DisplayAs => _data.DisplayAs;

        public string Address => _data.Address;

        public string AddressType => _data.AddressType;

        public string SMTPAddress => _data.SMTPAddress;

        /// <summary>
        /// The address book's entry for this nickname, or one made from it.
        /// </summary>
        public RDOAddressEntry GetAddressEntry()
        {
            return new RDOAddressBook().Entries().FirstOrDefault(e => string.Equals(e.Address, Address, StringComparison.OrdinalIgnoreCase))
                ?? new RDOAddressEntry(new AddressEntryData { Name = Name, Address = Address, SMTPAddress = SMTPAddress, Type = AddressType });
        }
    }
}
