/*
 * Code-behind for the result step view; it only loads its XAML.
 */
using System.Windows.Controls;

namespace Selmelin.Learning.VocaPhonics.Views.Phases;

public partial class VocaPhonicsStep5_ResultView : UserControl
{
    public VocaPhonicsStep5_ResultView() => InitializeComponent();
}
