/*
 * Code-behind for the quiz phase; it only loads its XAML.
 */
using System.Windows.Controls;

namespace Selmelin.Learning.Reading.Views.Phases;

public partial class ReadingStep5_1QuizView : UserControl
{
    public ReadingStep5_1QuizView()
    {
        InitializeComponent();
    }
}
