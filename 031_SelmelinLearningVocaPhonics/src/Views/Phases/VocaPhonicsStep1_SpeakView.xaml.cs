/*
 * Code-behind for the speaking step view; it only loads its XAML.
 */
using System.Windows.Controls;

namespace Selmelin.Learning.VocaPhonics.Views.Phases;

public partial class VocaPhonicsStep1_SpeakView : UserControl
{
    public VocaPhonicsStep1_SpeakView() => InitializeComponent();
}
