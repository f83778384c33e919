using System;
using System.Runtime.Serialization;
using GALLANIX.Common.Configuration;
using Microsoft.WindowsAzure.ServiceRuntime;

namespace GALLANIX.RALDEZO.Common.Analytics
{
    /// <summary>
    /// One telemetry row; the fields map one to one onto the CSV columns.
    /// </summary>
    [DataContract]
    public class AnalyticsEvent
    {
        public enum EventFeature
        {
            Undefined,
            Storage,
            Sql,
            Crm,
            Smtp,
            Email,
            Raldezo,
            Ctp,
            Migration,
            CydatiaWebServices,
            EmailController,
            WebApiController,
            MigrationController,
            DashboardController,
            DomainConnectController,
            DALCache,
            PartnerIntegrationApi,
            BackupStorage,
            PerfCounter,
            PartnerController,
            SnapshotStats,
            RestoreStats,
            SkeaWebServices,
            AlertController
        }

        public enum EventGroup
        {
            Undefined,
            Duration,
            Count,
            EntryPoint,
            Exception,
            Exchange,
            SharePoint,
            OneDrive,
        }

        // For DataContract
        public AnalyticsEvent() { }

        /// <summary>
        /// Worked out once per process in the static constructor and stamped on every event.
        /// </summary>
        private static readonly string CurrentServiceName;
        private static readonly string CurrentRoleName;
        private static readonly string CurrentRoleInstanceId;

        private static readonly string CurrentHostname;

        /// <summary>
        /// Settings or role lookups may throw; the empty catch keeps the type usable, leaving the
        /// role fields null and the service name at its last assigned value.
        /// </summary>
        static AnalyticsEvent()
        {
            CurrentServiceName = "Not Defined";
            CurrentHostname = Environment.MachineName;

            try
            {
                // The service name is blank inside this user domain, otherwise it comes from the
                // "Telemetry System" setting.
                CurrentServiceName = Environment.UserDomainName == "EXAMPLECORP" ? "" : CommonSettingsManager.CommonSettings["Telemetry System"];
                if (RoleEnvironment.IsAvailable)
                {
                    CurrentRoleName = RoleEnvironment.CurrentRoleInstance.Role.Name;
                    CurrentRoleInstanceId = RoleEnvironment.CurrentRoleInstance.Id;
                }
                else
                {
                    // Outside Azure fixed placeholder values are used so rows still carry role
                    // columns.
                    CurrentRoleName = "NoAzureEnvironment.RoleName";
                    CurrentRoleInstanceId = "1";
                }
            }
            // ReSharper disable once EmptyGeneralCatchClause
            catch
            {
            }
        }

        /// <summary>
        /// Fault and update domains are never set here, so they are always written as 0.
        /// </summary>
        public AnalyticsEvent(EventFeature feature, EventGroup group, string category, string subCategory, string stringValue, string methodName, double numberValue)
        {
            Host = CurrentHostname;
            Time = DateTime.UtcNow;
            Service = CurrentServiceName;
            RoleName = CurrentRoleName;
            RoleInstanceId = CurrentRoleInstanceId;
                      
            // Enum names are stored as text, so renaming a member changes the values in the
            // telemetry data.
            Feature = feature.ToString();
            Group = group.ToString();
            Category = category;
            SubCategory = subCategory;
            StringValue = (stringValue);
            MethodName = methodName;
            NumberValue = numberValue;
        }
        
        [DataMember]
        public DateTime Time { get; set; }

        [DataMember]
        public string Host { get; set; }

        [DataMember]
        public string Service { get; set; }

        [DataMember]
        public string RoleName { get; set; }

        [DataMember]
        public string RoleInstanceId { get; set; }

        [DataMember]
        public int FaultDomain { get; set; }

        [DataMember]
        public int UpdateDomain { get; set; }

        [DataMember]
        public string Feature { get; set; }

        [DataMember]
        public string Group { get; set; }

        [DataMember]
        public string Category { get; set; }

        [DataMember]
        public string SubCategory { get; set; }

        [DataMember]
        public string StringValue { get; set; }

        [DataMember]
        public string MethodName { get; set; }

        [DataMember]
        public double NumberValue { get; set; }
    }
}
