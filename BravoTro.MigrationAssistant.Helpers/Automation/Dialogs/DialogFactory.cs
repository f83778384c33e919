namespace BravoTro.MigrationAssistant.Helpers.Automation.Dialogs
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows.Automation;
    using GALLANIX.RALDEZO.EventManagement;

    /// <summary>
    /// Reads a window off the screen and recognises it as one of the known dialogs by their
    /// SearchCriteria.
    /// </summary>
    public class DialogFactory : IDialogFactory
    {
        /// <summary>
        /// The known dialogs, each with its search criteria.
        /// </summary>
        private static readonly List<KeyValuePair<List<SearchCriteria>, Func<BaseDialog, IDialog>>> KnownDialogs = new List<KeyValuePair<List<SearchCriteria>, Func<BaseDialog, IDialog>>>
        {
            Known(Explorer.SearchCriteria, d => new Explorer(d)),
            Known(MicrosoftActivation.SearchCriteria, d => new MicrosoftActivation(d)),
            Known(MicrosoftEdge.SearchCriteria, d => new MicrosoftEdge(d)),
            Known(MicrosoftSsoDialog.SearchCriteria, d => new MicrosoftSsoDialog(d)),
            Known(OfficeDownload.SearchCriteria, d => new OfficeDownload(d)),
            Known(OfficeEnterCredentials.SearchCriteria, d => new OfficeEnterCredentials(d)),
            Known(OneDrive.SearchCriteria, d => new OneDrive(d)),
            Known(OneNote.SearchCriteria, d => new OneNote(d)),
            Known(OpeningOutlookSplash.SearchCriteria, d => new OpeningOutlookSplash(d)),
            Known(OutlookAccountsDialog.SearchCriteria, d => new OutlookAccountsDialog(d)),
            Known(OutlookAddAccount.SearchCriteria, d => new OutlookAddAccount(d)),
            Known(OutlookAssistantMainWindow.SearchCriteria, d => new OutlookAssistantMainWindow(d)),
            Known(OutlookCannotLogon.SearchCriteria, d => new OutlookCannotLogon(d)),
            Known(OutlookCannotStart.SearchCriteria, d => new OutlookCannotStart(d)),
            Known(OutlookChooseProfile.SearchCriteria, d => new OutlookChooseProfile(d)),
            Known(OutlookMainWindow.SearchCriteria, d => new OutlookMainWindow(d)),
            Known(OutlookOldCopyPopup.SearchCriteria, d => new OutlookOldCopyPopup(d)),
            Known(OutlookSplashScreen.SearchCriteria, d => new OutlookSplashScreen(d)),
            Known(WorkOrSchoolDialog.SearchCriteria, d => new WorkOrSchoolDialog(d)),
            Known(WorkOrSchoolDialogUseEverywhereDialog.SearchCriteria, d => new WorkOrSchoolDialogUseEverywhereDialog(d)),
            Known(ZentaFenSignin.SearchCriteria, d => new ZentaFenSignin(d)),
        };

        private readonly IAutomationHelper _automationHelper;
        private readonly IEventDispatcher _eventDispatcher;

        public DialogFactory(IAutomationHelper automationHelper, IEventDispatcher eventDispatcher)
        {
            _automationHelper = automationHelper;
            _eventDispatcher = eventDispatcher;
        }

        /// <summary>
        /// The known dialog all of whose criteria the window meets (the one with the most criteria
        /// where several do), or a plain BaseDialog when none does. The windows inside it are read
        /// as its SubWindows, one level deeper.
        /// </summary>
        public IDialog CreateDialog(AutomationElement automationElement, string username, string password, int level = 0)
        {
            var found = Read(automationElement, username, password, level);
            var known = KnownDialogs.Where(dialog => dialog.Key.All(criteria => Meets(found, criteria)))
                .OrderByDescending(dialog => dialog.Key.Count)
                .FirstOrDefault();
            return known.Value == null ? found : known.Value(found);
        }

        private BaseDialog Read(AutomationElement window, string username, string password, int level)
        {
            var info = window.Current;
            var dialog = new BaseDialog(_automationHelper, _eventDispatcher, username, password)
            {
                Name = info.Name,
                ClassName = info.ClassName,
                ProcessId = info.ProcessId,
                ProcessName = AutomationHelper.GetProcessName(info.ProcessId),
                Texts = NamesOf(window, ControlType.Text),
                ButtonNames = NamesOf(window, ControlType.Button),
                CheckBoxes = NamesOf(window, ControlType.CheckBox),
                ComboBoxes = NamesOf(window, ControlType.ComboBox),
                PasswordBoxes = _automationHelper.FindDescendants(window, new PropertyCondition(AutomationElement.IsPasswordProperty, true)).Select(box => box.Current.Name).ToList()
            };
            dialog.HasPassword = dialog.PasswordBoxes.Count > 0;
            foreach (AutomationElement subWindow in window.FindAll(TreeScope.Children, new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Window)))
            {
                dialog.SubWindows.Add(CreateDialog(subWindow, username, password, level + 1));
            }
            return dialog;
        }

        private List<string> NamesOf(AutomationElement window, ControlType controlType)
        {
            return _automationHelper.FindDescendants(window, new PropertyCondition(AutomationElement.ControlTypeProperty, controlType)).Select(element => element.Current.Name).ToList();
        }

        /// <summary>
        /// Texts and the title need only contain the value, the rest must equal it (case aside,
        /// and without a button's access-key mark). A criterion that IgnoreAllowed also holds
        /// when the window shows nothing of its kind.
        /// </summary>
        private static bool Meets(BaseDialog dialog, SearchCriteria criteria)
        {
            List<string> values;
            var containing = false;
            switch (criteria.ControlType)
            {
                case DialogCriteriaType.Text:
                    values = dialog.Texts;
                    containing = true;
                    break;
                case DialogCriteriaType.Name:
                    values = new List<string> { dialog.Name };
                    containing = true;
                    break;
                case DialogCriteriaType.Password:
                    values = dialog.PasswordBoxes;
                    break;
                case DialogCriteriaType.Button:
                    values = dialog.ButtonNames.Select(name => name.Replace("&", string.Empty)).ToList();
                    break;
                case DialogCriteriaType.Checkbox:
                    values = dialog.CheckBoxes;
                    break;
                case DialogCriteriaType.ProcessName:
                    values = new List<string> { dialog.ProcessName };
                    break;
                default:
                    values = new List<string> { dialog.ClassName };
                    break;
            }
            values = values.Where(value => !string.IsNullOrEmpty(value)).ToList();
            if (criteria.IgnoreAllowed && values.Count == 0)
            {
                return true;
            }
            return values.Any(value => containing
                ? value.IndexOf(criteria.Value, StringComparison.OrdinalIgnoreCase) >= 0
                : string.Equals(value.Trim(), criteria.Value, StringComparison.OrdinalIgnoreCase));
        }

        private static KeyValuePair<List<SearchCriteria>, Func<BaseDialog, IDialog>> Known(List<SearchCriteria> searchCriteria, Func<BaseDialog, IDialog> create)
        {
            return new KeyValuePair<List<SearchCriteria>, Func<BaseDialog, IDialog>>(searchCriteria, create);
        }
    }
}
