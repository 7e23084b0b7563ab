/*
 * Code-behind for the words phase; it only loads its XAML.
 */
using System.Windows.Controls;

namespace Selmelin.Learning.Reading.Views.Phases;

public partial class ReadingStep1_1WordsView : UserControl
{
    public ReadingStep1_1WordsView()
    {
        InitializeComponent();
    }
}
