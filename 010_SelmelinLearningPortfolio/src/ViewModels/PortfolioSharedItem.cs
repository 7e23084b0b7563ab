using Selmelin.Shared.Academy;

namespace Selmelin.Learning.Portfolio.ViewModels;

/// <summary>
/// Contest 에 낸 곡 한 장 — 커버, 이름, 곡·레벨·날짜, 듣기·박수. 같은 곡을 여러 번 내도
/// 각각 한 장이에요.
/// </summary>
public sealed class PortfolioSharedItem : PortfolioCoverRow
{
    private bool _isClappedByMe;
    private bool _isPlaying;

    public PortfolioSharedItem(PortfolioRecordingRow row, string title, string chapterText, bool isMine) : base(row.StoryId, row.Level)
    {
        Row = row;
        Title = title;
        ChapterText = chapterText;
        IsMine = isMine;
        // Copied once from the row; later toggles change only this item, not Row.
        _isClappedByMe = row.IsClappedByMe;
    }

    /// <summary>이 장의 근거가 되는 녹음 한 줄.</summary>
    public PortfolioRecordingRow Row { get; }

    /// <summary>박수와 듣기에 쓰는 결과 식별.</summary>
    public long ResultId => Row.ResultId;

    public string StudentName => Row.StudentName;
    public string Title { get; }
    public string ChapterText { get; }
    public string LevelText => $"LEVEL {Row.Level}";
    public string DurationText => PortfolioPolicy.DurationText(Row.DurationSec);

    /// <summary>짧은 날짜(보낸 날 우선, 없으면 녹음한 날) — "M월 d일".</summary>
    public string DateText
        => DateTime.TryParse(Row.SharedAt ?? Row.RecordedAt, out var at) ? at.ToString("M월 d일") : "";

    /// <summary>본인이 낸 곡인지.</summary>
    public bool IsMine { get; }
    public bool CanListen => Row.HasAudio;

    /// <summary>박수 — 본인이 낸 곡엔 쓰지 않아요.</summary>
    public bool CanClap => !IsMine;
    /// <summary>
    /// The count comes from the row and is not raised when IsClappedByMe changes.
    /// </summary>
    public int ClapCount => Row.ClapCount;
    public string ClapCountText => ClapCount.ToString();

    /// <summary>내가 이 곡에 박수를 보냈는지.</summary>
    public bool IsClappedByMe
    {
        get => _isClappedByMe;
        // ClapText depends on this flag and is raised with it.
        set { SetProperty(ref _isClappedByMe, value); OnPropertyChanged(nameof(ClapText)); }
    }
    public string ClapText => IsClappedByMe ? "박수 보냈어요" : "박수";

    /// <summary>듣기 재생 중인지.</summary>
    public bool IsPlaying { get => _isPlaying; set => SetProperty(ref _isPlaying, value); }
}
