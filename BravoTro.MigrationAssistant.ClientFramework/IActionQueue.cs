/*
 * Contract for a queue of actions: a CVActions list is added, worked off by
 * ActionThreadProcessing, cleared with a reason, and saved.
 */
using BravoTro.MigrationAssistant.Helpers.SystemHelpers.LocalDataStores.PersistedObjects;
using BravoTro.MigrationAssistant.WebServiceObjects;

namespace BravoTro.MigrationAssistant.ClientFramework
{
    public interface IActionQueue
    {
        ServiceActivityData serviceActivityDataInMemory { get; }
        int ActionThreadProcessing();
        void AddActions(CVActions actionList);
        void ClearQueue(string statusReason);
        void SaveActionQueueData();
    }
}
