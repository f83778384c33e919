/*
 * Labels each kind of dialog with a priority. The values count from zero in declaration order, so
 * Base is 0 and OutlookSplash is 13.
 */
namespace BravoTro.MigrationAssistant.Helpers.Automation.Dialogs
{
    public enum DialogPriority
    {
        Base,
        Browser,
        WorkOrSchool,
        TemporaryMailbox,
        ZentafenSignIn,
        SystemResourceLow,
        SafeMode,
        CannotLogon,
        CannotStart,
        OutlookAddAccount,
        AppleUpdate,
        OfficeDownload,
        Credentials,
        OutlookSplash
    }
}
