/*
 * Holds one word picture in the left column of the line-matching board. The word and row are
 * fixed, while the image, its stretch mode and the selected, locked and blinking flags can change.
 * Top uses the same row layout as the letters, so row 0 sits at 20 and row 1 at 180.
 */
using System.Windows.Media;
using Selmelin.WPF.Common.ViewModels.Base;

namespace Selmelin.Learning.Phonics.ViewModels.Phases;

/// <summary>선 잇기 왼쪽 — 단어 그림 하나(Row번째 줄).</summary>
public class PhonicsMatchPicture : BaseViewModel
{
    public PhonicsMatchPicture(string word, int row)
    {
        Word = word;
        Row = row;
    }

    public string Word { get; }
    public int Row { get; }
    public double Top => PhonicsMatchLineBoard.RowTop(Row);

    private ImageSource? _image;
    public ImageSource? Image { get => _image; set => SetProperty(ref _image, value); }

    /// <summary>
    /// UniformToFill is the starting mode: it fills the slot while keeping the aspect ratio, which
    /// can crop the image.
    /// </summary>
    private Stretch _imageStretch = Stretch.UniformToFill;
    public Stretch ImageStretch { get => _imageStretch; set => SetProperty(ref _imageStretch, value); }

    private bool _isSelected;
    public bool IsSelected { get => _isSelected; set => SetProperty(ref _isSelected, value); }

    private bool _isLocked;
    public bool IsLocked { get => _isLocked; set => SetProperty(ref _isLocked, value); }

    private bool _isBlinking;
    public bool IsBlinking { get => _isBlinking; set => SetProperty(ref _isBlinking, value); }
}
