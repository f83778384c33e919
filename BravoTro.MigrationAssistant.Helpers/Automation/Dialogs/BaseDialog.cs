namespace BravoTro.MigrationAssistant.Helpers.Automation.Dialogs
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Windows.Automation;
    using GALLANIX.RALDEZO.EventManagement;
    using Logging;

    /// <summary>
    /// A pop-up as found on screen, before it is recognised: what it contains and the credentials
    /// to fill it with. The recognised dialogs copy it and say how they are handled.
    /// </summary>
    public class BaseDialog : IDialog
    {
        protected IAutomationHelper _automationHelper;
        protected IEventDispatcher _eventDispatcher;

        public BaseDialog(IAutomationHelper automationHelper, IEventDispatcher eventDispatcher, string userName, string pw)
        {
            _automationHelper = automationHelper;
            _eventDispatcher = eventDispatcher;
            UserName = userName;
            Pw = pw;
            Priority = DialogPriority.Base;
            MaxRetry = 1;
            Action = DialogAction.Ignore;
            ActionAfterMaxRetry = DialogAction.Ignore;
        }

        /// <summary>
        /// Copies what was found on screen; Priority and MaxRetry are set by the derived dialog.
        /// </summary>
        public BaseDialog(BaseDialog dialog) : this(dialog._automationHelper, dialog._eventDispatcher, dialog.UserName, dialog.Pw)
        {
            Name = dialog.Name;
            ProcessId = dialog.ProcessId;
            ProcessName = dialog.ProcessName;
            ClassName = dialog.ClassName;
            HasPassword = dialog.HasPassword;
            ButtonNames = dialog.ButtonNames;
            CheckBoxes = dialog.CheckBoxes;
            Texts = dialog.Texts;
            PasswordBoxes = dialog.PasswordBoxes;
            SubWindows = dialog.SubWindows;
            ComboBoxes = dialog.ComboBoxes;
        }

        public string UserName { get; set; }
        public string Pw { get; set; }

        public string Name { get; set; }
        public int ProcessId { get; set; }
        public string ProcessName { get; set; }
        public string ClassName { get; set; }
        public bool HasPassword { get; set; }
        public List<string> ButtonNames { get; set; } = new List<string>();
        public List<string> CheckBoxes { get; set; } = new List<string>();
        public List<string> Texts { get; set; } = new List<string>();
        public List<string> PasswordBoxes { get; set; } = new List<string>();
        public List<IDialog> SubWindows { get; set; } = new List<IDialog>();
        public List<string> ComboBoxes { get; set; } = new List<string>();

        public virtual bool IsOutlookDialog { get { return false; } }
        public virtual bool IsBravotroDialog { get { return false; } }
        public virtual bool IsCredential { get { return false; } }
        public virtual bool IsBlockingDialog { get { return false; } }

        public virtual DialogAction Action { get; set; }
        public DialogAction ActionAfterMaxRetry { get; set; }
        public DialogPriority Priority { get; set; }
        public int MaxRetry { get; set; }

        /// <summary>
        /// Process, class and title: the same window found again gives the same signature.
        /// </summary>
        public string Signature
        {
            get { return string.Format("{0}|{1}|{2}", ProcessName, ClassName, Name); }
        }

        /// <summary>
        /// An unrecognised dialog is left alone.
        /// </summary>
        public virtual bool ExecuteAction(AutomationElement automationElement)
        {
            return false;
        }

        /// <summary>
        /// Only Ignore and Wait can be done without the window; any other action reports failure.
        /// </summary>
        public virtual bool ExecuteActionAfterMaxRetry()
        {
            LoggingHelper.Log(string.Format("Dialog '{0}' not handled after {1} attempts: {2}", Signature, MaxRetry, ActionAfterMaxRetry), TraceEventType.Warning);
            return ActionAfterMaxRetry == DialogAction.Ignore || ActionAfterMaxRetry == DialogAction.Wait;
        }

        /// <summary>
        /// Runs one attempt of the dialog's action and logs its outcome; an exception counts as a
        /// failed attempt.
        /// </summary>
        protected bool TryToPerformAction(string description, Func<bool> action)
        {
            try
            {
                var done = action();
                LoggingHelper.Log(string.Format("{0} '{1}': {2}", Signature, description, done ? "done" : "failed"), TraceEventType.Verbose);
                return done;
            }
            catch (Exception ex)
            {
                LoggingHelper.Log(string.Format("{0} '{1}' threw", Signature, description), ex, TraceEventType.Warning);
                return false;
            }
        }
    }
}
