// The stand-in's one data file (JSON, edited by hand during a try): the users it knows with their
// migration settings, the PCs registered so far, the actions queued for a user or a PC, and what
// the clients posted. It is read for every request and written back after it, so edits count at once.
using System;
using System.Collections.Generic;
using System.IO;
using BravoTro.MigrationAssistant.WebServiceObjects;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace MigrationWebService
{
    public class DataFile
    {
        /// <summary>
        /// Host name and base64 key of the IoT hub the device tokens are issued for.
        /// </summary>
        public string IoTHub = "/tmp/outlook-assistant-iothub";
        public string IoTHubKey = "";
        public List<User> Users = new List<User>();
        public List<PC> PCs = new List<PC>();
        public List<QueuedAction> Actions = new List<QueuedAction>();
        public List<Posted> Posts = new List<Posted>();

        [JsonIgnore]
        public string Path;

        /// <summary>
        /// ActionData subtypes are written as "$type": "DisplayMessageData" (the contract's class name).
        /// </summary>
        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            TypeNameHandling = TypeNameHandling.Auto,
            SerializationBinder = new ContractNameBinder(),
            ContractResolver = new ContractResolver(),
            NullValueHandling = NullValueHandling.Ignore,
            DefaultValueHandling = DefaultValueHandling.Ignore,
            Formatting = Formatting.Indented
        };

        public static DataFile Load(string path)
        {
            var data = JsonConvert.DeserializeObject<DataFile>(File.ReadAllText(path), Settings);
            data.Path = path;
            return data;
        }

        /// <summary>
        /// Written beside the file and moved over it, so a reader never finds it half written.
        /// </summary>
        public void Save()
        {
            File.WriteAllText(Path + ".tmp", JsonConvert.SerializeObject(this, Settings));
            File.Replace(Path + ".tmp", Path, null);
        }

        public class User
        {
            /// <summary>
            /// The name the client signs in with: the e-mail address, or the Windows user name for
            /// an organisation-key registration.
            /// </summary>
            public string UserName;
            public string Password;
            public string OrgKey;
            /// <summary>
            /// Given on the first registration.
            /// </summary>
            public Guid UserToken;
            public UserMigrationSettings MigrationSettings;
        }

        public class PC
        {
            public string MachineID;
            public Guid PCToken;
            public string UserName;
            public string WindowsUserID;
            public string AppVersion;
            public DateTime Registered;
        }

        public class QueuedAction
        {
            /// <summary>
            /// A user's UserName or a PC's MachineID.
            /// </summary>
            public string For;
            /// <summary>
            /// "Client" (GetClientActions) or "Service" (GetServiceActions).
            /// </summary>
            public string Kind;
            /// <summary>
            /// Pending until handed out, then Sent, then the status the client reports.
            /// </summary>
            public string Status = "Pending";
            public DateTime? Sent;
            public DateTime? Reported;
            public CVAction Action;
        }

        public class Posted
        {
            public string Operation;
            public DateTime Time;
            public JToken Request;
        }

        /// <summary>
        /// Builds the contracts as DataContractSerializer does, without their constructors, whose
        /// parameters may differ from the members (PollingIntervalData takes an Int32 for a Double).
        /// </summary>
        private class ContractResolver : DefaultContractResolver
        {
            protected override JsonObjectContract CreateObjectContract(Type objectType)
            {
                var contract = base.CreateObjectContract(objectType);
                if (typeof(ActionData).IsAssignableFrom(objectType))
                {
                    contract.DefaultCreator = () => System.Runtime.Serialization.FormatterServices.GetUninitializedObject(objectType);
                }
                return contract;
            }
        }

        private class ContractNameBinder : DefaultSerializationBinder
        {
            public override Type BindToType(string assemblyName, string typeName)
            {
                return typeof(ActionData).Assembly.GetType(typeof(ActionData).Namespace + "." + typeName) ?? base.BindToType(assemblyName, typeName);
            }

            public override void BindToName(Type serializedType, out string assemblyName, out string typeName)
            {
                assemblyName = null;
                typeName = serializedType.Name;
            }
        }
    }
}
