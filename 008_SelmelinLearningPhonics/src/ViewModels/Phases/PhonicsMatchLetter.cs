/*
 * Holds one letter in the right-hand column of the line-matching board. The text, row, index of
 * the matching picture and vowel flag are fixed in the constructor. The selected, locked, blinking
 * and answer-revealed flags change during play. Top comes from the board's row layout, so the
 * letter lines up with the picture in the same row.
 */
using Selmelin.WPF.Common.ViewModels.Base;

namespace Selmelin.Learning.Phonics.ViewModels.Phases;

/// <summary>선 잇기 오른쪽 — 글자 하나(Row번째 줄). 짝이 되는 그림 줄은 AnswerPictureIndex.</summary>
public class PhonicsMatchLetter : BaseViewModel
{
    public PhonicsMatchLetter(string text, int row, int answerPictureIndex, bool isVowel)
    {
        Text = text;
        Row = row;
        AnswerPictureIndex = answerPictureIndex;
        IsVowel = isVowel;
    }

    public string Text { get; }
    public int Row { get; }
    public int AnswerPictureIndex { get; }
    public bool IsVowel { get; }
    /// <summary>
    /// Row 2 gives 20 + 2 × (140 + 20) = 340.
    /// </summary>
    public double Top => PhonicsMatchLineBoard.RowTop(Row);

    private bool _isSelected;
    public bool IsSelected { get => _isSelected; set => SetProperty(ref _isSelected, value); }

    private bool _isLocked;
    public bool IsLocked { get => _isLocked; set => SetProperty(ref _isLocked, value); }

    private bool _isBlinking;
    public bool IsBlinking { get => _isBlinking; set => SetProperty(ref _isBlinking, value); }

    private bool _isAnswerRevealed;
    public bool IsAnswerRevealed { get => _isAnswerRevealed; set => SetProperty(ref _isAnswerRevealed, value); }
}
