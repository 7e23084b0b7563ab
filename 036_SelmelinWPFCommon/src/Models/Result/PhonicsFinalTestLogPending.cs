namespace Selmelin.WPF.Common.Models.Result;

/// <summary>파닉스 파이널 테스트 문항 1건(PHONICS_TEST_LOG). 문항 종류별 답안과 녹음·기기 채점 결과를 담는다.</summary>
public class PhonicsFinalTestLogPending
{
    public long LogId { get; set; }             // 로컬 PK
    /// <summary>
    /// This must equal the owning PhonicsFinalTestResultPending.ResultId, or the log is orphaned on
    /// sync.
    /// </summary>
    public long FinalTestId { get; set; }       // 소속 세션 로컬 ResultId
    public int QuestionNo { get; set; }         // 문항 번호
    public string QuestionType { get; set; } = ""; // 문항 종류
    public string Question { get; set; } = "";  // 문항 내용
    public string StudentAnswer { get; set; }      // 학생 답안
    public string AnsweredAt { get; set; } = "";
    public string RecordFile { get; set; }         // 학생 녹음 파일명(없으면 NULL)
    /// <summary>
    /// The value is nullable, so "ungraded" stays distinct from "wrong".
    /// </summary>
    public int? IsCorrect { get; set; }            // 문항 정답 여부(0=오답,1=정답, NULL=미채점)
    public string RecognizedText { get; set; }     // 인식 원문
    public string GradingSource { get; set; }      // 채점 소스 SELF/MACHINE
    public int? MachineScore { get; set; }         // 기기 채점 점수(0~100)
    public string MachineVerdict { get; set; }     // PASS/WARN/FAIL
    public string RecognizerVersion { get; set; }  // 채점기 버전
    public string MachinePhoneme { get; set; }     // 기기가 이 시도에서 들은 음소 전사
}
