/*
 * Carries one library session result, keyed by its Result_Session ResultId, alongside per-step
 * score lines that each name their step by the server's step_code label.
 */
namespace Selmelin.WPF.Common.Services.Database;

public sealed class LibraryOutboxResult
{
    public long ResultId { get; set; }                 // Result_Session PK
    public int StudentId { get; set; }
    public int BookId { get; set; }
    public int BookRev { get; set; }
    public int BookLevel { get; set; }
    public int JourneyNo { get; set; }
    public int Inning { get; set; }
    public int LastStepNo { get; set; }
    public bool IsCompleted { get; set; }
    public int DurationSec { get; set; }
    /// <summary>
    /// Nullable, unlike StartedAt, so a session with no completion time stays null rather than
    /// empty.
    /// </summary>
    public string? CompletedAt { get; set; }
    public string StartedAt { get; set; } = "";
    public string ResultUid { get; set; } = "";
}

/// <summary>한 단계의 점수 한 줄(서버 라벨: step_code).</summary>
public sealed class LibraryStepLine
{
    public string StepCode { get; set; } = "";
    /// <summary>
    /// Null means the step has no score, which is distinct from a score of 0.
    /// </summary>
    public int? BestScore { get; set; }
    public int Tries { get; set; }
    public string DoneAt { get; set; } = "";
}
