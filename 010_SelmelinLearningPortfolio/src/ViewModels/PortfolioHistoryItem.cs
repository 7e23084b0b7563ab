using Selmelin.Learning.Library.Services;
using Selmelin.Shared.Academy;

namespace Selmelin.Learning.Portfolio.ViewModels;

/// <summary>
/// 히스토리의 지난 녹음 한 장. 듣기도 여기에서 해요.
/// </summary>
public sealed class PortfolioHistoryItem : PortfolioCoverRow
{
    private bool _isPlaying;

    /// <param name="localPath">기기에 남은 음원 경로(없으면 서버 <c>row.HasAudio</c>).</param>
    public PortfolioHistoryItem(PortfolioRecordingRow row, string title, string chapterText,
        string? localPath = null, bool isSending = false) : base(row.StoryId, row.Level)
    {
        Row = row;
        Title = title;
        ChapterText = chapterText;
        LocalPath = localPath;
        IsSending = isSending;
        // An unparsable date becomes MinValue, which the text properties below treat as "no date".
        RecordedAt = DateTime.TryParse(row.RecordedAt, out var at) ? at : DateTime.MinValue;
    }

    public PortfolioRecordingRow Row { get; }

    public long ResultId => Row.ResultId;
    public int UnitId => Row.UnitId;
    public DateTime RecordedAt { get; }

    public string Title { get; }
    public string ChapterText { get; }
    public string LevelText => $"LEVEL {Row.Level}";
    public string DurationText => PortfolioPolicy.DurationText(Row.DurationSec);

    /// <summary>녹음 날짜와 요일. 날짜를 못 읽으면 "".</summary>
    public string DateText => RecordedAt == DateTime.MinValue
        ? "" : RecordedAt.ToString("M월 d일 (ddd)", Korean);

    /// <summary>날짜 칸 숫자. 날짜를 못 읽으면 "".</summary>
    public string DayText => RecordedAt == DateTime.MinValue ? "" : RecordedAt.Day.ToString();

    /// <summary>녹음 시각 'HH:mm'. 못 읽으면 "".</summary>
    public string TimeText => RecordedAt == DateTime.MinValue ? "" : RecordedAt.ToString("HH:mm");

    /// <summary>기기에 남은 음원 경로. 없으면 null.</summary>
    public string? LocalPath { get; }

    /// <summary>아직 서버에 닿지 않은 녹음인지.</summary>
    public bool IsSending { get; }
    /// <summary>
    /// Settable so the list owner can flag the newest entry after building the list.
    /// </summary>
    public bool IsLatest { get; set; }

    /// <summary>Contest 뱃지 글씨 — "6월 Contest", 날짜를 못 읽으면 "Contest". 내지 않았으면 비워요.</summary>
    public string ContestText => !Row.IsShared ? ""
        : DateTime.TryParse(Row.SharedAt, out var at) ? $"{at.Month}월 Contest" : "Contest";
    public bool HasContest => ContestText.Length > 0;

    /// <summary>받은 박수 — 0 아래로 내려가지 않아요.</summary>
    public int ClapCount => Math.Max(0, Row.ClapCount);
    public bool HasClaps => ClapCount > 0;
    public string ClapText => ClapCount.ToString();

    /// <summary>받은 상 이름.</summary>
    public string AwardNames => Row.AwardNames;
    /// <summary>
    /// An empty name string means no award.
    /// </summary>
    public bool HasAward => AwardNames.Length > 0;

    /// <summary>들을 음원이 있는지 — 기기에 있거나 서버에 있거나.</summary>
    public bool CanListen => LocalPath is not null || Row.HasAudio;

    /// <summary>듣기 재생 중인지.</summary>
    public bool IsPlaying { get => _isPlaying; set => SetProperty(ref _isPlaying, value); }

    // 요일을 한국어로 적어요.
    private static readonly System.Globalization.CultureInfo Korean
        = System.Globalization.CultureInfo.GetCultureInfo("ko-KR");
}
