namespace BravoTro.MigrationAssistant.Helpers.Automation.Dialogs
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Windows.Automation;
    using Logging;
    using Properties;

    /// <summary>
    /// Represents instance of dialogue with title Outlook.
    /// </summary>

    public class OutlookCannotLogon : BaseDialog
    {
        public OutlookCannotLogon(BaseDialog dialog) : base(dialog)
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
                return DialogAction.ClickOk;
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
        /// <param name="automationElement">The root automation element.</param>
        /// <returns></returns>
        public override bool ExecuteAction(AutomationElement automationElement)
        {
            for (int index = 1; MaxRetry >= index; index++)
            {
                try
                {
                    if (TryToPerformAction("ClickOKSubmitButtonInDialog for " + UserName, () => _automationHelper.ClickOKSubmitButtonInDialog(automationElement)))
                    {
                        return true;
                    }


                }
                catch (Exception ex)
                {
                    LoggingHelper.Log("Outlook Windows Security Dialog execution Failed.." + ex.Message, TraceEventType.Error);
                }
            }
            return false;
        }

        /// <summary>
        /// Search element Criteria: Microsoft Outlook dialog with a cannot log on text and an OK button.
        /// </summary>
        public static List<SearchCriteria> SearchCriteria = new List<SearchCriteria> {
        new SearchCriteria () { ControlType = DialogCriteriaType.Text, Value = Resources.Dialog_OutlookCannotLogon},

        new SearchCriteria () { ControlType = DialogCriteriaType.Button, Value = Resources.Dialog_Ok},
        new SearchCriteria () { ControlType = DialogCriteriaType.Name, Value = Resources.Dialog_MicrosoftOutlook},
        };
    }
}
