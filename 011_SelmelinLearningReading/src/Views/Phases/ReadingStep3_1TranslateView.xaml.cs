/*
 * Code-behind for the translate phase; it only loads its XAML markup.
 */
using System.Windows.Controls;

namespace Selmelin.Learning.Reading.Views.Phases;

public partial class ReadingStep3_1TranslateView : UserControl
{
    public ReadingStep3_1TranslateView()
    {
        InitializeComponent();
    }
}
