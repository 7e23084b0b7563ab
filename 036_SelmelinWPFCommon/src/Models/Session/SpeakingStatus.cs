/*
 * A mutable data row for one student's progress on one speaking sentence.
 */
namespace Selmelin.WPF.Common.Models.Session;

/// <summary>학생의 말하기 문장별 진행(DATA_SPEAKING_STATUS) — 회차·성취도·다음 복습 유닛.</summary>
public class SpeakingStatus
{
    public int StudentId { get; set; }
    public int SentenceId { get; set; }
    public int Count { get; set; }
    public int MasteryPercent { get; set; }
    public int LastUnitNo { get; set; }
    public int NextReviewUnitNo { get; set; }
    /// <summary>
    /// IsGraduated is a bool; every other progress value is a plain int.
    /// </summary>
    public bool IsGraduated { get; set; }
}
