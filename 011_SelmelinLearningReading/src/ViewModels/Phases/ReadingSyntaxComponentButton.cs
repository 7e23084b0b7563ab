using System.Collections.ObjectModel;
using Selmelin.Learning.Reading.Services;
using static Selmelin.Learning.Reading.Services.ReadingSyntaxRule;
using Selmelin.WPF.Common.ViewModels.Base;

namespace Selmelin.Learning.Reading.ViewModels.Phases;

/// <summary>구문 표시 화면의 단어 칸 하나.</summary>
public class ReadingSyntaxWordCell : BaseViewModel {
    /// <summary>
    /// Properties the view changes while marking raise change notices through SetProperty; Text,
    /// WordIndex and HasGap are set once and raise none.
    /// </summary>
    private bool _isSelected;
    private string? _fixedLabel;
    private bool _isLocked;
    private bool _hasSlash;
    private bool _isSlashDrawn;

    /// <summary>이 자리가 골라졌나</summary>
    public bool IsSelected { get => _isSelected; set => SetProperty(ref _isSelected, value); }
    /// <summary>굳어진 구분 표시</summary>
    public string? FixedLabel { get => _fixedLabel; set => SetProperty(ref _fixedLabel, value); }
    /// <summary>굳어졌나</summary>
    public bool IsLocked { get => _isLocked; set => SetProperty(ref _isLocked, value); }
    /// <summary>
    /// Set when the cell is built and never raised as a change, so changing it later does not
    /// redraw the view.
    /// </summary>
    public bool HasGap { get; set; }
    /// <summary>이 자리에서 칸이 갈렸나</summary>
    public bool HasSlash { get => _hasSlash; set => SetProperty(ref _hasSlash, value); }
    /// <summary>역슬래시가 그어졌나</summary>
    public bool IsSlashDrawn { get => _isSlashDrawn; set => SetProperty(ref _isSlashDrawn, value); }

    /// <summary>이 자리의 글</summary>
    public string Text { get; set; } = "";
    /// <summary>단어 순번</summary>
    public int WordIndex { get; set; }
}

/// <summary>구문 부품 단추 하나.</summary>
public class ReadingSyntaxComponentButton : BaseViewModel {
    private string _code = "";
    private bool _isCurrent;
    private bool _isCompleted;
    private bool _isUnused;
    private bool _isOpen;

    /// <summary>부품의 코드</summary>
    public string Code {
        get => _code;
        set => SetProperty(ref _code, value);
    }
    /// <summary>지금 쓰는 부품인가.</summary>
    public bool IsCurrent   { get => _isCurrent;   set => SetProperty(ref _isCurrent, value); }
    /// <summary>이미 묶어 둔 부품인가.</summary>
    public bool IsCompleted { get => _isCompleted; set => SetProperty(ref _isCompleted, value); }
    /// <summary>쓰이지 않은 부품인가.</summary>
    public bool IsUnused    { get => _isUnused;    set => SetProperty(ref _isUnused, value); }

    /// <summary>조각 단추들</summary>
    public ObservableCollection<ReadingSyntaxSubItem> Subs { get; } = [];
    /// <summary>단추 글</summary>
    public string Label { get; set; } = "";

    /// <summary>조각 단추가 있나</summary>
    public bool HasSubs => Subs.Count > 0;

    /// <summary>조각 단추 펼침</summary>
    public bool IsOpen { get => _isOpen; set => SetProperty(ref _isOpen, value); }

    /// <summary>코드와 <paramref name="level"/>에 맞는 조각 단추들을 채운다.</summary>
    public ReadingSyntaxComponentButton WithMenu(int level = 1) {
        // Clearing first keeps repeated calls from stacking duplicate sub-buttons.
        Subs.Clear();
        foreach (ReadingSyntaxChunkKind.Item it in ReadingSyntaxChunkKind.MenuOf(Code, level))
            Subs.Add(new ReadingSyntaxSubItem(Code, it.Kind, it.Label));
        // HasSubs is computed from Subs, so it needs its own change notice once the list is
        // refilled.
        OnPropertyChanged(nameof(HasSubs));
        // Returning this lets a new button be built and filled in one expression.
        return this;
    }

    /// <summary>조각 단추들 숨김</summary>
    public void CloseMenu() {
        // Closing also clears every IsHit, so reopening shows no sub-button as pressed.
        IsOpen = false;
        foreach (ReadingSyntaxSubItem s in Subs) s.IsHit = false;
    }
}

/// <summary>조각 단추 하나 — <c>Code</c>+<c>Kind</c>.</summary>
public class ReadingSyntaxSubItem : BaseViewModel {
    private bool _isHit;

    /// <summary>
    /// Code, Kind and Label are fixed at construction; only IsHit changes.
    /// </summary>
    public ReadingSyntaxSubItem(string code, string kind, string label) { Code = code; Kind = kind; Label = label; }

    /// <summary>눌렸나</summary>
    public bool IsHit { get => _isHit; set => SetProperty(ref _isHit, value); }
    public string Code { get; }
    public string Kind { get; }
    public string Label { get; }
}
