/*
 * Opens the application window through TrayIconControl on every execution, and always reports
 * itself as able to execute.
 */
using System;
using System.Windows.Input;

namespace BravoTro.MigrationAssistant.SelleNo
{
    public class TrayLeftClickCommand : ICommand
    {
        public void Execute(object parameter)
        {
            TrayIconControl.OpenApplicationWindow();
        }

        public Boolean CanExecute(object parameter)
        {
            return true;
        }

        public event EventHandler CanExecuteChanged;
    }
}
