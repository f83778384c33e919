namespace BravoTro.MigrationAssistant.Helpers.Automation.Dialogs
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Windows.Automation;
    using Logging;
    using Properties;

    public class OfficeEnterCredentials : BaseDialog
    {
        public OfficeEnterCredentials(BaseDialog dialog) : base(dialog)
        {
            this.Priority = DialogPriority.WorkOrSchool;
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
        /// Executes the action
        /// </summary>
        /// <param name="automationElement">The automation element.</param>
        /// <returns></returns>
        public override bool ExecuteAction(AutomationElement automationElement)
        {

            for (int index = 1; MaxRetry >= index; index++)
            {
                try
                {
                    if (TryToPerformAction("SubmitCredentials complete for " + UserName, () => _automationHelper.SubmitCredentials(automationElement, UserName, Pw)))
                    {
                        return true;
                    }


                }
                catch (Exception ex)
                {
                    LoggingHelper.Log("Office Enter Credentials execution Failed.." + ex.Message, TraceEventType.Error);
                }
            }
            return false;
        }

        /// <summary>
        /// Gets the search criteria.
        /// </summary>
        /// <value>The search criteria.</value>
        public static List<SearchCriteria> SearchCriteria = new List<SearchCriteria> {
        new SearchCriteria () { ControlType = DialogCriteriaType.Text, Value = Resources.Dialog_EnterPassword
        }};
    }
}
