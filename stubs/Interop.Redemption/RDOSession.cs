// Plain stand-in of Outlook's MAPI (Redemption) for this machine, written from the project's callers:
// the session, its logon to a profile kept under OutlookData's folder, and the profile list.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Redemption
{
    public interface IRDOSession
    {
        void Logon(object ProfileName = null, object Password = null, object ShowDialog = null, object NewSession = null, object ParentWindowHandle = null, object NoMail = null);

        RDOAddressEntry GetAddressEntryFromID(string EntryID, object Flags = null);
    }

    /// <summary>
    /// Creates sessions, as Redemption's loader does without the registry.
    /// </summary>
    public static class RedemptionLoader
    {
        public static RDOSession new_RDOSession()
        {
            return new RDOSession();
        }
    }

    /// <summary>
    /// The object Outlook's NameSpace.MAPIOBJECT hands out: the profile Outlook is logged on to.
    /// </summary>
    internal class MapiSessionObject
    {
        internal string ProfileName;
    }

    [Guid("29AB7A12-B531-450E-8F7A-EA94C2F3C05F")]
    [ProgId("Redemption.RDOSession")]
    public class RDOSession : IRDOSession
    {
        private string _profileName;

        public bool MAPITimeoutShort { get; set; } = true;

        /// <summary>
        /// The version of Outlook this stand-in plays (16.0, Outlook 2016 and later).
        /// </summary>
        public string OutlookVersion => "16.0.0.0";

        public void Logon(object ProfileName = null, object Password = null, object ShowDialog = null, object NewSession = null, object ParentWindowHandle = null, object NoMail = null)
        {
            string name = ProfileName as string;
            if (string.IsNullOrEmpty(name))
                name = OutlookData.DefaultProfileName;
            ProfileData profile = OutlookData.LoadProfile(name);
            if (profile == null)
                throw new COMException("Logon failed: profile '" + name + "' was not found", OutlookData.MAPI_E_LOGON_FAILED);
            _profileName = profile.Name;
        }

        public void Logon(string Profile, object ShowDialog, object NewSession, object ParentWindow, object DownloadNewMail, object LogonUI)
        {
            Logon(ProfileName: Profile);
        }

        /// <summary>
        /// Logs on to the profile whose Exchange service serves the given mailbox.
        /// </summary>
        public void LogonExchangeMailbox(string User, string ServerName)
        {
            foreach (string name in OutlookData.ProfileNames())
            {
                ProfileData profile = OutlookData.LoadProfile(name);
                if (profile.Services.Any(s => s.ServiceName == "MSEMS" && (string.Equals(s.DisplayName, User, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(s.Section.TryGetValue("0x3001001F", out object mailbox) ? mailbox as string : null, User, StringComparison.OrdinalIgnoreCase))))
                {
                    _profileName = name;
                    return;
                }
            }
            throw new COMException("Logon failed: no Exchange mailbox for '" + User + "'", OutlookData.MAPI_E_LOGON_FAILED);
        }

        public void Logoff()
        {
            _profileName = null;
        }

        public string ProfileName => Profile.Name;

        /// <summary>
        /// Set from Outlook's NameSpace.MAPIOBJECT, the session shares Outlook's logon.
        /// </summary>
        public object MAPIOBJECT
        {
            get { return _profileName == null ? null : new MapiSessionObject { ProfileName = _profileName }; }
            set
            {
                if (!(value is MapiSessionObject mapiSession))
                    throw new COMException("Not a MAPI session object", unchecked((int)0x80004002));
                _profileName = mapiSession.ProfileName;
            }
        }

        public RDOProfiles Profiles => new RDOProfiles();

        public RDOStores Stores => new RDOStores(this);

        public RDOAccounts Accounts => new RDOAccounts(this);

        public RDOAddressBook AddressBook => new RDOAddressBook();

        public RDOCredentials Credentials => new RDOCredentials();

        public rdoExchangeConnectionMode ExchangeConnectionMode
        {
            get
            {
                StoreData mailbox = Profile.Stores().FirstOrDefault(s => s.Kind == TxStoreKind.skPrimaryExchangeMailbox);
                if (mailbox == null)
                    return rdoExchangeConnectionMode.olNoExchange;
                return mailbox.IsCached ? rdoExchangeConnectionMode.olCachedConnectedFull : rdoExchangeConnectionMode.olOnline;
            }
        }

        public RDOJunkEmailOptions JunkEmailOptions => new RDOJunkEmailOptions(Stores.DefaultStore.Data);

        public RDOFolder GetDefaultFolder(rdoDefaultFolders FolderType)
        {
            return Stores.DefaultStore.GetDefaultFolder(FolderType);
        }

        public RDOAddressEntry GetAddressEntryFromID(string EntryID, object Flags = null)
        {
            return AddressBook.Entries().FirstOrDefault(e => e.EntryID == EntryID) ?? throw OutlookData.NotFound("Address entry " + EntryID);
        }

        /// <summary>
        /// The nicknames (autocomplete list) of the given store, or of the default store when a
        /// profile name or nothing is given.
        /// </summary>
        public RDONicknames GetNicknames(object Store = null)
        {
            RDOStore store = Store as RDOStore ?? Stores.DefaultStore;
            return new RDONicknames(store.Data);
        }

        internal ProfileData Profile
        {
            get
            {
                if (_profileName == null)
                    throw new COMException("The session is not logged on", unchecked((int)0x80040102));
                return OutlookData.LoadProfile(_profileName) ?? throw OutlookData.NotFound("Profile " + _profileName);
            }
        }
    }

    public class RDOProfiles
    {
        private readonly List<string> _names = OutlookData.ProfileNames();

        public int Count => _names.Count;

        public string DefaultProfileName => OutlookData.DefaultProfileName ?? throw OutlookData.NotFound("Default profile");

        /// <summary>
        /// The name of the profile at a 1-based index.
        /// </summary>
        public string Item(object Index)
        {
            return _names[Convert.ToInt32(Index) - 1];
        }
    }

    /// <summary>
    /// Credentials saved for the servers the profiles connect to (credentials.json: target and user).
    /// </summary>
    public class RDOCredentials
    {
        public void Add(string TargetName, string UserName, string Password, object Persist = null, object CredentialType = null)
        {
            string path = Path.Combine(OutlookData.Root, "credentials.json");
            Dictionary<string, string> credentials = OutlookData.Read<Dictionary<string, string>>(path) ?? new Dictionary<string, string>();
            credentials[TargetName] = UserName;
            OutlookData.Write(path, credentials);
        }
    }
}
