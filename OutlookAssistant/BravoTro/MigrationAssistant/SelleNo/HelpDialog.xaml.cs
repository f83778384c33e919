using System.Windows;

namespace BravoTro.MigrationAssistant.SelleNo
{
  /// <summary>
  /// The help text, opened from the Help menu of the welcome, sign-in and main pages; Close (or
  /// Esc) closes it.
  /// </summary>
  public partial class HelpDialog : Window
  {
    public HelpDialog()
    {
      InitializeComponent();
    }
  }
}
