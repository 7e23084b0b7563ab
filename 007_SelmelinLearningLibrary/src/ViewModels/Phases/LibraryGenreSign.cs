using System;
using System.Windows.Input;
using Selmelin.WPF.Common.Models.Content.Library;
using Selmelin.WPF.Common.ViewModels.Base;

namespace Selmelin.Learning.Library.ViewModels.Phases;

/// <summary>
/// 책장 왼쪽 단의 표지 — 책이 아니라 주제. 그 주제에 "이 레벨의" 책이 있으면 불이 들어온다.
/// </summary>
public sealed class LibraryGenreSign : BaseViewModel
{
    private bool _hasBooks;
    private bool _isSelected;

    public LibraryGenreSign(LibraryBranch branch, Action<int> select)
    {
        BranchId = branch.BranchId;
        Name = branch.BranchName;
        // A missing English name becomes an empty string so bindings never see null.
        NameEn = branch.BranchNameEn ?? "";
        // Selection is allowed only while the current level lights this sign; HasBooks changes
        // with each level choice.
        SelectCommand = new RelayCommand(() => select(BranchId), () => HasBooks);
    }

    public int BranchId { get; }
    public string Name { get; }
    public string NameEn { get; }
    public ICommand SelectCommand { get; }

    /// <summary>선택한 레벨에 이 주제의 책이 있는가 — 없으면 주제도 희미해진다.</summary>
    public bool HasBooks
    {
        get => _hasBooks;
        set => SetProperty(ref _hasBooks, value);
    }

    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }
}
