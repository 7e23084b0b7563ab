using System.Windows.Controls;

namespace Selmelin.Learning.Word.Views.Phases;

/// <summary>
/// Scene-only code-behind. The layout hosts the shared intro frame;
/// this view is just the host's VM binding point.
/// </summary>
public partial class WordIntroView : UserControl
{
    public WordIntroView()
    {
        // No logic here; bindings come from the host's view model.
        InitializeComponent();
    }
}
