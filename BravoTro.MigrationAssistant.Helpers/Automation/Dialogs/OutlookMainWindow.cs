namespace BravoTro.MigrationAssistant.Helpers.Automation.Dialogs
{
    using System;
    using System.Collections.Generic;
    using System.Windows.Automation;
    using Logging;
    using Properties;

    /// <summary>
    /// Represents the main Outlook window.
    /// </summary>
    public class OutlookMainWindow : BaseDialog
    {
        public OutlookMainWindow(BaseDialog dialog) : base(dialog)
        {
            this.Priority = DialogPriority.CannotLogon;
            this.MaxRetry = 3;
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
                return DialogAction.Ignore;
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
        /// Gets the search criteria.
        /// </summary>
        /// <value>The search criteria.</value>
        public static List<SearchCriteria> SearchCriteria = new List<SearchCriteria> {
        new SearchCriteria () { ControlType = DialogCriteriaType.ClassName, Value = "rctrl_renwnd32"
        },
        new SearchCriteria () { ControlType = DialogCriteriaType.Name, Value="Outlook"},
         new SearchCriteria () { ControlType = DialogCriteriaType.ProcessName, Value = "OUTLOOK"}
        };
    }
}
