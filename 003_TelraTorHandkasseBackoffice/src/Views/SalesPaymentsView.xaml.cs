using System.Windows.Controls;
namespace TelraTor.Handkasse.Backoffice.Views;
public partial class SalesPaymentsView : UserControl { public SalesPaymentsView() { InitializeComponent(); } }
