/*
 * Represents one line drawn from a picture to a letter. Its endpoints are recomputed from the two
 * rows on every read, and two flags mark it correct or wrong.
 */
using Selmelin.WPF.Common.ViewModels.Base;

namespace Selmelin.Learning.Phonics.ViewModels.Phases;

/// <summary>그림과 글자를 이은 선 하나 — 판 좌표의 양 끝과 판정 표시.</summary>
public class PhonicsMatchLink : BaseViewModel
{
    public PhonicsMatchLink(PhonicsMatchPicture picture, PhonicsMatchLetter letter)
    {
        Picture = picture;
        Letter = letter;
    }

    public PhonicsMatchPicture Picture { get; }
    public PhonicsMatchLetter Letter { get; }
    public double X1 => PhonicsMatchLineBoard.PictureAnchorX;
    /// <summary>
    /// Both Y values are row centres. A link from picture row 0 to letter row 1 runs from (210, 90)
    /// to (830, 250), since 20 + 0 + 70 = 90 and 20 + 160 + 70 = 250.
    /// </summary>
    public double Y1 => PhonicsMatchLineBoard.RowCenterY(Picture.Row);
    public double X2 => PhonicsMatchLineBoard.LetterAnchorX;
    public double Y2 => PhonicsMatchLineBoard.RowCenterY(Letter.Row);

    private bool _isCorrect;
    public bool IsCorrect { get => _isCorrect; set => SetProperty(ref _isCorrect, value); }

    private bool _isWrong;
    public bool IsWrong { get => _isWrong; set => SetProperty(ref _isWrong, value); }
}
