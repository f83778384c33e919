/*
 * Shows an About window with the app version, then on load takes the main window's size, centres
 * itself over it and fills in the Outlook and Office version strings.
 */
using BravoTro.MigrationAssistant.Helpers;
using System.Windows;

namespace BravoTro.MigrationAssistant.SelleNo
{
  /// <summary>
  /// Logique d'interaction pour AboutDialog.xaml
  /// </summary>
  public partial class AboutDialog : System.Windows.Window
  {
    public AboutDialog()
    {
      InitializeComponent();

      //## pull in version number
      VersionNumber.Text = Common.Constants.AppSettings.AppVersion;
    }

    private void Window_Loaded(object sender, System.Windows.RoutedEventArgs e)
    {
      var mainWindow = Application.Current.MainWindow;

      // Left/Top centre on the main window's Width/Height less this window's
      // ActualWidth/ActualHeight; for example, Left 100, Width 800 and ActualWidth 600 give Left
      // 200.
      Width = mainWindow.ActualWidth;
      Height = mainWindow.ActualHeight;
      Left = mainWindow.Left + (mainWindow.Width - ActualWidth) / 2;
      Top = mainWindow.Top + (mainWindow.Height - ActualHeight) / 2;

      // A null version string is shown as empty text.
      OutlookVersionText.Text = OfficeHelper.CompleteOutlookVersionString() ?? "";
      OfficeVersionText.Text = OfficeHelper.CompleteOfficeVersionString() ?? "";
    }

  }
}
