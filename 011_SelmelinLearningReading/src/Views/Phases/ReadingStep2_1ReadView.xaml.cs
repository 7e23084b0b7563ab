using System.Windows.Controls;

namespace Selmelin.Learning.Reading.Views.Phases;

public partial class ReadingStep2_1ReadView : UserControl
{
    /// <summary>
    /// Plain code-behind; all behaviour lives in XAML bindings.
    /// </summary>
    public ReadingStep2_1ReadView()
    {
        InitializeComponent();
    }
}
