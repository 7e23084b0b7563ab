/*
 * Code-behind for a confirmation card that exposes its message, two button labels and two commands
 * as dependency properties so a parent view can bind them. FocusSecondary moves keyboard focus to
 * the SecondaryButton element from the XAML.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Selmelin.Learning.LevelTest.Views.Controls;

/// <summary>시험 화면 위에 뜨는 확인 카드 — 글 한 줄과 두 버튼.</summary>
public partial class ExamPopupCard : UserControl
{
    /// <summary>
    /// Registered without metadata, so every property defaults to null and has no change callback;
    /// the XAML bindings alone turn values into visuals.
    /// </summary>
    public static readonly DependencyProperty MessageProperty =
        DependencyProperty.Register(nameof(Message), typeof(string), typeof(ExamPopupCard));
    public static readonly DependencyProperty PrimaryTextProperty =
        DependencyProperty.Register(nameof(PrimaryText), typeof(string), typeof(ExamPopupCard));
    public static readonly DependencyProperty SecondaryTextProperty =
        DependencyProperty.Register(nameof(SecondaryText), typeof(string), typeof(ExamPopupCard));
    public static readonly DependencyProperty PrimaryCommandProperty =
        DependencyProperty.Register(nameof(PrimaryCommand), typeof(ICommand), typeof(ExamPopupCard));
    public static readonly DependencyProperty SecondaryCommandProperty =
        DependencyProperty.Register(nameof(SecondaryCommand), typeof(ICommand), typeof(ExamPopupCard));

    public ExamPopupCard() => InitializeComponent();

    /// <summary>
    /// The wrappers only call GetValue and SetValue, because WPF bindings bypass CLR setters; logic
    /// placed here would not run for bound values.
    /// </summary>
    public string? Message { get => (string?)GetValue(MessageProperty); set => SetValue(MessageProperty, value); }
    public string? PrimaryText { get => (string?)GetValue(PrimaryTextProperty); set => SetValue(PrimaryTextProperty, value); }
    public string? SecondaryText { get => (string?)GetValue(SecondaryTextProperty); set => SetValue(SecondaryTextProperty, value); }
    public ICommand? PrimaryCommand { get => (ICommand?)GetValue(PrimaryCommandProperty); set => SetValue(PrimaryCommandProperty, value); }
    public ICommand? SecondaryCommand { get => (ICommand?)GetValue(SecondaryCommandProperty); set => SetValue(SecondaryCommandProperty, value); }

    public void FocusSecondary() => SecondaryButton.Focus();
}
