/*
 * Code-behind for the intro view; it only loads its XAML.
 */
namespace Selmelin.Learning.VocaPhonics.Views;

public partial class VocaPhonicsIntroView : System.Windows.Controls.UserControl
{
    public VocaPhonicsIntroView() => InitializeComponent();
}
