/*
 * Represents one quiz choice: Value is what gets compared with the answer, Text is shown, and IsOx
 * hides the number. Pressing it passes this instance to the owning quiz's callback, which then
 * sets Look and Tag.
 */
using System.Windows.Input;
using Selmelin.WPF.Common.ViewModels.Base;

namespace Selmelin.Learning.Library.ViewModels.Phases;

/// <summary>퀴즈의 보기 하나. 누르면 고른 보기를 넘긴다.</summary>
public sealed class LibraryQuizOption : BaseViewModel
{
    public LibraryQuizOption(string value, string text, bool isOx, Action<LibraryQuizOption> pick)
    {
        Value = value;
        Text = text;
        IsOx = isOx;
        PickCommand = new RelayCommand(() => pick(this));
    }

    public string Value { get; }
    public string Text { get; }
    public bool IsOx { get; }
    public bool IsKorean { get; init; }

    /// <summary>OX 문제는 번호를 적지 않는다.</summary>
    public string NumText => IsOx ? "" : Value;

    private string _look = "Idle";
    public string Look { get => _look; set => SetProperty(ref _look, value); }

    private string _tag = "";
    /// <summary>
    /// HasTag is computed from Tag, so its change is raised by hand.
    /// </summary>
    public string Tag { get => _tag; set { SetProperty(ref _tag, value); OnPropertyChanged(nameof(HasTag)); } }
    public bool HasTag => Tag.Length > 0;

    public ICommand PickCommand { get; }
}
