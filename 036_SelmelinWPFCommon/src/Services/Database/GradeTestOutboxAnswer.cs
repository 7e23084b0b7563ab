namespace Selmelin.WPF.Common.Services.Database;

/// <summary>Grade_Test_Answer 한 줄 — 결과 틀(Result_Session)과는 ResultId로 묶인다.
/// result_pk는 IDENTITY라 들일 때(SCOPE_IDENTITY) 정한다 — GradeTestOutbox가 넣는 쪽. 읽을 때는 0으로 비운다.</summary>
public sealed class GradeTestOutboxAnswer
{
    public long   AnswerId     { get; set; }
    /// <summary>
    /// It stays 0 until the row is inserted and the identity value is assigned.
    /// </summary>
    public long   ResultId     { get; set; }   // 결과(Result_Session.result_pk) — 같이 든다
    public int    StudentId    { get; set; }
    public int    AreaCode     { get; set; }
    public int    QuestionNo   { get; set; }
    public string Answer       { get; set; } = "";
    public string AnswerKind   { get; set; } = "text";
}

/// <summary>Grade_Test_Submit 한 줄이 쓰는 만큼만 든다 — 시험지 칸은 서버가 맡아 쓰는 것뿐이라 안 든다
/// (score·correct_cnt·test_sec·sur_score·pronunciation_score).</summary>
public sealed class GradeTestOutboxSubmit
{
    public long   SubmitId     { get; set; }
    public long   ResultId     { get; set; }
    public int    StudentId    { get; set; }
    public int    AreaCode     { get; set; }
    /// <summary>
    /// The default is "completed" when no other reason is set.
    /// </summary>
    public string Reason       { get; set; } = "completed";
}
