namespace BravoTro.MigrationAssistant.Helpers.Automation.Dialogs
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Windows.Automation;
    using Logging;

    /// <summary>
    /// Splash screen pop up when you open outlook- this happens randomnoly it seems
    /// </summary>
    internal class OpeningOutlookSplash : BaseDialog
    {
        public OpeningOutlookSplash(BaseDialog dialog) : base(dialog)
        {
            Priority = DialogPriority.OutlookSplash;
            MaxRetry = 1;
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
                return DialogAction.Wait;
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
        /// <param name="automationElement">The AutomationElement.</param>
        /// <returns></returns>
        public override bool ExecuteAction(AutomationElement automationElement)
        {
            for (var index = 1; MaxRetry >= index; index++)
            {
                try
                {
                    LoggingHelper.Log(string.Format("Outlook splash screen popup Executing action..{0} time", index), TraceEventType.Verbose);
                }
                catch (Exception ex)
                {
                    LoggingHelper.Log("Outlook splash screen popup execute action Failed.." + ex.Message, TraceEventType.Error);
                }
            }
            return false;
        }

        /// <summary>
        /// Gets the search criteria.
        /// </summary>
        /// <value>The search criteria.</value>
        public static List<SearchCriteria> SearchCriteria = new List<SearchCriteria> { 
        new SearchCriteria () { ControlType = DialogCriteriaType.ProcessName, Value = "OUTLOOK",
        },
        new SearchCriteria () { ControlType = DialogCriteriaType.Name, Value = "Opening - Outlook"},
         new SearchCriteria () { ControlType = DialogCriteriaType.ClassName, Value = "MsoSplash"}
        };
    }
}
