namespace Selmelin.WPF.Common.Models.Result;

/// <summary>단어 편 문항 1건(VOCAPHONICS_LOG) — 제시 단어, 인식 결과와 채점 결과를 담는다.</summary>
public class VocaPhonicsLogPending
{
    public long LogId { get; set; }             // 로컬 PK

    /// <summary>
    /// This must equal the owning VocaPhonicsResultPending.ResultId.
    /// </summary>
    public long ResultId { get; set; }          // 소속 세션 로컬 ResultId

    public int StudentId { get; set; }          // 소유 학생

    public long WordId { get; set; }

    public string Word { get; set; } = "";      // 제시된 단어

    public string RecognizedText { get; set; } = ""; // ASR 원문(RECOGNIZED_TEXT)

    /// <summary>
    /// This is per attempt, so several rows for one WordId can differ.
    /// </summary>
    public bool IsCorrect { get; set; }         // 해당 시도 정답 여부

    public string AnsweredAt { get; set; } = "";

    // 재채점 시 기존 판정을 재현할 수 있도록 채점 결과를 원자료 옆에 남긴다.
    public int? MachineScore { get; set; }      // 채점기 0~100 원점수

    public string MachineVerdict { get; set; }  // PASS / WARN / FAIL

    public string RecognizerVersion { get; set; } // 채점기 버전 문자열(재채점 소급 대상 구분)

    /// <summary>기기가 이 문항에서 들은 음소 — 버전 간 재현 감사용.</summary>
    public string MachinePhoneme { get; set; }

    /// <summary>
    /// MIXED is allowed here, unlike the phonics final test logs.
    /// </summary>
    public string GradingSource { get; set; }      // 채점 소스 SELF/MACHINE/MIXED
}
