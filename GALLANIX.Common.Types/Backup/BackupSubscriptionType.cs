/*
 * Which service a backup subscription covers, numbered 0 to 4; Exchange is 0 and so the default.
 */
namespace GALLANIX.Common.Types.Backup
{
    /// <summary>
    /// BackupSubscription Type
    /// </summary>
    public enum BackupSubscriptionType
    {
        Exchange = 0,
        Sharepoint = 1,
        OneDrive = 2,
        Office365GroupConversations = 3,
        Office365GroupFiles = 4
    }
}
