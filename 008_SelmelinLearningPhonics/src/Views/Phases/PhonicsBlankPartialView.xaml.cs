/*
 * Lets the learner type an answer even after the answer box has lost focus. Window-level preview
 * handlers append printable text, delete with Backspace and submit with Enter directly on the view
 * model. They act only while the box lacks keyboard focus, so a keystroke is never counted both by
 * the box and by the window. The view model gets a callback that retries focusing the box, and the
 * window handlers are added on load and removed on unload.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Selmelin.Learning.Phonics.ViewModels.Phases;

namespace Selmelin.Learning.Phonics.Views.Phases;

/// <summary>
/// PhonicsBlankPartialView.xaml.cs
///
/// キー入力はウィンドウレベルの PreviewTextInput で直接受け取ります。
/// フォーカスが TextBox にある場合は TextBox が自然に処理し、
/// フォーカスが外れている場合のみ ViewModel に直書きします。
/// これにより TextBox のイベントと二重に発火することがありません。
/// </summary>
public partial class PhonicsBlankPartialView : UserControl
{
    /// <summary>
    /// The window whose preview events were subscribed, kept so Unloaded removes the handlers from
    /// that same instance.
    /// </summary>
    private Window? _window;

    public PhonicsBlankPartialView()
    {
        InitializeComponent();

        Unloaded += View_Unloaded;
        // AttachViewModel can run both here and on load, and each call reassigns the focus
        // callback and calls OnViewLoaded again.
        DataContextChanged += (_, _) => AttachViewModel();
    }

    private PhonicsBlankPartialViewModel? Vm
        => DataContext as PhonicsBlankPartialViewModel;

    private void View_Loaded(object sender, RoutedEventArgs e)
    {
        // GetWindow yields null when the control is not yet inside a window; then no keys are
        // hooked, but the view model is still attached.
        _window = Window.GetWindow(this);
        if (_window != null)
        {
            _window.PreviewTextInput += Window_PreviewTextInput;
            _window.PreviewKeyDown += Window_PreviewKeyDown;
        }
        AttachViewModel();
    }

    private void AttachViewModel()
    {
        var vm = Vm;
        if (vm == null) return;

        vm.FocusInputRequested = FocusAnswerBox;
        vm.OnViewLoaded();
    }

    private void View_Unloaded(object sender, RoutedEventArgs e)
    {
        if (_window != null)
        {
            _window.PreviewTextInput -= Window_PreviewTextInput;
            _window.PreviewKeyDown -= Window_PreviewKeyDown;
            // Clearing the field lets a later load subscribe afresh without leaving a second set
            // of handlers.
            _window = null;
        }
    }

    /// <summary>
    /// 入力フォームへフォーカスを戻すときに呼ばれます。一度では間に合わないこと
    /// があるので数回試行します。
    /// </summary>
    private void FocusAnswerBox()
    {
        _ = FocusAnswerBoxRetryAsync();
    }

    private async Task FocusAnswerBoxRetryAsync()
    {
        // At most 10 tries 50 ms apart, about half a second, after which it gives up silently.
        for (int i = 0; i < 10; i++)
        {
            // Input priority is below layout and render priorities, so pending layout runs before
            // the focus attempt.
            await Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, new Action(() =>
            {
                AnswerBox.Focus();
                Keyboard.Focus(AnswerBox);
            }));
            if (AnswerBox.IsKeyboardFocused) return;
            await Task.Delay(50);
        }
    }

    /// <summary>
    /// ウィンドウレベルのキー入力受付。
    /// フォーカスが TextBox にある場合は TextBox が自然に処理するので何もしない。
    /// フォーカスが外れている場合のみ直接受け取る。
    /// </summary>
    private void Window_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        var vm = Vm;
        // Typing is ignored while the start screen shows or once the question is answered.
        if (vm == null || vm.IsStartVisible || vm.IsAnswered) return;

        // TextBox にフォーカスがあれば TextBox 側に任せる（二重入力防止）
        if (AnswerBox.IsKeyboardFocusWithin) return;

        // フォーカスが外れている場合のみ直接入力する
        if (string.IsNullOrEmpty(e.Text) || char.IsControl(e.Text[0])) return;

        // Example: with MaxInputLength 5, "abcd" plus "ef" gives "abcdef", which is cut to
        // "abcde".
        var newText = vm.InputText + e.Text;
        vm.InputText = newText.Length <= vm.MaxInputLength
            ? newText
            : newText[..vm.MaxInputLength];

        // Moving the caret to the end means typing continues after the text once the box regains
        // focus.
        AnswerBox.CaretIndex = vm.InputText.Length;
        FocusAnswerBox();
        e.Handled = true;
    }

    /// <summary>
    /// Enter キーおよび BackSpace キーのウィンドウレベル受付。
    /// フォーカスが TextBox にある場合は TextBox が処理するので何もしない。
    /// </summary>
    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        var vm = Vm;
        // Enter is passed to SubmitCommand even after answering, unlike text and Backspace.
        if (vm == null || vm.IsStartVisible) return;

        // フォーカスが TextBox にある場合は TextBox 側に任せる
        if (AnswerBox.IsKeyboardFocusWithin) return;

        if (e.Key == Key.Enter)
        {
            vm.SubmitCommand.Execute(null);
            FocusAnswerBox();
            e.Handled = true;
        }
        else if (e.Key == Key.Back && !vm.IsAnswered && vm.InputText.Length > 0)
        {
            // The Length > 0 check above keeps this slice from failing on empty input.
            vm.InputText = vm.InputText[..^1];
            AnswerBox.CaretIndex = vm.InputText.Length;
            FocusAnswerBox();
            e.Handled = true;
        }
    }
}
