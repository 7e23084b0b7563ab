namespace Selmelin.Shared.Academy;

/// <summary>영역별로 열리는 레벨.</summary>
public static class LearningPolicy
{
    /// <summary>전국모의고사 레벨별 한 회의 지문 수 — 여기 있는 레벨만 열린다.</summary>
    public static readonly IReadOnlyDictionary<int, int> MockDayPassages =
        Enumerable.Range(1, 10).ToDictionary(level => level, _ => 5);

    /// <summary>그 영역의 레벨 범위(양끝 포함). 리딩2는 모의고사 레벨.</summary>
    public static (int, int) LevelRangeOf(string module)
        => module == "READING2" ? (MockDayPassages.Keys.Min(), MockDayPassages.Keys.Max()) : (1, 10);

    public static bool IsLevelAvailable(string module, int level)
    {
        var (from, to) = LevelRangeOf(module);
        return level >= from && level <= to;
    }
}
