namespace BravoTro.MigrationAssistant.Helpers.Automation.Dialogs
{
    using System.Collections.Generic;
    using System.Windows.Automation;
    using Logging;
    using Properties;

    /// <summary>
    /// Outlook came up with modal window asking to define account type.
    /// </summary>
    public class OutlookAddAccount : BaseDialog
    {
        public OutlookAddAccount(BaseDialog dialog) : base(dialog)
        {
            Priority = DialogPriority.CannotLogon;
            MaxRetry = 3;
        }

        public override bool IsOutlookDialog
        {
            get
            {
                return true;
            }
        }

        public override bool IsCredential
        {
            get
            {
                return false;
            }
        }

        public override DialogAction Action
        {
            get
            {
                return DialogAction.Report;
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

        /// <summary>
        /// Search element Criteria: add account dialog with a choose account type text and an OK button.
        /// </summary>
        public static List<SearchCriteria> SearchCriteria = new List<SearchCriteria> { 
        new SearchCriteria () { ControlType = DialogCriteriaType.Text, Value = Resources.Dialog_ChooseAccountType
        },
        new SearchCriteria () { ControlType = DialogCriteriaType.Button, Value = Resources.Dialog_Ok },
        new SearchCriteria () { ControlType = DialogCriteriaType.Name, Value = Resources.Dialog_AddAccount }
        };
    }
}
