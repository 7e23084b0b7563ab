/*
 * Code-behind that only loads the XAML layout for this reading step.
 */
using System.Windows.Controls;

namespace Selmelin.Learning.Reading.Views.Phases;

public partial class ReadingStep5_1FillView : UserControl
{
    public ReadingStep5_1FillView()
    {
        InitializeComponent();
    }
}
