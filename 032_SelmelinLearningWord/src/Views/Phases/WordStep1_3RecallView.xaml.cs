using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace Selmelin.Learning.Word.Views.Phases;

/// <summary>
/// 1.3 Recall. Scene-only code-behind: grab the input caret on load so the
/// learner can type immediately (same deferred-focus pattern as 1.2).
/// </summary>
public partial class WordStep1_3RecallView : UserControl
{
    public WordStep1_3RecallView()
    {
        InitializeComponent();
        // Deferred to Input priority so the box is laid out and focusable before focus is taken;
        // an immediate call can be ignored.
        Loaded += (_, _) => Dispatcher.BeginInvoke(() => Keyboard.Focus(InputBox), DispatcherPriority.Input);
    }
}
