// Plain stand-in of Outlook's MAPI (Redemption) for this machine, written from the project's callers:
// accounts, one for each service of the logged-on profile, their settings kept in the service's section.
using System;
using System.Collections;
using System.Linq;

namespace Redemption
{
    public interface IRDOAccount
    {
        dynamic this[object Name] { get; set; }
    }

    public class RDOAccounts : IEnumerable
    {
        private readonly RDOSession _session;
        private readonly ProfileData _profile;

        internal RDOAccounts(RDOSession session)
        {
            _session = session;
            _profile = session.Profile;
        }

        public int Count => _profile.Services.Count;

        /// <summary>
        /// The account at a 1-based index.
        /// </summary>
        public RDOAccount Item(object Index)
        {
            return RDOAccount.Create(_session, _profile, Convert.ToInt32(Index) - 1);
        }

        [System.Runtime.CompilerServices.IndexerName("ItemAt")]
        public RDOAccount this[object Index] => Item(Index);

        public IEnumerator GetEnumerator()
        {
            return Enumerable.Range(0, Count).Select(i => RDOAccount.Create(_session, _profile, i)).ToList().GetEnumerator();
        }
    }

    public class RDOAccount : IRDOAccount
    {
        internal readonly RDOSession Session;
        internal readonly ProfileData Profile;
        internal readonly int Index;

        internal RDOAccount(RDOSession session, ProfileData profile, int index)
        {
            Session = session;
            Profile = profile;
            Index = index;
        }

        internal static RDOAccount Create(RDOSession session, ProfileData profile, int index)
        {
            switch (profile.Services[index].ServiceName)
            {
                case "MSEMS":
                case "MSUPST MS":
                case "MSPST MS":
                case "EAS":
                    return new RDOAccount(session, profile, index);
                case "POP3":
                    return new RDOPOP3Account(session, profile, index);
                case "IMAP":
                    return new RDOIMAPAccount(session, profile, index);
                case "HTTP":
                    return new RDOHTTPAccount(session, profile, index);
                case "LDAP":
                    return new RDOLDAPAccount(session, profile, index);
                default:
                    return new RDOMAPIAccount(session, profile, index);
            }
        }

        internal ServiceData Service => Profile.Services[Index];

        internal T Get<T>(string name)
        {
            return Service.Section.TryGetValue(name, out object value) && value != null ? (T)Convert.ChangeType(value, typeof(T)) : default(T);
        }

        internal RDOStore StoreOf(string storeId)
        {
            StoreData store = OutlookData.LoadStore(storeId);
            return store == null ? null : RDOStore.Create(store, Session);
        }

        public int ID => Index + 1;

        public string Name => Service.DisplayName;

        public rdoAccountType AccountType
        {
            get
            {
                switch (Service.ServiceName)
                {
                    case "MSEMS": return rdoAccountType.atExchange;
                    case "MSUPST MS":
                    case "MSPST MS": return rdoAccountType.atPST;
                    case "EAS": return rdoAccountType.atEAS;
                    case "POP3": return rdoAccountType.atPOP3;
                    case "IMAP": return rdoAccountType.atIMAP;
                    case "HTTP": return rdoAccountType.atHTTP;
                    case "LDAP": return rdoAccountType.atLDAP;
                    default: return rdoAccountType.atMAPI;
                }
            }
        }

        public string AccountTypeStr => AccountType.ToString().Substring(2);

        /// <summary>
        /// A named setting of the account (a property tag or a name), written by Save.
        /// </summary>
        public dynamic this[object Name]
        {
            get { return Service.Section.TryGetValue(OutlookData.PropertyKey(Name), out object value) ? OutlookData.FromJson(value) : null; }
            set { Service.Section[OutlookData.PropertyKey(Name)] = value; }
        }

        public RDOAccountFields Fields => new RDOAccountFields(this);

        public void Save()
        {
            Profile.Save();
        }
    }

    public class RDOAccountFields
    {
        private readonly RDOAccount _account;

        internal RDOAccountFields(RDOAccount account)
        {
            _account = account;
        }

        public dynamic this[object PropTag]
        {
            get { return _account[PropTag]; }
            set { _account[PropTag] = value; }
        }
    }

    public class RDOPOP3Account : RDOAccount
    {
        internal RDOPOP3Account(RDOSession session, ProfileData profile, int index)
            : base(session, profile, index)
        {
        }

        public string POP3_Server => Get<string>(nameof(POP3_Server));

        public int POP3_Port => Get<int>(nameof(POP3_Port));

        public string POP3_UserName => Get<string>(nameof(POP3_UserName));

        public string SMTPAddress => Get<string>(nameof(SMTPAddress));

        public string SMTP_Server => Get<string>(nameof(SMTP_Server));

        public int SMTP_Port => Get<int>(nameof(SMTP_Port));

        public string UserName => Get<string>(nameof(UserName));

        /// <summary>
        /// The store the account delivers mail to (the service's store).
        /// </summary>
        public RDOStore DeliverToStore => StoreOf(Service.StoreId);
    }

    public class RDOIMAPAccount : RDOAccount
    {
        internal RDOIMAPAccount(RDOSession session, ProfileData profile, int index)
            : base(session, profile, index)
        {
        }

        public string IMAP_Server => Get<string>(nameof(IMAP_Server));

        public int IMAP_Port => Get<int>(nameof(IMAP_Port));

        public string IMAP_UserName => Get<string>(nameof(IMAP_UserName));

        public string IMAP_RootPath => Get<string>(nameof(IMAP_RootPath));

        public string SMTPAddress => Get<string>(nameof(SMTPAddress));

        public string SMTP_Server => Get<string>(nameof(SMTP_Server));

        public int SMTP_Port => Get<int>(nameof(SMTP_Port));

        public string SMTP_UserName => Get<string>(nameof(SMTP_UserName));
    }

    public class RDOHTTPAccount : RDOAccount
    {
        internal RDOHTTPAccount(RDOSession session, ProfileData profile, int index)
            : base(session, profile, index)
        {
        }

        public string LoginName => Get<string>(nameof(LoginName));

        public string Server => Get<string>(nameof(Server));

        public string SMTPAddress => Get<string>(nameof(SMTPAddress));

        public string UserName => Get<string>(nameof(UserName));

        public bool UseSPA => Get<bool>(nameof(UseSPA));

        public RDOStore Store => StoreOf(Service.StoreId);
    }

    public class RDOLDAPAccount : RDOAccount
    {
        internal RDOLDAPAccount(RDOSession session, ProfileData profile, int index)
            : base(session, profile, index)
        {
        }

        public string ServiceName => Service.ServiceName;

        public string ServerName => Get<string>(nameof(ServerName));

        public int Port => Get<int>(nameof(Port));

        public string UserName => Get<string>(nameof(UserName));

        public bool UseSPA => Get<bool>(nameof(UseSPA));
    }

    public class RDOMAPIAccount : RDOAccount
    {
        internal RDOMAPIAccount(RDOSession session, ProfileData profile, int index)
            : base(session, profile, index)
        {
        }
    }
}
