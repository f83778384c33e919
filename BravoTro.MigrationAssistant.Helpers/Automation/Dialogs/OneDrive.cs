namespace BravoTro.MigrationAssistant.Helpers.Automation.Dialogs
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Windows.Automation;
    using Logging;

    /// <summary>
    /// OneDrive dialog
    /// </summary>
    public class OneDrive : BaseDialog
    {
        public OneDrive(BaseDialog dialog) : base(dialog)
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
                    LoggingHelper.Log(string.Format("Microsoft OneDrive working Executing action..{0} time", index), TraceEventType.Verbose);
                    if (_automationHelper.CloseDialog(automationElement))
                    {
                        return true;
                    }

                }
                catch (Exception ex)
                {
                    LoggingHelper.Log("Microsoft OneDrive close execute action Failed.." + ex.Message, TraceEventType.Error);
                }

            }
            return false;
        }

        /// <summary>
        /// Gets the search criteria.
        /// </summary>
        /// <value>The search criteria.</value>
        public static List<SearchCriteria> SearchCriteria = new List<SearchCriteria> {

        new SearchCriteria () { ControlType = DialogCriteriaType.Name, Value = "Microsoft OneDrive",
        },
        new SearchCriteria () { ControlType = DialogCriteriaType.ProcessName, Value = "OneDrive"}
        };
    }
}
