namespace BravoTro.MigrationAssistant.Helpers.Automation.Dialogs
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Threading;
    using System.Windows.Automation;
    using Logging;
    using Properties;

    /// <summary>
    /// Represents instance of dialogue with title Outlook.
    /// </summary>

    public class OutlookCannotStart : BaseDialog
    {
        public OutlookCannotStart(BaseDialog dialog) : base(dialog)
        {
            this.Priority = DialogPriority.CannotStart;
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
        /// Executes the action.
        /// </summary>
        /// <param name="automationElement">The root automation element.</param>
        /// <returns></returns>
        public override bool ExecuteAction(AutomationElement automationElement)
        {
            for (int index = 1; MaxRetry >= index; index++)
            {
                try
                {
                    LoggingHelper.Log(string.Format("Outlook Cannot Start. Clicking ok attempt {0}", index), TraceEventType.Verbose);
                    if (_automationHelper.ClickOKSubmitButtonInDialog(automationElement))
                    {
                        return true;
                    }

                }
                catch (Exception ex)
                {
                    Thread.Sleep(10000);
                    LoggingHelper.Log("Outlook Cannot start window Failed " + ex.Message, TraceEventType.Error);
                }
            }
            return false;
        }

        /// <summary>
        /// Search element Criteria: Microsoft Outlook dialog with a cannot open window text and an OK button.
        /// </summary>
        public static List<SearchCriteria> SearchCriteria = new List<SearchCriteria> {
        new SearchCriteria () { ControlType = DialogCriteriaType.Text, Value = Resources.Dialog_CannotOpenOutlookWindow},

        new SearchCriteria () { ControlType = DialogCriteriaType.Button, Value = Resources.Dialog_Ok},
        new SearchCriteria () { ControlType = DialogCriteriaType.Name, Value = Resources.Dialog_MicrosoftOutlook},
        };
    }
}
