namespace Selmelin.WPF.Common.Models.Result;

/// <summary>미동기화 학습 스텝 1건 — 서버 <c>LEARNING_LOG</c>용. 세션 종결과 분리된 스텝 소비 이력.</summary>
public class LearningStepPending
{
    /// <summary>
    /// Local PK, only used to track which rows are still pending sync.
    /// </summary>
    public long LogId { get; set; }              // 로컬 PK
    public int StudentId { get; set; }
    public string ModuleName { get; set; } = ""; // 영문 엔진명(WORD/PHONICS/GRAMMAR/…)
    public int Level { get; set; }
    public long UnitNo { get; set; }
    public int Inning { get; set; } = 1;
    public string StepCode { get; set; } = "";
    public string StartedAt { get; set; } = "";
    public string EndedAt { get; set; } = "";
    public int DurationSec { get; set; }
    /// <summary>
    /// A value of 0 means the step is not tied to a session, because step logs are recorded
    /// separately from session close.
    /// </summary>
    public long ResultId { get; set; }           // 연결된 세션 PK(없으면 0)
}
