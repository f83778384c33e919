/*
 * Describes one detected window: who owns it (name, process, class), what it contains (texts,
 * buttons, checkboxes, password and combo boxes, child windows), how it is classified, and which
 * action to take.
 */
using System.Collections.Generic;
using System.Windows.Automation;

namespace BravoTro.MigrationAssistant.Helpers.Automation.Dialogs
{
    public interface IDialog
    {
        string Name { get; }
        int  ProcessId { get; set; }
        string ProcessName { get; }
        string ClassName { get; }
        bool IsOutlookDialog { get; }
        bool IsBravotroDialog { get; }
        bool IsCredential { get; }
        bool HasPassword { get; }
        bool IsBlockingDialog { get; }
        List<string> ButtonNames { get; }
        List<string> CheckBoxes { get; }
        /// <summary>
        /// Both settable, so a caller can change the chosen action and the fallback used once
        /// MaxRetry attempts have run.
        /// </summary>
        DialogAction Action { get; set; }
        DialogAction ActionAfterMaxRetry{ get; set; }
        List<string> Texts { get; }
        List<string> PasswordBoxes { get; } 
        List<IDialog> SubWindows { get; }
        List<string> ComboBoxes { get; }
        DialogPriority Priority { get; set; }
        int MaxRetry { get; set; }
        string Signature { get; }

        bool ExecuteAction(AutomationElement automationElement);
        bool ExecuteActionAfterMaxRetry();
    }
}
