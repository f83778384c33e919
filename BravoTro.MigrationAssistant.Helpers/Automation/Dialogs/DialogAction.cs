/*
 * Names the responses a handled dialog can report or be given, from button clicks and entering
 * credentials to waiting or reporting.
 */
namespace BravoTro.MigrationAssistant.Helpers.Automation.Dialogs
{
    public enum DialogAction
    {
        OutlookCredential,
        Office365Credential,
        ClickYes,
        ClickNo,
        ClickOk,
        ClickNext,
        ClickSubmit,
        ClickClose,
        ClickCancel,
        ClickQuit,
        Ignore,
        Wait,
        Report,
        EnterCredentials,
        SelectProfile,
        ClickAllow
    }
}
