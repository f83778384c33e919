using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;

namespace BravoTro.MigrationAssistant.SelleNo.ViewModel
{
    /// <summary>
    /// What the main page binds: the migration's progress lines, one a task, and the warning
    /// shown after a migration that left other stores behind.
    /// </summary>
    public class MainPageViewModel : INotifyPropertyChanged
    {
        private bool _multiStoreWarningMessageVisible;
        private string _textMultiStoreWarningValue;
        private Thickness _imageMargin;

        public event PropertyChangedEventHandler PropertyChanged;

        public ObservableCollection<ProgressLine> ProgressLines { get; } = new ObservableCollection<ProgressLine>();

        public bool MultiStoreWarningMessageVisible
        {
            get { return _multiStoreWarningMessageVisible; }
            set { _multiStoreWarningMessageVisible = value; OnPropertyChanged(nameof(MultiStoreWarningMessageVisible)); }
        }

        public string Text_MultiStoreWarning_Value
        {
            get { return _textMultiStoreWarningValue; }
            set { _textMultiStoreWarningValue = value; OnPropertyChanged(nameof(Text_MultiStoreWarning_Value)); }
        }

        public Thickness ImageMargin
        {
            get { return _imageMargin; }
            set { _imageMargin = value; OnPropertyChanged(nameof(ImageMargin)); }
        }

        public void ResetProgressLines()
        {
            ProgressLines.Clear();
        }

        /// <summary>
        /// Adds the line unless its task already has one; returns whether it was added.
        /// </summary>
        public bool AddProgressLinetoList(ProgressLine progressLine)
        {
            if (ProgressLines.Any(line => line.TaskNumber == progressLine.TaskNumber))
            {
                return false;
            }
            ProgressLines.Add(progressLine);
            return true;
        }

        /// <summary>
        /// Sets the detail text of the latest line of the task described.
        /// </summary>
        public void UpdateCurrentProgressLineDetailViewModel(string description, string detail)
        {
            var line = ProgressLines.LastOrDefault(l => l.Description == description);
            if (line != null)
            {
                Replace(line, new ProgressLine(line.TaskNumber, line.IconType, line.Description, detail));
            }
        }

        /// <summary>
        /// Marks the task's line with an error icon, or a warning icon unless isError.
        /// </summary>
        public void MarkProgressLineTaskErrored(int taskNumber, string description, bool isError = false)
        {
            var line = ProgressLines.FirstOrDefault(l => l.TaskNumber == taskNumber);
            if (line != null)
            {
                Replace(line, new ProgressLine(taskNumber, isError ? IconTypeEnum.Error : IconTypeEnum.Warning, line.Description, description));
            }
        }

        public void MarkProgressLineTaskComplete(int taskNumber)
        {
            var line = ProgressLines.FirstOrDefault(l => l.TaskNumber == taskNumber);
            if (line != null)
            {
                Replace(line, new ProgressLine(taskNumber, IconTypeEnum.Check, line.Description));
            }
        }

        private void Replace(ProgressLine oldLine, ProgressLine newLine)
        {
            ProgressLines[ProgressLines.IndexOf(oldLine)] = newLine;
        }

        private void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
