namespace BravoTro.MigrationAssistant.Helpers.Automation.Dialogs
{
    using System;
    using System.Collections.Generic;
    using System.Windows.Automation;
    using Logging;

    /// <summary>
    /// Onenote Dialog
    /// </summary>
    public class OneNote : BaseDialog
    {
        public OneNote(BaseDialog dialog) : base(dialog)
        {
            this.Priority = DialogPriority.CannotLogon;
            this.MaxRetry = 3;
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
                return false;
            }
        }

        public override bool IsBlockingDialog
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

        /// <summary>
        /// Gets the search criteria.
        /// </summary>
        /// <value>The search criteria.</value>
        public static List<SearchCriteria> SearchCriteria = new List<SearchCriteria> { 
        new SearchCriteria () { ControlType = DialogCriteriaType.Name, Value = "OneNote",
        },
        new SearchCriteria () { ControlType = DialogCriteriaType.ProcessName, Value = "ONENOTE"},
         new SearchCriteria () { ControlType = DialogCriteriaType.ClassName, Value = "Framework::CFrame"}
        };
    }
}
