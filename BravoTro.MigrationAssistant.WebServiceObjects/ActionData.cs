using System.Runtime.Serialization;

namespace BravoTro.MigrationAssistant.WebServiceObjects
{
    /// <summary>
    /// The ActionData data contract provides a means for attribute-free
    /// derived archetype data contracts to inherit to validate their usage
    /// as an ActionData contract.
    /// </summary>
    [DataContract(Namespace = "")]
    [KnownType(typeof(ApplicationUpdateData))]
    [KnownType(typeof(DelayPollingData))]
    [KnownType(typeof(DeleteProfileData))]
    [KnownType(typeof(DisplayMessageData))]
    [KnownType(typeof(LogRetrievalData))]
    [KnownType(typeof(MigrationData))]
    [KnownType(typeof(MSIInstallationData))]
    [KnownType(typeof(PollingIntervalData))]
    [KnownType(typeof(PrecheckData))]
    [KnownType(typeof(ResumeMigrationData))]
    [KnownType(typeof(SetupProfileData))]
    [KnownType(typeof(SuspendMigrationData))]
    [KnownType(typeof(TroubleshootPasswordData))]
    [KnownType(typeof(SetupOutlookLogData))]
    [KnownType(typeof(RestartOutlookData))]
    [KnownType(typeof(VerifyPasswordData))]
    public abstract class ActionData
    {
    }
}
