/*
 * Code-behind for the learning view; it only loads its XAML.
 */
namespace Selmelin.Learning.VocaPhonics.Views;

public partial class VocaPhonicsLearningView : System.Windows.Controls.UserControl
{
    public VocaPhonicsLearningView() => InitializeComponent();
}
