/*
 * Origin of a backup, numbered 0 to 5, with WebPlanner as the zero value that default() produces.
 */
namespace GALLANIX.Common.Types.Backup
{
    /// <summary>
    /// ComboVersion Source field
    /// </summary>
    public enum BackupCreationSource
    {
        WebPlanner = 0,
        Attach = 1,
        Syndication = 2,
        PI = 3,
        PIAmbigueous = 4,
        Marketplace = 5,
    }
}
