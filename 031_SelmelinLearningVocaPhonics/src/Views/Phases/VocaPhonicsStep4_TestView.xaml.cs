/*
 * Code-behind for the test step view; it only loads its XAML.
 */
using System.Windows.Controls;

namespace Selmelin.Learning.VocaPhonics.Views.Phases;

public partial class VocaPhonicsStep4_TestView : UserControl
{
    public VocaPhonicsStep4_TestView() => InitializeComponent();
}
