namespace Selmelin.WPF.Common.Services.Database;

/// <summary>교실 산책의 실패 낱개 — 한 발음 한 줄. 와이파이가 없을 때 이 PC가 쌓는 소리·채점을 들린
/// 그대로 넘긴다(넣을 때의 순서 = LogId). 기계 글을 서버가 다시 못 만든다 — 서버 세기계와 목소리가
/// 다른 줄이라.</summary>
public class ClassroomReviewFailure
{
    /// <summary>
    /// LogId follows insertion order, so sorting by it replays failures in the order they were
    /// heard.
    /// </summary>
    public long   LogId            { get; set; }
    public int    StudentId        { get; set; }
    public int    ExpressionId     { get; set; }
    public string MachinePhoneme   { get; set; } = "";
    public int    MachineScore     { get; set; }
    public string RecognizerVersion { get; set; } = "";
    public string? AudioPath       { get; set; }
    public string AnsweredAt       { get; set; } = "";
}
