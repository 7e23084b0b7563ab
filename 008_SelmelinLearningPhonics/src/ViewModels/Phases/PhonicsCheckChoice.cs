/*
 * Holds one choice letter with its fixed slot number and a selection flag that a view can bind to,
 * raising PropertyChanged only for IsSelected, the one value that changes after construction.
 */
using System.ComponentModel;

namespace Selmelin.Learning.Phonics.ViewModels.Phases;

/// <summary>보기 칸에 놓이는 글자 하나 — 배치 칸(Position)과 선택 여부를 가진다.</summary>
public class PhonicsCheckChoice : INotifyPropertyChanged
{
    /// <summary>보기 글자.</summary>
    public string Text { get; }

    /// <summary>배치 칸 번호.</summary>
    public int Position { get; }

    private bool _isSelected;
    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            // Assigning the current value returns early, so no event fires.
            if (_isSelected == value) return;
            _isSelected = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
        }
    }

    public PhonicsCheckChoice(string text, int position)
    {
        Text = text;
        Position = position;
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}
