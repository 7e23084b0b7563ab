using Selmelin.WPF.Common.Models.Content.Library;
using Selmelin.WPF.Common.Models.Content.Reading;
using Selmelin.WPF.Common.ViewModels.Base;

namespace Selmelin.Learning.Portfolio.ViewModels;

/// <summary>
/// 서재 오른쪽 단 한 행 — Reading 은 챕터 <see cref="ReadingUnit"/>,
/// 논픽션은 책 전체 한 곡(책 id).
/// </summary>
public sealed class PortfolioChapterItem : BaseViewModel
{
    private bool _isChecked;
    private PortfolioRecordState? _state;
    private bool _isSelected;

    /// <summary>Reading 챕터 하나.</summary>
    public PortfolioChapterItem(ReadingUnit unit)
    {
        Unit = unit;
        UnitId = unit.UnitId;
        // Prefer the number within the story; fall back to the overall unit number when it is
        // absent.
        ChapterNo = unit.StoryUnitNo ?? unit.UnitNo;
        // 챕터 제목이 있으면 "Chapter 번호" 뒤에 " · "로 이어요.
        Title = string.IsNullOrWhiteSpace(unit.UnitTitle)
            ? $"Chapter {ChapterNo}"
            : $"Chapter {ChapterNo} · {unit.UnitTitle}";
    }

    /// <summary>논픽션 <see cref="LibraryBookCard"/> — 책 전체가 곡 하나, 표시는 책 코드.</summary>
    public PortfolioChapterItem(LibraryBookCard card)
    {
        // For nonfiction the book id stands in the unit-id slot, so the two id spaces share this
        // property.
        UnitId = card.BookId;
        ChapterNo = 1;
        Title = $"The Whole Book · {card.DisplayCode}";
    }

    /// <summary>Reading 챕터 원본 — 논픽션이면 null.</summary>
    public ReadingUnit? Unit { get; }
    /// <summary>
    /// Only the unit constructor sets Unit, so a null Unit marks a book-card row.
    /// </summary>
    public bool IsNonfiction => Unit is null;

    /// <summary>곡 식별 — Reading=챕터 id, 논픽션=책 id.</summary>
    public int UnitId { get; }

    /// <summary>보기용 번호 — Reading=story_unit_no, 논픽션=1.</summary>
    public int ChapterNo { get; }

    public string Title { get; }
    /// <summary>
    /// Two-digit padded, e.g. chapter 3 shows "03".
    /// </summary>
    public string NoText => $"{ChapterNo:00}";

    /// <summary>체크를 켤 수 있는지 — 챕터만.</summary>
    public bool CanCheck => !IsNonfiction;
    public bool IsChecked
    {
        get => _isChecked;
        set => SetProperty(ref _isChecked, value);
    }

    /// <summary>이 챕터의 녹음 상태 — 없으면 null.</summary>
    public PortfolioRecordState? State
    {
        get => _state;
        set
        {
            // Every state-derived property below must be raised here, or its binding keeps the old
            // value.
            SetProperty(ref _state, value);
            OnPropertyChanged(nameof(HasRecording));
            OnPropertyChanged(nameof(StatusText));
            OnPropertyChanged(nameof(IsSending));
            OnPropertyChanged(nameof(IsShared));
            OnPropertyChanged(nameof(IsSharedThisMonth));
            OnPropertyChanged(nameof(CanShare));
            OnPropertyChanged(nameof(CanListen));
            OnPropertyChanged(nameof(ShareText));
            OnPropertyChanged(nameof(ChipText));
            OnPropertyChanged(nameof(DurationText));
            OnPropertyChanged(nameof(ClapCount));
            OnPropertyChanged(nameof(HasClaps));
            OnPropertyChanged(nameof(ClapCountText));
        }
    }

    public bool HasRecording => State is not null;
    public bool IsSending => State?.IsSending == true;

    public bool IsShared => State?.IsShared == true;

    /// <summary>Contest 에 이번 달 안에 낸 녹음인지.</summary>
    public bool IsSharedThisMonth => State?.IsSharedThisMonth == true;

    /// <summary>Contest 에 낼 수 있는지 — 보내고 있는 동안은 막아요.</summary>
    public bool CanShare => State is { IsSending: false };

    public bool CanListen => State?.CanListen == true;

    /// <summary>녹음 길이.</summary>
    public string DurationText => State is null ? "" : Selmelin.Shared.Academy.PortfolioPolicy.DurationText(State.DurationSec);

    /// <summary>상태 한 줄 — 녹음 없음 / 길이 · 보내는 중 / 길이 · 녹음 날짜.</summary>
    public string StatusText => State is null
        ? "녹음 없음"
        : State.IsSending ? Selmelin.Shared.Academy.PortfolioPolicy.DurationText(State.DurationSec) + " · 보내는 중" : Selmelin.Shared.Academy.PortfolioPolicy.DurationText(State.DurationSec) + " · " + State.RecordedAt.ToString("M월 d일");

    /// <summary>Contest 버튼 글씨.</summary>
    public string ShareText => !IsShared ? "Contest 에 내기" : IsSharedThisMonth ? "Contest 참가 중" : "다시 내기";

    /// <summary>참가 칩 — Contest 에 낸 곡에만. 이달이면 '참가 중', 지난 달이면 그 달.</summary>
    public string ChipText => !IsShared ? ""
        : IsSharedThisMonth ? "Contest 참가 중"
        : State!.SharedAt is { } at ? $"{at.Month}월 참가" : "참가";

    /// <summary>받은 박수.</summary>
    public int ClapCount => State?.ClapCount ?? 0;
    public bool HasClaps => ClapCount > 0;
    public string ClapCountText => ClapCount.ToString();

    /// <summary>지금 고른 챕터인지.</summary>
    public bool IsSelected { get => _isSelected; set => SetProperty(ref _isSelected, value); }
}
