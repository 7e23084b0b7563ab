/*
 * WPF user control for one book page, exposing two playback commands and a unit header as
 * dependency properties so the page's XAML and its host can bind them. Both commands start as null
 * and the header starts as an empty string.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Selmelin.Learning.Phonics.Views;

/// <summary>
/// 학습책 — 한 장.
/// 🔊 = 들려주기. PlayWordCommand / PlayLettersCommand 연결.
/// 제목은 UnitHeader.
/// </summary>
public partial class PhonicsBookPageControl : UserControl
{
    /// <summary>
    /// Registered without metadata, so the value stays null until a binding or setter supplies a
    /// command.
    /// </summary>
    public static readonly DependencyProperty PlayWordCommandProperty =
        DependencyProperty.Register(nameof(PlayWordCommand), typeof(ICommand), typeof(PhonicsBookPageControl));

    public static readonly DependencyProperty PlayLettersCommandProperty =
        DependencyProperty.Register(nameof(PlayLettersCommand), typeof(ICommand), typeof(PhonicsBookPageControl));

    /// <summary>
    /// 단원 제목 — 기본값은 빈 문자열.
    /// </summary>
    public static readonly DependencyProperty UnitHeaderProperty =
        DependencyProperty.Register(nameof(UnitHeader), typeof(string), typeof(PhonicsBookPageControl),
            new PropertyMetadata(""));

    public ICommand? PlayWordCommand
    {
        get => (ICommand?)GetValue(PlayWordCommandProperty);
        set => SetValue(PlayWordCommandProperty, value);
    }

    public ICommand? PlayLettersCommand
    {
        get => (ICommand?)GetValue(PlayLettersCommandProperty);
        set => SetValue(PlayLettersCommandProperty, value);
    }

    /// <summary>
    /// The CLR wrapper only forwards to GetValue and SetValue, so bindings that go straight to the
    /// dependency property bypass it.
    /// </summary>
    public string UnitHeader
    {
        get => (string)GetValue(UnitHeaderProperty);
        set => SetValue(UnitHeaderProperty, value);
    }

    public PhonicsBookPageControl()
    {
        InitializeComponent();
    }
}
