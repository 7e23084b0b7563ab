/*
 * Code-behind for the session start view; it only loads its XAML.
 */
namespace Selmelin.Learning.VocaPhonics.Views.Phases;

public partial class VocaPhonicsSessionStartView : System.Windows.Controls.UserControl
{
    public VocaPhonicsSessionStartView() => InitializeComponent();
}
