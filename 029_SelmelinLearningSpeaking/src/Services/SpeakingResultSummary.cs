/*
 * Holds an init-only summary of one speaking round: score, correct and total counts, day number
 * and grade-upgrade pairs.
 */
using System.Collections.Generic;

namespace Selmelin.Learning.Speaking.Services;

/// <summary>말하기 회독 결과 요약.</summary>
public class SpeakingResultSummary
{
    public long ResultId { get; init; }
    public int DayNo { get; init; }
    public int Score { get; init; }
    public int CorrectCount { get; init; }
    public int TotalCount { get; init; }
    public List<(int, int)> GradeUpgrades { get; init; } = new();
}
