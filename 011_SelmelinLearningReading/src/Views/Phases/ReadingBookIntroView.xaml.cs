/*
 * Code-behind for the book intro phase; it only loads its XAML.
 */
using System.Windows.Controls;

namespace Selmelin.Learning.Reading.Views.Phases;

public partial class ReadingBookIntroView : UserControl
{
    public ReadingBookIntroView()
    {
        InitializeComponent();
    }
}
