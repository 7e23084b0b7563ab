namespace Selmelin.WPF.Common.Services.Database;

/// <summary>
/// TestScore can be null while TestTotal and TestCorrect are still filled, so a missing score must
/// not be read as zero.
/// </summary>
public sealed class MocktestOutboxResult
{
    public long ResultId { get; set; }                 // Result_Session PK
    public int StudentId { get; set; }
    public int LevelNo { get; set; }
    public int DayNo { get; set; }
    public int JourneyNo { get; set; }
    public int Inning { get; set; }
    public int? TestScore { get; set; }
    public int TestTotal { get; set; }
    public int TestCorrect { get; set; }
    public int TestSec { get; set; }
    public int LastStepNo { get; set; }
    public bool IsCompleted { get; set; }
    public int DurationSec { get; set; }
    public string? CompletedAt { get; set; }
    public string StartedAt { get; set; } = "";
    public string ResultUid { get; set; } = "";
}

/// <summary>미니서버 줄(MocktestQuestionLog) → 이 PC의 sp_write_mocktest_result 문항 줄이 쓰는 낱낱(avgSolveSec 합산용).</summary>
public sealed class MocktestLogLine
{
    public long QuestionId { get; set; }
    public long PassageId { get; set; }
    public int MyAnswer { get; set; }
    public bool IsCorrect { get; set; }
    /// <summary>
    /// These per-question seconds are summed to get the average solve time.
    /// </summary>
    public int SolveSec { get; set; }
    public string AnsweredAt { get; set; } = "";
}

/// <summary>미니서버 줄(MocktestStep) → 이 PC의 sp_write_mocktest_step 묶음이 쓰는 낱낱 — MRC_x만 best/wpm/readSec을 낸다.</summary>
public sealed class MocktestStepLine
{
    public string StepCode { get; set; } = "";
    public long PassageId { get; set; }
    public int? BestScore { get; set; }
    /// <summary>
    /// ReadSec and Wpm are filled only for MRC_x steps; all other steps leave them null.
    /// </summary>
    public int? ReadSec { get; set; }
    /// <summary>MRC_1 속독 분당 단어수 — 없으면 null.</summary>
    public int? Wpm { get; set; }
    public int Tries { get; set; }
    public string DoneAt { get; set; } = "";
}

// ── 웹 features/testpaper의 단계별 낱개 답(Mocktest_Step_Log) — 오프라인 때는 같은 한 줄로 받아
//    둔다(recordTestStep이 서버 저장과 같은 모양대로 맡기는 줄 — 이 PC 자리는 없는 자리라 그대로 둔다). ──

/// <summary>미니서버 줄(MocktestStepLog) → 이 PC의 sp_write_mocktest_step_log 통째 줄이 쓰는 낱낱 —
/// 조각 줄(Chunks) 여럿을 품는다(JSON '{모둠:[{s,c},...]}'로 합쳐 나간다).</summary>
public sealed class MocktestStepLogLine
{
    public long LogId { get; set; }
    public string StepCode { get; set; } = "";
    public long PassageId { get; set; }
    public int ItemNo { get; set; }
    public string ItemText { get; set; } = "";
    public string? MyAnswer { get; set; }
    public string? Answer { get; set; }
    /// <summary>
    /// IsCorrect and Score are nullable ints, so an item that was not graded stays apart from a
    /// wrong item, which is 0.
    /// </summary>
    public int? IsCorrect { get; set; }
    public int? Score { get; set; }
    public string AnsweredAt { get; set; } = "";
    /// <summary>
    /// Initialized empty so that a line with no chunks still serializes to an empty list.
    /// </summary>
    public List<MocktestStepLogChunkLine> Chunks { get; set; } = new();
}

/// <summary>미니서버 줄(MocktestStepLogChunk) → 이 PC의 등급별 점수 조각(MRC_3, 단어 모둠)이 쓰는 낱낱.</summary>
public sealed class MocktestStepLogChunkLine
{
    public long LogId { get; set; }
    public int ChunkNo { get; set; }
    public string EngText { get; set; } = "";
    public string? MyAnswer { get; set; }
    public string? Answer { get; set; }
    public int Score { get; set; }
}
