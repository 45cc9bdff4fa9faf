/*
 * Code-behind that only loads the control's XAML-defined content in its constructor.
 */
using System.Windows.Controls;
namespace TelraTor.Handkasse.Backoffice.Views;

public partial class PlaceholderView : UserControl
{
    public PlaceholderView() { InitializeComponent(); }
}
