namespace BravoTro.MigrationAssistant.Helpers.Automation.Dialogs
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Threading;
    using System.Windows.Automation;
    using Logging;
    using Properties;

    internal class OutlookChooseProfile : BaseDialog
    {
        public OutlookChooseProfile(BaseDialog dialog) : base(dialog)

        {
            Priority = DialogPriority.SafeMode;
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
                return DialogAction.SelectProfile;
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
                    LoggingHelper.Log(string.Format("Outlook Choose Profile window Identified. Clicking submit attemp {0}", index), TraceEventType.Verbose);
                    if (_automationHelper.ClickOKSubmitButtonInDialog(automationElement))
                    {
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    Thread.Sleep(10000);
                    LoggingHelper.Log("Outlook Windows Security Dialog Failed " + ex.Message, TraceEventType.Error);
                }
            }
            return false;
        }

        public static List<SearchCriteria> SearchCriteria = new List<SearchCriteria> {
        new SearchCriteria () { ControlType = DialogCriteriaType.ProcessName, Value = "OUTLOOK"},

        new SearchCriteria () { ControlType = DialogCriteriaType.ClassName, Value = "#32770"},
         new SearchCriteria () { ControlType = DialogCriteriaType.Name, Value = Resources.Dialog_ChooseProfile}
        };
    }
}
