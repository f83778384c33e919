/*
 * Holds the values for one line of task progress. Extra detail is kept and shown only for
 * problems.
 */
using System;
using System.ComponentModel;
using System.Windows;
using BravoTro.MigrationAssistant.Common.Constants;

namespace BravoTro.MigrationAssistant.SelleNo.ViewModel
{
    public class ProgressLine
    {
        public int TaskNumber;
        public IconTypeEnum IconType;
        public string Description;
        public bool ShowDetail;
        public string DetailLine1;
        public string DetailLine2;

        public ProgressLine(int taskNumberInt, IconTypeEnum it, string desc, string dl1 = "", string dl2 = "")
        {
            TaskNumber = taskNumberInt;
            IconType = it;
            Description = desc;

            // If certain items are needed to be shown
            if (!String.IsNullOrEmpty(dl1))
            {
                // Ignore dl1 in the case where there is no issue
                ShowDetail = (IconType == IconTypeEnum.Error || IconType == IconTypeEnum.Warning);
                DetailLine1 = dl1;
                DetailLine2 = dl2;
            }
        }
    }
}
