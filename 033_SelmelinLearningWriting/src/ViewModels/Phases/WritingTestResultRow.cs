/*
 * Holds one row of the step-5 results table as init-only values, fixed when the row is created.
 */
namespace Selmelin.Learning.Writing.ViewModels.Phases;

/// <summary>5단계 결과표 한 줄. Score는 5점 만점.</summary>
public class WritingTestResultRow
{
    public int RowNo { get; init; }
    public bool IsCorrect { get; init; }
    public string KorText { get; init; } = "";
    public string EngText { get; init; } = "";
    public string StudentAnswer { get; init; } = "";
    public int Score { get; init; }
    public string GradingSource { get; init; } = "";
}
