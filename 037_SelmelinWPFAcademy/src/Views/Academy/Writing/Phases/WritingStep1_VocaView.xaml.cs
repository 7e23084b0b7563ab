using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Selmelin.WPF.Academy.ViewModels.Academy.Writing.Phases;

namespace Selmelin.WPF.Academy.Views.Academy.Writing.Phases;

/// <summary>
/// Step 1 (Voca) 뷰
/// </summary>
public partial class WritingStep1_VocaView : UserControl
{
    public WritingStep1_VocaView()
    {
        InitializeComponent();

        // UI 요소(TextBox)가 로드되거나 데이터가 바뀔 때 포커스를 잡습니다.
        Loaded += OnLoaded;
        // A new view model can arrive while the same view is reused, with no new Loaded event, so
        // focus is requested again here.
        DataContextChanged += (_, _) => FocusInputBox();
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        FocusInputBox();
    }

    private void FocusInputBox()
    {
        // 비동기 디스패치를 통해 포커스 처리 (UI 업데이트 직후 실행 보장)
        Dispatcher.BeginInvoke(new Action(() =>
        {
            // Focus() alone may not move keyboard focus when another focus scope holds it, so
            // Keyboard.Focus is called too.
            InputBox.Focus();
            Keyboard.Focus(InputBox);
        }), System.Windows.Threading.DispatcherPriority.Input);
    }

    private async void InputBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Space 또는 Enter 감지
        if (e.Key != Key.Space && e.Key != Key.Return)
            return;

        // Marking the key as handled keeps the space or newline from reaching the TextBox text.
        e.Handled = true; // 이벤트 전파 차단

        // If any other view model is set, the key is swallowed and nothing is submitted.
        if (DataContext is WritingStep1_VocaViewModel vm)
        {
            // VM이 SubmitAsync 내에서 처리를 완료하도록 함
            await vm.SubmitAsync();

            // [중요] 한 문제를 맞추고 다음 단어로 넘어가 InputBox가 유지되는 경우를 대비해
            // 처리가 완료된 후 다시 한번 포커스를 요청합니다.
            FocusInputBox();
        }
    }
}
