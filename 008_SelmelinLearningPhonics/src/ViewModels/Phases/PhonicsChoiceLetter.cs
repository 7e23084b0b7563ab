/*
 * Holds one letter option for a letter-choice question. Text, IsAnswer and IsAnswerVowel are fixed
 * at construction, while IsSelected, IsWrong, IsBlinking and IsAnswerRevealed are view-state flags
 * raised through SetProperty, so bound visuals update as the owner changes them.
 */
using Selmelin.WPF.Common.ViewModels.Base;

namespace Selmelin.Learning.Phonics.ViewModels.Phases;

/// <summary>글자 고르기의 보기 글자 하나와 판정 표시.</summary>
public class PhonicsChoiceLetter : BaseViewModel
{
    public PhonicsChoiceLetter(string text, bool isAnswer, bool isAnswerVowel)
    {
        Text = text;
        IsAnswer = isAnswer;
        IsAnswerVowel = isAnswerVowel;
    }

    public string Text { get; }
    public bool IsAnswer { get; }
    /// <summary>정답 글자가 모음 소리인지 — 정답 표시 색.</summary>
    public bool IsAnswerVowel { get; }

    /// <summary>
    /// The flags are independent of one another; none is set by this class itself.
    /// </summary>
    private bool _isSelected;
    public bool IsSelected { get => _isSelected; set => SetProperty(ref _isSelected, value); }

    private bool _isWrong;
    public bool IsWrong { get => _isWrong; set => SetProperty(ref _isWrong, value); }

    private bool _isBlinking;
    public bool IsBlinking { get => _isBlinking; set => SetProperty(ref _isBlinking, value); }

    private bool _isAnswerRevealed;
    public bool IsAnswerRevealed { get => _isAnswerRevealed; set => SetProperty(ref _isAnswerRevealed, value); }
}
