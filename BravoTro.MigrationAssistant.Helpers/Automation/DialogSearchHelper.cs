namespace BravoTro.MigrationAssistant.Helpers.Automation
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
    using System.Windows.Automation;
    using BravoTro.MigrationAssistant.Common.Constants;
    using BravoTro.MigrationAssistant.Helpers.SystemHelpers.LocalDataStores;
    using CYDATIA.Client.Events.Model;
    using Dialogs;
    using GALLANIX.RALDEZO.EventManagement;
    using Logging;

    /// <summary>
    /// Looks over the desktop's windows for the known pop-up dialogs and handles them.
    /// </summary>
    public class DialogSearchHelper : IDialogSearchHelper
    {
        private readonly IDialogFactory _dialogFactory;
        private readonly IEventDispatcher _eventDispatcher;

        public DialogSearchHelper(IDialogFactory dialogFactory, IEventDispatcher eventDispatcher)
        {
            _dialogFactory = dialogFactory;
            _eventDispatcher = eventDispatcher;
        }

        /// <summary>
        /// Every top-level window recognised as a known dialog whose Action is not Ignore gets its
        /// action done, highest priority first; where the dialog's attempts (up to its MaxRetry)
        /// all fail, its ActionAfterMaxRetry follows. Each handled dialog is reported in an
        /// automation audit event and returned.
        /// </summary>
        public IEnumerable<IDialog> FindAndHandlePopupDialogs(string username, string password)
        {
            var found = new List<KeyValuePair<IDialog, AutomationElement>>();
            foreach (AutomationElement window in AutomationElement.RootElement.FindAll(TreeScope.Children, new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Window)))
            {
                var dialog = _dialogFactory.CreateDialog(window, username, password);
                if (dialog.GetType() != typeof(BaseDialog) && dialog.Action != DialogAction.Ignore)
                {
                    found.Add(new KeyValuePair<IDialog, AutomationElement>(dialog, window));
                }
            }

            var handled = new List<IDialog>();
            foreach (var pair in found.OrderByDescending(pair => pair.Key.Priority))
            {
                var dialog = pair.Key;
                LoggingHelper.Log(string.Format("{0} found: {1} '{2}'", dialog.GetType().Name, dialog.Action, dialog.Signature), TraceEventType.Verbose);
                var invoked = dialog.ExecuteAction(pair.Value);
                if (!invoked)
                {
                    dialog.ExecuteActionAfterMaxRetry();
                }
                Report(dialog, invoked);
                handled.Add(dialog);
            }
            return handled;
        }

        private void Report(IDialog dialog, bool invoked)
        {
            try
            {
                _eventDispatcher.Dispatch(new CydatiaClientAutomationAuditEvent(PersistedClientData.GetUserData().PCToken)
                {
                    CorrelationId = Guid.NewGuid(),
                    Environment = AppSettings.Environment,
                    EventTime = DateTime.UtcNow,
                    MachineName = MachineHelper.UniqueMachineID,
                    Message = string.Format("{0}: {1} {2}", dialog.GetType().Name, dialog.Action, invoked ? "done" : "failed"),
                    Severity = invoked ? EventSeverity.Information : EventSeverity.Warning,
                    ProcessName = dialog.ProcessName,
                    ClassName = dialog.ClassName,
                    Text = dialog.Texts?.FirstOrDefault(),
                    WindowName = dialog.Name,
                    IsCredentialDialog = dialog.IsCredential,
                    SuccessfullyInvoked = invoked,
                    OutlookVersion = OfficeHelper.LastDeterminedOutlookVersion
                });
            }
            catch (Exception ex)
            {
                LoggingHelper.Log("Automation audit event not sent", ex, TraceEventType.Warning);
            }
        }
    }
}
