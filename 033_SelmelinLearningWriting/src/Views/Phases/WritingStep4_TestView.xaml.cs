/*
 * Keeps keyboard focus on the sentence input box and submits the answer to the bound test view
 * model when Enter is pressed. Focus is requested on load, on each DataContext change, and again
 * after every submission completes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Selmelin.Learning.Writing.ViewModels.Phases;

namespace Selmelin.Learning.Writing.Views.Phases;

/// <summary>
/// 라이팅 4단계: 전체 문장 테스트 뷰
/// </summary>
public partial class WritingStep4_TestView : UserControl
{
    public WritingStep4_TestView()
    {
        InitializeComponent();

        Loaded += OnLoaded;
        DataContextChanged += (s, e) => FocusInputBox();
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        FocusInputBox();
    }

    private void FocusInputBox()
    {
        // Queued at Input priority so focus is applied after pending layout and binding work, when
        // InputBox can take it.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            InputBox.Focus();
            Keyboard.Focus(InputBox);
        }), System.Windows.Threading.DispatcherPriority.Input);
    }

    private async void InputBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Return) return;

        e.Handled = true;

        if (DataContext is WritingStep4_TestViewModel vm)
        {
            // Ignores another Enter while the previous submission is still running; the key stays
            // handled.
            if (vm.IsSubmitting) return;
            await vm.SubmitAsync();
            FocusInputBox();
        }
    }
}
