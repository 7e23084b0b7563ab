using Selmelin.Shared.Academy;

namespace Selmelin.Learning.Portfolio.ViewModels;

/// <summary>
/// 히스토리의 한 달 — 같은 달(<c>ym</c>)의 녹음을 모아요.
/// </summary>
public sealed class PortfolioHistoryMonth
{
    public PortfolioHistoryMonth(int ym, IReadOnlyList<PortfolioHistoryItem> items)
    {
        Ym = ym;
        Items = items;
    }

    public int Ym { get; }

    /// <summary>달 이름 — <see cref="PortfolioPolicy.MonthLabel"/>.</summary>
    public string Label => PortfolioPolicy.MonthLabel(Ym);

    public IReadOnlyList<PortfolioHistoryItem> Items { get; }

    /// <summary>이 달에 실린 녹음 수.</summary>
    public string CountText => $"{Items.Count}개";
}

/// <summary>
/// 같은 곡의 처음 녹음과 요즘 녹음 한 쌍.
/// </summary>
public sealed class PortfolioHistoryPair
{
    /// <summary>
    /// Count is passed in, not derived from Then and Now, since recordings between the two are not
    /// held here.
    /// </summary>
    public PortfolioHistoryPair(PortfolioHistoryItem then, PortfolioHistoryItem now, int count)
    {
        Then = then;
        Now = now;
        Count = count;
    }

    /// <summary>처음 녹음.</summary>
    public PortfolioHistoryItem Then { get; }

    /// <summary>요즘 녹음.</summary>
    public PortfolioHistoryItem Now { get; }

    /// <summary>이 곡으로 녹음한 횟수.</summary>
    public int Count { get; }

    /// <summary>
    /// Title and chapter text follow the latest recording.
    /// </summary>
    public string Title => Now.Title;
    public string ChapterText => Now.ChapterText;

    /// <summary>레벨이 바뀌었으면 "LEVEL 4 → 5", 같으면 그 레벨.</summary>
    public string LevelText => Then.Row.Level == Now.Row.Level
        ? Now.LevelText : $"LEVEL {Then.Row.Level} → {Now.Row.Level}";

    /// <summary>처음과 지금 사이의 시간.</summary>
    public string GapText => PortfolioPolicy.GapText(Then.RecordedAt, Now.RecordedAt);

    /// <summary>"2번 녹음".</summary>
    public string CountText => $"{Count}번 녹음";
}
