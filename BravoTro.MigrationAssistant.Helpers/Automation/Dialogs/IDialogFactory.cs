/*
 * Builds an IDialog from an automation element, given the credentials it may have to enter.
 */
using System.Windows.Automation;

namespace BravoTro.MigrationAssistant.Helpers.Automation.Dialogs
{
    public interface IDialogFactory
    {
        IDialog CreateDialog(AutomationElement automationElement, string username, string password, int level=0);
    }
}
