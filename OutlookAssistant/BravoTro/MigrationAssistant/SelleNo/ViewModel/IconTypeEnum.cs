/*
 * Icon states for a view; Hidden, being zero, is the default.
 */
namespace BravoTro.MigrationAssistant.SelleNo.ViewModel
{
    public enum IconTypeEnum
    {
        Hidden = 0,
        Active,
        Check,
        Error,
        Warning
    }
}
