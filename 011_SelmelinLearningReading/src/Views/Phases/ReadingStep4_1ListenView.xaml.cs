/*
 * Code-behind for the listen phase; it only loads its XAML.
 */
using System.Windows.Controls;

namespace Selmelin.Learning.Reading.Views.Phases;

public partial class ReadingStep4_1ListenView : UserControl
{
    public ReadingStep4_1ListenView()
    {
        InitializeComponent();
    }
}
