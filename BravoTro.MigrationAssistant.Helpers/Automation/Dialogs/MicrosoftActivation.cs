using BravoTro.MigrationAssistant.Helpers.Logging;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows.Automation;

namespace BravoTro.MigrationAssistant.Helpers.Automation.Dialogs
{

    public class MicrosoftActivation : BaseDialog
    {
        public MicrosoftActivation(BaseDialog dialog) : base(dialog)
        {
            this.Priority = DialogPriority.Credentials;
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
                return DialogAction.ClickNext;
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
                    LoggingHelper.Log(string.Format("Closing Microsoft Activation Wizard Executing action..{0} time", index), TraceEventType.Verbose);
                    if (_automationHelper.CloseDialog(automationElement))
                    {
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    LoggingHelper.Log("Closing Microsoft Activation Wizard execution Failed.." + ex.Message, TraceEventType.Error);
                }
            }
            return false;
        }

        /// <summary>
        /// Search element Criteria: window named Microsoft Office Activation Wizard.
        /// </summary>
        public static List<SearchCriteria> SearchCriteria = new List<SearchCriteria> {
        new SearchCriteria () {
            ControlType = DialogCriteriaType.Name,
            Value="Microsoft Office Activation Wizard"
        }
         };
    }
}
