/*
 * Code-behind for the listening step view; it only loads its XAML.
 */
using System.Windows.Controls;

namespace Selmelin.Learning.VocaPhonics.Views.Phases;

public partial class VocaPhonicsStep3_ListenView : UserControl
{
    public VocaPhonicsStep3_ListenView() => InitializeComponent();
}
