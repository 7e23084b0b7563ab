using System;
using System.Windows.Input;
using Selmelin.WPF.Common.ViewModels.Base;

namespace Selmelin.Learning.Library.ViewModels.Phases;

/// <summary>
/// 도서관 빈 벽에 박힌 레벨 손잡이. 책이 없는 레벨은 희미하다.
/// </summary>
public sealed class LibraryLevelChip : BaseViewModel
{
    public const string TipNoBooks = "이 레벨에는 아직 책이 없어요";
    public const string TipLocked = "둘러볼 수 있어요 · 읽기는 내 레벨 책만";

    private bool _isSelected;

    public LibraryLevelChip(int level, bool hasBooks, Action<int> select)
    {
        Level = level;
        HasBooks = hasBooks;
        // A chip without books cannot be selected, since the command's CanExecute is false.
        SelectCommand = new RelayCommand(() => select(level), () => HasBooks);
    }

    public int Level { get; }
    public string Label => Level.ToString();
    public bool HasBooks { get; }
    public ICommand SelectCommand { get; }

    public bool IsMine { get; init; }

    /// <summary>내 레벨보다 위 — 볼 수는 있으나 건드릴 수 없다.</summary>
    public bool IsLocked { get; init; }

    /// <summary>이 레벨에는 아직 책이 없다.</summary>
    public bool IsDim => !HasBooks;

    /// <summary>손잡이의 설명 — 책이 없거나 잠긴 레벨에만 붙는다.</summary>
    public string? Tip => HasBooks ? (IsLocked ? TipLocked : null) : TipNoBooks;

    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }
}
