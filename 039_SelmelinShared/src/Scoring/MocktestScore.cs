namespace Selmelin.Shared.Scoring;

/// <summary>모의고사 한 회의 점수 — 시험 점수와 점수가 있는 단계들의 평균.</summary>
public static class MocktestScore
{
    public static int Of(IEnumerable<(string StepCode, int? BestScore)> steps, int? testScore)
        => ScorePercent.AverageOf(steps.Where(s => s.BestScore.HasValue).Select(s => s.BestScore!.Value)
            .Concat(testScore.HasValue ? new[] { testScore.Value } : Array.Empty<int>()));
}
