using System.Windows.Controls;

namespace Selmelin.Learning.Word.Views;

/// <summary>
/// Learning runner view; its DataContext is set by the entrance.
/// </summary>
public partial class WordLearningView : UserControl
{
    /// <summary>
    /// DataContext stays unset here; the entrance assigns it after initialization.
    /// </summary>
    public WordLearningView()
    {
        InitializeComponent();
    }
}
