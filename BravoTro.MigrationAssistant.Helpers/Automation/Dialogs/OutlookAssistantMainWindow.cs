namespace BravoTro.MigrationAssistant.Helpers.Automation.Dialogs
{
    using System.Collections.Generic;
    using System.Windows.Automation;
    using Logging;
    using Properties;

    public class OutlookAssistantMainWindow : BaseDialog
    {
        public OutlookAssistantMainWindow(BaseDialog dialog) : base(dialog)
        {
            base.Priority = DialogPriority.Base;
            base.MaxRetry = 0;
        }

        public override bool IsOutlookDialog
        {
            get
            {
                return false;
            }
        }

        public override bool IsCredential
        {
            get
            {
                return true;
            }
        }

        public override DialogAction Action
        {
            get
            {
                return DialogAction.EnterCredentials;
            }
        }

        public override bool IsBravotroDialog
        {
            get
            {
                return false;
            }
        }

        public override bool IsBlockingDialog
        {
            get
            {
                return true;
            }
        }

        public static List<SearchCriteria> SearchCriteria = new List<SearchCriteria> {
        new SearchCriteria () { ControlType = DialogCriteriaType.ProcessName, Value = "OutlookAssistant" },
        new SearchCriteria () { ControlType = DialogCriteriaType.Name, Value="Outlook Assistant"},
         new SearchCriteria () { ControlType = DialogCriteriaType.ClassName, Value = "NavigationWindow"}
        };

    }
}
