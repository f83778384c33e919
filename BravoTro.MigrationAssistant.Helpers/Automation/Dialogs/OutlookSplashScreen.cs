namespace BravoTro.MigrationAssistant.Helpers.Automation.Dialogs
{
    using System;
    using System.Collections.Generic;
    using System.Windows.Automation;
    using Logging;
    using Properties;

    internal class OutlookSplashScreen : BaseDialog
    {
        public OutlookSplashScreen(BaseDialog dialog) : base(dialog)
        {
            Priority = DialogPriority.Credentials;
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

        /// <summary>
        /// Gets the search criteria.
        /// </summary>
        /// <value>The search criteria.</value>
        public static List<SearchCriteria> SearchCriteria = new List<SearchCriteria> {
        new SearchCriteria () { ControlType = DialogCriteriaType.Text, Value = Resources.Dialog_Processing, IgnoreAllowed = true
        },
        new SearchCriteria () { ControlType = DialogCriteriaType.ProcessName, Value = "OUTLOOK"},
         new SearchCriteria () { ControlType = DialogCriteriaType.ClassName, Value = "MsoSplash"}
        };
    }
}
