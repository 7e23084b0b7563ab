namespace Selmelin.WPF.Common.Models.Session;

/// <summary>교실 모드 복습 답안 1건 — 서버 <c>sync_classroom_log</c> 페이로드 단위.
/// Android <c>ClassroomLogEntity</c>의 클라이언트 측 표현이며, 여러 건이 JSON 배열로 묶여 전송된다.</summary>
public class ClassroomLogEntry
{
    /// <summary>클라이언트 생성 로그 UID — 서버 멱등성 키.</summary>
    public string LogUid { get; init; }

    /// <summary>
    /// Identifies the student whose answer this is.
    /// </summary>
    public int StudentId { get; init; }

    /// <summary>
    /// The expression that was reviewed. It is paired with StatusId-side ExpressionId in
    /// ClassroomStatus.
    /// </summary>
    public int ExpressionId { get; init; }

    /// <summary>
    /// Absolute session number in which the answer was given. It uses the same scale as
    /// ClassroomStatus.NextDueSession.
    /// </summary>
    public int SessionNo { get; init; }

    /// <summary>문항 종류 — REVIEW(복습)·SPOTCHECK(스팟체크).</summary>
    public string Kind { get; init; } = "REVIEW";

    /// <summary>기록 출처 — PC 클라이언트는 "PC".</summary>
    public string Source { get; init; } = "PC";

    /// <summary>
    /// Final correctness as sent. With MACHINE grading this sits beside MachineScore and
    /// MachineVerdict, not in place of them.
    /// </summary>
    public bool IsCorrect { get; init; }

    /// <summary>회차 1~3.</summary>
    public int Inning { get; init; } = 1;

    /// <summary>녹음 파일명. null이면 녹음 없음.</summary>
    public string? AudioPath { get; init; }

    /// <summary>채점 소스 — SELF=본인 탭, MACHINE=자동 채점.</summary>
    public string GradingSource { get; init; }

    /// <summary>기기 채점 0~100 — SELF면 null.</summary>
    public int? MachineScore { get; init; }

    /// <summary>기기 판정 PASS/WARN/FAIL — SELF·미채점이면 null.</summary>
    public string? MachineVerdict { get; init; }

    /// <summary>기기가 들은 소리(음소 시퀀스).</summary>
    public string? MachinePhoneme { get; init; }

    /// <summary>채점 버전 문자열 — 재채점 소급 대상 구분. SELF면 null.</summary>
    public string? RecognizerVersion { get; init; }

    /// <summary>답변 시각(ISO-8601).</summary>
    public string AnsweredAt { get; init; } = "";

    /// <summary>로컬 PK.</summary>
    public long LogId { get; init; }
}
