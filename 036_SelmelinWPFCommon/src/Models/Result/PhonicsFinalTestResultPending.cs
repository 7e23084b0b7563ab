namespace Selmelin.WPF.Common.Models.Result;

/// <summary>미동기화 파닉스 파이널 테스트 세션 1건 — 서버 <c>PHONICS_TEST_RESULT</c>로 전송된다.</summary>
public class PhonicsFinalTestResultPending
{
    /// <summary>
    /// Local PK. Log rows point at it through FinalTestId.
    /// </summary>
    public long ResultId { get; set; }                // 로컬 세션 PK
    public int StudentId { get; set; }
    public long CourseId { get; set; }                // 코스 PK
    public int WriteTotal { get; set; }               // 전체 문항 수
    public int WriteCorrect { get; set; }             // 정답 수
    /// <summary>
    /// Stored as sent and not recomputed here. WriteTotal can be 0.
    /// </summary>
    public int WriteScore { get; set; }               // 백분율(0~100)
    public string StartedAt { get; set; }
    public string CompletedAt { get; set; } = "";
}
