using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace Selmelin.Learning.Word.Views.Phases;

/// <summary>
/// Scene code-behind: grab the input caret on load so the learner can type
/// immediately (same deferred-focus pattern as 1.3).
/// </summary>
public partial class WordStep1_2WriteView : UserControl
{
    public WordStep1_2WriteView()
    {
        InitializeComponent();
        // Deferred to Input priority so the box is laid out and focusable before focus is taken.
        Loaded += (_, _) => Dispatcher.BeginInvoke(() => Keyboard.Focus(InputBox), DispatcherPriority.Input);
    }
}
