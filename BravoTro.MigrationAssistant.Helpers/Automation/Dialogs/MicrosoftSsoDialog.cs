/*
 * Handles a sign-in page that Outlook shows in a hosted browser control. It submits the stored
 * credentials, then focuses the dialog and sends it a key. It is built from an already populated
 * BaseDialog, fixes its priority at WorkOrSchool and reports itself as a blocking Outlook
 * credential dialog.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Threading;
using BravoTro.MigrationAssistant.Helpers.Logging;

namespace BravoTro.MigrationAssistant.Helpers.Automation.Dialogs
{
    public class MicrosoftSsoDialog : BaseDialog
    {
        public MicrosoftSsoDialog(BaseDialog dialog) : base(dialog)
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
            get { return DialogAction.EnterCredentials; }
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
        /// Matched by the OUTLOOK process name and by the window class of the embedded Internet
        /// Explorer browser control.
        /// </summary>
        public static List<SearchCriteria> SearchCriteria = new List<SearchCriteria>
        {
            new SearchCriteria
            {
                ControlType = DialogCriteriaType.ProcessName,
                Value = "OUTLOOK"
            },
            new SearchCriteria
            {
                ControlType = DialogCriteriaType.ClassName,
                Value = "Internet Explorer_Server"
            }
        };

        /// <summary>
        /// Deals with the dialogs that ask for a login
        /// </summary>
        public override bool ExecuteAction(System.Windows.Automation.AutomationElement automationElement)
        {
            // With MaxRetry at 3 the counter runs 1, 2, 3 and the loop stops at 4, so there are at
            // most three attempts. Only an exception leads to another attempt, because a false
            // result from the submit step returns false at once.
            int retry = 1;
            while (retry <= MaxRetry)
            {
                try
                {
                    var cultureInfo = Thread.CurrentThread.CurrentUICulture;
                    if (TryToPerformAction("SubmitCredentials complete for " + UserName, () => { return _automationHelper.SubmitCredentials(automationElement, UserName, Pw, "", false); }))
                    {
                        StringBuilder sb;
                        // Once the credentials are in, the window found by Name is brought forward
                        // and sent a key. sb collects what that call reports so it can be logged.
                        Win32AutomationHelper.SetDialogFocusAndSendKey(Name, out sb);
                        LoggingHelper.Log(string.Format("MicrosoftSsoDialog  SetDialogFocusAndSendKey {0} ", sb), TraceEventType.Information);
                        return true;
                    }
                    else return false;
                }
                catch (System.Exception ex)
                {
                    // The exception is logged and swallowed so the loop can try again.
                    LoggingHelper.Log("MicrosoftSsoDialog action execution Failed.." + ex.Message, TraceEventType.Error);
                }
                retry++;
            }
            return false;
        }
    }
}
