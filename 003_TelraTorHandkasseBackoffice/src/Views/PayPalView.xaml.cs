using System.Windows.Controls;
namespace TelraTor.Handkasse.Backoffice.Views;
public partial class PayPalView : UserControl { public PayPalView() { InitializeComponent(); } }
