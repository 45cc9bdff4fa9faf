/*
 * Code-behind that only loads the view's XAML markup; no logic.
 */
using System.Windows.Controls;

namespace TelraTor.Handkasse.Backoffice.Views;

public partial class HelpView : UserControl
{
    public HelpView()
    {
        InitializeComponent();
    }
}
