/*
 * Code-behind for the book table phase; it only loads its XAML.
 */
using System.Windows.Controls;

namespace Selmelin.Learning.Reading.Views.Phases;

public partial class ReadingBookTableView : UserControl
{
    public ReadingBookTableView()
    {
        InitializeComponent();
    }
}
