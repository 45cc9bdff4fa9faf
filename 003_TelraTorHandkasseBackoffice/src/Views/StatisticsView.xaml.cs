/*
 * Code-behind for a statistics control that only loads its XAML-defined content.
 */
using System.Windows.Controls;

namespace TelraTor.Handkasse.Backoffice.Views;

public partial class StatisticsView : UserControl
{
    public StatisticsView()
    {
        InitializeComponent();
    }
}
