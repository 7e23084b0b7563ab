namespace Selmelin.Shared.Scoring;

/// <summary>100점 만점 점수 — 반올림(.5는 올림).</summary>
public static class ScorePercent
{
    /// <summary>맞힌 수의 백분율. 문항이 없으면 0.</summary>
    public static int Of(int right, int total)
        => total <= 0 ? 0 : (int)Math.Round(100.0 * right / total, MidpointRounding.AwayFromZero);

    /// <summary>점수들의 평균. 점수가 없으면 0.</summary>
    public static int AverageOf(IEnumerable<int> scores)
    {
        var list = scores.ToList();
        return list.Count == 0 ? 0 : (int)Math.Round(list.Average(), MidpointRounding.AwayFromZero);
    }
}
