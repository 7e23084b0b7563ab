using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Selmelin.Learning.Writing.ViewModels.Phases;

namespace Selmelin.Learning.Writing.Views.Phases;

/// <summary>
/// 라이팅 3단계: 패턴 단어 영작 연습 뷰
/// </summary>
public partial class WritingStep3_PracticeView : UserControl
{
    public WritingStep3_PracticeView()
    {
        InitializeComponent();

        // 컨트롤 로드 시 포커스 설정 (Step 1과 동일 패턴)
        Loaded += OnLoaded;
        // 뷰 전환(새 ViewModel 바인딩) 시 포커스 설정
        DataContextChanged += (s, e) => FocusInputBox();
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        FocusInputBox();
    }

    private void FocusInputBox()
    {
        // Input priority defers the focus until pending layout has run, so the TextBox can take
        // focus.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            InputBox.Focus();
            Keyboard.Focus(InputBox);
        }), System.Windows.Threading.DispatcherPriority.Input);
    }

    private async void InputBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Only Space and Enter submit; every other key types normally.
        if (e.Key != Key.Space && e.Key != Key.Return) return;

        e.Handled = true;

        // The space is swallowed even when no matching view model is attached.
        if (DataContext is WritingStep3_PracticeViewModel vm)
        {
            await vm.SubmitAsync();

            // 처리가 끝난 후 포커스 다시 주기
            FocusInputBox();
        }
    }
}
