namespace BravoTro.MigrationAssistant.Helpers.Automation
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
    using System.Text;
    using System.Windows.Automation;
    using Logging;
    using Properties;

    /// <summary>
    /// Works the desktop's windows through UI Automation: catalogues them, fills credentials,
    /// clicks their buttons and closes them.
    /// </summary>
    public class AutomationHelper : IAutomationHelper
    {
        private static readonly PropertyCondition WindowCondition = new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Window);
        private static readonly PropertyCondition EditCondition = new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Edit);
        private static readonly PropertyCondition ButtonCondition = new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Button);
        private static readonly PropertyCondition TextCondition = new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Text);
        private static readonly PropertyCondition ListItemCondition = new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.ListItem);
        private static readonly PropertyCondition CheckBoxCondition = new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.CheckBox);
        private static readonly PropertyCondition PasswordCondition = new PropertyCondition(AutomationElement.IsPasswordProperty, true);

        private List<string> _currentCollectionOfElements = new List<string>();

        public ConcurrentDictionary<string, DateTime> LongRuningDialogs { get; } = new ConcurrentDictionary<string, DateTime>();
        public DateTime LastCaptureDateTime { get; set; }

        /// <summary>
        /// The name of the process that owns a window, or an empty string once it has gone.
        /// </summary>
        internal static string GetProcessName(int processId)
        {
            try
            {
                return Process.GetProcessById(processId).ProcessName;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Remembers the windows now on screen; GetListOfNewElements then tells what came up since.
        /// </summary>
        public List<string> InitializeCurrentCollectionOfElements()
        {
            _currentCollectionOfElements = GetListOfDialogs();
            LastCaptureDateTime = DateTime.UtcNow;
            LoggingHelper.Log(ElementsListToString(_currentCollectionOfElements, "Screen elements"), TraceEventType.Verbose);
            return _currentCollectionOfElements;
        }

        public List<string> GetListOfDialogs()
        {
            return GetListOfDialogs(AutomationElement.RootElement, string.Empty);
        }

        /// <summary>
        /// One line (process|class|title) per window below the element, inner windows indented.
        /// </summary>
        public List<string> GetListOfDialogs(AutomationElement element, string prefix)
        {
            var list = new List<string>();
            foreach (AutomationElement window in element.FindAll(TreeScope.Children, WindowCondition))
            {
                var info = window.Current;
                list.Add(string.Format("{0}{1}|{2}|{3}", prefix, GetProcessName(info.ProcessId), info.ClassName, info.Name));
                list.AddRange(GetListOfDialogs(window, prefix + "  "));
            }
            return list;
        }

        public List<string> GetListOfNewElements()
        {
            return GetListOfNewElements(AutomationElement.RootElement, string.Empty);
        }

        public List<string> GetListOfNewElements(AutomationElement element, string prefix)
        {
            return GetListOfDialogs(element, prefix).Except(_currentCollectionOfElements).ToList();
        }

        public string ElementsListToString(List<string> list, string title = "List of Elements")
        {
            return title + ":" + Environment.NewLine + string.Join(Environment.NewLine, list);
        }

        public List<AutomationElement> FindDescendants(AutomationElement element, PropertyCondition propertyCondition, int depth = 6)
        {
            var found = new List<AutomationElement>();
            if (depth <= 0)
            {
                return found;
            }
            found.AddRange(element.FindAll(TreeScope.Children, propertyCondition).Cast<AutomationElement>());
            foreach (AutomationElement child in element.FindAll(TreeScope.Children, Condition.TrueCondition))
            {
                found.AddRange(FindDescendants(child, propertyCondition, depth - 1));
            }
            return found;
        }

        public bool CloseDialog(AutomationElement dialog)
        {
            object windowPattern;
            if (dialog.TryGetCurrentPattern(WindowPattern.Pattern, out windowPattern))
            {
                ((WindowPattern)windowPattern).Close();
                return true;
            }
            return ClickButton(dialog, Resources.Dialog_Close);
        }

        public bool ClickOKSubmitButtonInDialog(AutomationElement dialog)
        {
            return ClickButton(dialog, Resources.Dialog_Ok, Resources.Dialog_Next, Resources.Dialog_SignIn, "Submit");
        }

        public bool ClickNoButtonInDialog(AutomationElement dialog)
        {
            return ClickButton(dialog, "No");
        }

        public bool ClickSnoozeButtonInDialog(AutomationElement dialog)
        {
            return ClickButton(dialog, Resources.Dialog_Snooze);
        }

        /// <summary>
        /// Clicks Run on the window that asks whether to run the application.
        /// </summary>
        public bool ClickApplicationRun(string applicationName)
        {
            foreach (AutomationElement window in AutomationElement.RootElement.FindAll(TreeScope.Children, WindowCondition))
            {
                var mentionsApplication = Contains(window.Current.Name, applicationName)
                    || FindDescendants(window, TextCondition).Any(text => Contains(text.Current.Name, applicationName));
                if (mentionsApplication && ClickButton(window, "Run"))
                {
                    LoggingHelper.Log(string.Format("Clicked Run for {0} on '{1}'", applicationName, window.Current.Name), TraceEventType.Verbose);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// A window asking for a password.
        /// </summary>
        public bool IsCredentialsDialog(AutomationElement window, string sUserName, string outlookVersion)
        {
            return FindDescendants(window, PasswordCondition).Count > 0;
        }

        /// <summary>
        /// A window other than a credentials one that an OK or Close button dismisses; that button
        /// is handed back.
        /// </summary>
        public bool IsBlockingDialog(AutomationElement window, out AutomationElement buttonToClick, StringBuilder sb)
        {
            buttonToClick = IsCredentialsDialog(window, null, null) ? null : FindButton(window, Resources.Dialog_Ok, Resources.Dialog_Close);
            sb.AppendFormat("'{0}' ({1}) blocking: {2}. ", window.Current.Name, window.Current.ClassName, buttonToClick != null);
            return buttonToClick != null;
        }

        /// <summary>
        /// Fills the first credentials window's user name and password (or cancels it when asked),
        /// and dismisses the blocking dialogs; the ref flags tell whether a password was asked for
        /// and whether an action failed.
        /// </summary>
        public bool ClearPopupDialogs(string username, string password, string outlookVersion, bool cancelCredsBox,
            ref bool passwordDialogFound, ref bool actionFailed, bool checkRememberCredentialsCheckBox)
        {
            var cleared = false;
            foreach (AutomationElement window in AutomationElement.RootElement.FindAll(TreeScope.Children, WindowCondition))
            {
                var sb = new StringBuilder();
                AutomationElement button;
                bool done;
                if (IsCredentialsDialog(window, username, outlookVersion))
                {
                    passwordDialogFound = true;
                    done = cancelCredsBox ? ClickButton(window, "Cancel") : SubmitCredentials(window, username, password, outlookVersion, checkRememberCredentialsCheckBox);
                }
                else if (IsBlockingDialog(window, out button, sb))
                {
                    ((InvokePattern)button.GetCurrentPattern(InvokePattern.Pattern)).Invoke();
                    done = true;
                }
                else
                {
                    continue;
                }
                LoggingHelper.Log(string.Format("Pop-up '{0}' {1}. {2}", window.Current.Name, done ? "cleared" : "not cleared", sb), TraceEventType.Verbose);
                actionFailed |= !done;
                cleared |= done;
            }
            return cleared;
        }

        /// <summary>
        /// Enters the user name (where the window asks for one) and the password, ticks the remember
        /// box when asked, and submits. False when the window has no password box.
        /// </summary>
        public bool SubmitCredentials(AutomationElement credentialsDialog, string username, string password, string outlookVersion, bool checkRememberCredentialsCheckBox)
        {
            var edits = FindDescendants(credentialsDialog, EditCondition);
            var passwordBox = edits.FirstOrDefault(edit => edit.Current.IsPassword);
            if (passwordBox == null)
            {
                return false;
            }
            var userNameBox = edits.FirstOrDefault(edit => !edit.Current.IsPassword);
            if (userNameBox != null && !string.IsNullOrEmpty(username))
            {
                ((ValuePattern)userNameBox.GetCurrentPattern(ValuePattern.Pattern)).SetValue(username);
            }
            ((ValuePattern)passwordBox.GetCurrentPattern(ValuePattern.Pattern)).SetValue(password);
            if (checkRememberCredentialsCheckBox)
            {
                foreach (var checkBox in FindDescendants(credentialsDialog, CheckBoxCondition))
                {
                    var toggle = (TogglePattern)checkBox.GetCurrentPattern(TogglePattern.Pattern);
                    if (toggle.Current.ToggleState != ToggleState.On)
                    {
                        toggle.Toggle();
                    }
                }
            }
            return ClickOKSubmitButtonInDialog(credentialsDialog);
        }

        /// <summary>
        /// Picks the user's account in the window's list, then submits the credentials where a
        /// password is asked for, or the choice where not.
        /// </summary>
        public bool SelectAccountAndSubmit(AutomationElement credentialsDialog, string username, string password, string outlookVersion, bool checkRememberCredentialsCheckBox)
        {
            var account = FindDescendants(credentialsDialog, ListItemCondition).Concat(FindDescendants(credentialsDialog, ButtonCondition))
                .FirstOrDefault(element => Contains(element.Current.Name, username));
            if (account != null)
            {
                ((InvokePattern)account.GetCurrentPattern(InvokePattern.Pattern)).Invoke();
            }
            return IsCredentialsDialog(credentialsDialog, username, outlookVersion)
                ? SubmitCredentials(credentialsDialog, username, password, outlookVersion, checkRememberCredentialsCheckBox)
                : ClickOKSubmitButtonInDialog(credentialsDialog);
        }

        private bool ClickButton(AutomationElement dialog, params string[] buttonNames)
        {
            var button = FindButton(dialog, buttonNames);
            if (button == null)
            {
                return false;
            }
            ((InvokePattern)button.GetCurrentPattern(InvokePattern.Pattern)).Invoke();
            return true;
        }

        /// <summary>
        /// The first button whose caption, without its access-key mark, is one of the names.
        /// </summary>
        private AutomationElement FindButton(AutomationElement dialog, params string[] buttonNames)
        {
            return FindDescendants(dialog, ButtonCondition).FirstOrDefault(button =>
                buttonNames.Any(name => string.Equals(button.Current.Name.Replace("&", string.Empty).Trim(), name, StringComparison.OrdinalIgnoreCase)));
        }

        private static bool Contains(string text, string value)
        {
            return !string.IsNullOrEmpty(text) && !string.IsNullOrEmpty(value) && text.IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
