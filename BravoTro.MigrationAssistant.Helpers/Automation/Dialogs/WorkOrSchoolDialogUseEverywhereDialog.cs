/*
 * Handles the account-broker prompt whose text matches the Dialog_UseAccountEverywhere resource by
 * pressing its OK or submit button. Like the other broker dialogs, it wraps an existing BaseDialog
 * with WorkOrSchool priority, three retries and a ClickNext action. It reports itself as a
 * blocking Outlook credential dialog.
 */
using System.Collections.Generic;
using System.Diagnostics;
using BravoTro.MigrationAssistant.Helpers.Logging;
using BravoTro.MigrationAssistant.Helpers.Properties;

namespace BravoTro.MigrationAssistant.Helpers.Automation.Dialogs
{
    public class WorkOrSchoolDialogUseEverywhereDialog : BaseDialog
    {
        public WorkOrSchoolDialogUseEverywhereDialog(BaseDialog dialog) : base(dialog)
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

        public static List<SearchCriteria> SearchCriteria = new List<SearchCriteria>
        {
            new SearchCriteria
            {
                // Read from the resources, so the match text follows that string rather than a
                // fixed English phrase like the one WorkOrSchoolDialog uses.
                ControlType = DialogCriteriaType.Text,
                Value = Resources.Dialog_UseAccountEverywhere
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
            int retry = 1;
            // Each pass logs its attempt number and then clicks. A false click or an exception
            // leads to another pass, and after MaxRetry passes (1 to 3 by default) the method
            // returns false.
            while (retry <= MaxRetry)
            {
                try
                {
                    LoggingHelper.Log(string.Format("Work Or School Use This Account Everywhere Dialog Executing action - submiting.{0} time",retry), TraceEventType.Transfer);
                    if (_automationHelper.ClickOKSubmitButtonInDialog(automationElement))
                        return true;
                }
                catch (System.Exception ex)
                {
                    // Swallowing the exception keeps the retry loop going.
                    LoggingHelper.Log("Work Or School Use This Account Everywhere execution Failed.." + ex.Message, TraceEventType.Error);
                }
                retry++;
            }

            return false;
        }

    }
}
