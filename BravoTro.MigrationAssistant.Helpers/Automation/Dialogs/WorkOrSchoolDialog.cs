/*
 * Handles the work-or-school account prompt of the Windows account broker. It selects the account
 * and submits the stored credentials through the automation helper. It copies an existing
 * BaseDialog, sets WorkOrSchool priority and three retries, and presents itself as a blocking
 * Outlook credential dialog whose reported Action is ClickNext.
 */
using System.Collections.Generic;
using System.Diagnostics;
using BravoTro.MigrationAssistant.Helpers.Logging;

namespace BravoTro.MigrationAssistant.Helpers.Automation.Dialogs
{
    public class WorkOrSchoolDialog : BaseDialog
    {
        public WorkOrSchoolDialog(BaseDialog dialog) : base(dialog)
        {
            Priority = DialogPriority.WorkOrSchool;
            MaxRetry = 3;
        }

        public override bool IsOutlookDialog
        {
            get { return true; }
        }

        public override bool IsCredential
        {
            get { return true; }
        }

        public override DialogAction Action
        {
            get { return DialogAction.ClickNext; }
        }

        public override bool IsBravotroDialog
        {
            get { return false; }
        }

        public override bool IsBlockingDialog
        {
            get { return true; }
        }

        /// <summary>
        /// Identifies the prompt by its English text, by the broker plugin's process name and by
        /// the CoreWindow class used by modern Windows app windows.
        /// </summary>
        public static List<SearchCriteria> SearchCriteria = new List<SearchCriteria>
        {
            new SearchCriteria
            {
                ControlType = DialogCriteriaType.Text,
                Value = "Work or school account"
            },
            new SearchCriteria
            {
                ControlType = DialogCriteriaType.ProcessName,
                Value = "Microsoft.AAD.BrokerPlugin"
            },
            new SearchCriteria
            {
                ControlType = DialogCriteriaType.ClassName,
                Value = "Windows.UI.Core.CoreWindow"
            },
        };

        public override bool ExecuteAction(System.Windows.Automation.AutomationElement automationElement)
        {
            // Up to MaxRetry attempts (three by default). A false result and an exception both
            // move on to the next attempt. Only success returns early, otherwise the method ends
            // with false.
            int retry = 1;
            while (retry <= MaxRetry)
            {
                try
                {
                    if (TryToPerformAction("SelectAccountAndSubmit complete for " + UserName, () => { return _automationHelper.SelectAccountAndSubmit(automationElement, UserName, Pw, "",false); }))return true;
                }
                catch (System.Exception ex)
                {
                    LoggingHelper.Log("Work or school Dialog execution Failed.." + ex.Message, TraceEventType.Error);
                }
                retry++;
            }

            return false;
        }

    }
}
