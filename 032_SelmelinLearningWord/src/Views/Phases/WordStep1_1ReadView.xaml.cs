using System.Windows.Controls;

namespace Selmelin.Learning.Word.Views.Phases;

/// <summary>
/// Scene-only code-behind; this view is just the host's VM binding point.
/// </summary>
public partial class WordStep1_1ReadView : UserControl
{
    public WordStep1_1ReadView()
    {
        // No logic here; bindings come from the host's view model.
        InitializeComponent();
    }
}
