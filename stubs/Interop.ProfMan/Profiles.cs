// Plain stand-in of Outlook's MAPI profiles (ProfMan) for this machine, written from the project's
// callers. It works on the profiles that the Redemption stand-in keeps as files (profiles\<name>\
// profile.json under OUTLOOK_STANDIN_ROOT); every change is written at once, as MAPI writes the
// profile. An Exchange service (MSEMS) opens the mailbox store of its address, made on first use; a
// PST service (MSUPST MS, MSPST MS) gets a store of its own.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Redemption;

namespace ProfMan
{
    public enum ServiceConfigureUIEnum
    {
        uiNever = 0
    }

    [Guid("FC42F71D-531D-425F-902B-BD2DAF959D91")]
    [ProgId("ProfMan.Profiles")]
    public class Profiles
    {
        private List<string> Names => OutlookData.ProfileNames();

        public int Count => Names.Count;

        /// <summary>
        /// The profile at a 1-based index.
        /// </summary>
        public Profile this[int Index] => new Profile(OutlookData.LoadProfile(Names[Index - 1]));

        public Profile DefaultProfile
        {
            get
            {
                string name = OutlookData.DefaultProfileName;
                return name == null ? null : new Profile(OutlookData.LoadProfile(name));
            }
        }

        /// <summary>
        /// Adds an empty profile; an existing name throws ArgumentException.
        /// </summary>
        public Profile Add(string ProfileName, bool ShowDialog = false)
        {
            return new Profile(OutlookData.AddProfile(ProfileName));
        }
    }

    public class Profile
    {
        internal readonly ProfileData Data;

        internal Profile(ProfileData data)
        {
            Data = data;
        }

        public string Name => Data.Name;

        public bool Default
        {
            get { return OutlookData.LoadProfile(Data.Name)?.Default == true; }
            set
            {
                if (value)
                    OutlookData.SetDefaultProfile(Data.Name);
                else if (Default)
                    OutlookData.SetDefaultProfile(null);
            }
        }

        public ProfSect GlobalProfSect => new ProfSect(Data, Data.GlobalSection);

        public Services Services => new Services(Data);

        public void Delete()
        {
            OutlookData.DeleteProfile(Data.Name);
        }

        /// <summary>
        /// A new profile of that name with this one's sections and services, opening the same stores.
        /// </summary>
        public Profile Copy(string NewProfileName)
        {
            OutlookData.AddProfile(NewProfileName);
            ProfileData copy = OutlookData.Read<ProfileData>(Path.Combine(OutlookData.ProfilesFolder, Data.Name, "profile.json"));
            copy.Name = NewProfileName;
            copy.Default = false;
            copy.Save();
            return new Profile(OutlookData.LoadProfile(NewProfileName));
        }
    }

    public class Services
    {
        private readonly ProfileData _profile;

        internal Services(ProfileData profile)
        {
            _profile = profile;
        }

        public int Count => _profile.Services.Count;

        public Service this[int Index] => new Service(_profile, _profile.Services[Index - 1]);

        public Service Add(string ServiceName, string DisplayName, bool ShowDialog = false, int ParentWindow = 0)
        {
            ServiceData service = new ServiceData { ServiceName = ServiceName, DisplayName = DisplayName };
            if (ServiceName == "MSEMS")
            {
                StoreData mailbox = OutlookData.AllStores().FirstOrDefault(s => s.Kind == TxStoreKind.skPrimaryExchangeMailbox && string.Equals(s.Name, DisplayName, StringComparison.OrdinalIgnoreCase))
                    ?? OutlookData.CreateStore(DisplayName, TxStoreKind.skPrimaryExchangeMailbox);
                service.StoreId = mailbox.Id;
                service.Providers.Add(new ProviderData { ResourceType = 33, DisplayName = "Mailbox - " + DisplayName, Section = { ["0x30090003"] = 2 } });
                service.Providers.Add(new ProviderData { ResourceType = 35, DisplayName = "Microsoft Exchange Directory Service" });
                service.Providers.Add(new ProviderData { ResourceType = 36, DisplayName = "Microsoft Exchange Transport" });
            }
            else if (ServiceName == "MSUPST MS" || ServiceName == "MSPST MS")
            {
                service.StoreId = OutlookData.CreateStore(DisplayName, ServiceName == "MSUPST MS" ? TxStoreKind.skPstUnicode : TxStoreKind.skPstAnsi).Id;
                service.Providers.Add(new ProviderData { ResourceType = 33, DisplayName = DisplayName });
            }
            _profile.Services.Add(service);
            _profile.Save();
            return new Service(_profile, service);
        }

        public void Delete(int Index)
        {
            _profile.Services.RemoveAt(Index - 1);
            _profile.Save();
        }
    }

    public class Service
    {
        private readonly ProfileData _profile;
        private readonly ServiceData _service;

        internal Service(ProfileData profile, ServiceData service)
        {
            _profile = profile;
            _service = service;
        }

        public string ServiceName => _service.ServiceName;

        public string DisplayName => _service.DisplayName;

        public ProfSect ProfSect => new ProfSect(_profile, _service.Section);

        public Providers Providers => new Providers(_profile, _service);

        /// <summary>
        /// Writes the settings of the property bag into the service's section.
        /// </summary>
        public void Configure(ServiceConfigureUIEnum ShowUI, int ParentWindow, PropertyBag Properties)
        {
            foreach (var property in Properties.Values)
                _service.Section[OutlookData.PropertyKey(property.Key)] = property.Value;
            _profile.Save();
        }
    }

    public interface IProvider
    {
        string DisplayName { get; }

        int ResourceType { get; }

        string ServiceName { get; }

        ProfSect ProfSect { get; }
    }

    public class Providers
    {
        private readonly ProfileData _profile;
        private readonly ServiceData _service;

        internal Providers(ProfileData profile, ServiceData service)
        {
            _profile = profile;
            _service = service;
        }

        public int Count => _service.Providers.Count;

        public Provider this[int Index] => new Provider(_profile, _service, _service.Providers[Index - 1]);

        public void Delete(int Index)
        {
            _service.Providers.RemoveAt(Index - 1);
            _profile.Save();
        }
    }

    public class Provider : IProvider
    {
        private readonly ProfileData _profile;
        private readonly ServiceData _service;
        private readonly ProviderData _provider;

        internal Provider(ProfileData profile, ServiceData service, ProviderData provider)
        {
            _profile = profile;
            _service = service;
            _provider = provider;
        }

        public string DisplayName => _provider.DisplayName;

        public int ResourceType => _provider.ResourceType;

        public string ServiceName => _service.ServiceName;

        public ProfSect ProfSect => new ProfSect(_profile, _provider.Section);
    }

    public interface IProfSect
    {
        object this[int PropTag] { get; set; }
    }

    /// <summary>
    /// A profile section: MAPI properties by tag, written to the profile as they are set.
    /// </summary>
    public class ProfSect : IProfSect
    {
        private readonly ProfileData _profile;
        private readonly Dictionary<string, object> _values;

        internal ProfSect(ProfileData profile, Dictionary<string, object> values)
        {
            _profile = profile;
            _values = values;
        }

        public object this[int PropTag]
        {
            get { return _values.TryGetValue(OutlookData.PropertyKey(PropTag), out object value) ? OutlookData.FromJson(value) : null; }
            set
            {
                _values[OutlookData.PropertyKey(PropTag)] = value;
                _profile.Save();
            }
        }
    }

    [ProgId("ProfMan.PropertyBag")]
    public class PropertyBag
    {
        internal readonly Dictionary<int, object> Values = new Dictionary<int, object>();

        public void Add(int PropTag, object Value)
        {
            Values[PropTag] = Value;
        }
    }
}
