/*
 * Code-behind for a branded user control whose constructor just loads its markup-defined layout.
 */
using System.Windows.Controls;

namespace TelraTor.Handkasse.Backoffice.Controls;

public partial class BrandMark : UserControl
{
    public BrandMark()
    {
        InitializeComponent();
    }
}
