/*
 * A data row for one finished level-test attempt. It holds the applicant's self-reported details
 * as strings and a final level for each tested area.
 */
namespace Selmelin.WPF.Common.Models.Result;

/// <summary>마쳤지만 아직 서버로 보내지 않은 레벨테스트 응시(DATA_LEVELTEST_SUBMISSION 한 행).</summary>
public class LevelTestSubmissionPending
{
    public long SubmissionId { get; set; }
    public string AcademyCode { get; set; } = "";
    public string SubmissionCode { get; set; } = "";
    public string StudentName { get; set; } = "";
    public string Grade { get; set; } = "";
    public string StudyPeriod { get; set; } = "";
    public string SelfLevel { get; set; } = "";
    public string GrammarPeriod { get; set; } = "";
    public string PrevAcademy { get; set; } = "";
    public string PrevClass { get; set; } = "";
    public string FriendName { get; set; } = "";
    /// <summary>
    /// StartLevel is paired with three separate final levels, one each for the word, grammar and
    /// reading areas.
    /// </summary>
    public int StartLevel { get; set; }
    public int WordFinalLevel { get; set; }
    public int GrammarFinalLevel { get; set; }
    public int ReadingFinalLevel { get; set; }
    public string StartedAt { get; set; } = "";
    /// <summary>
    /// CompletedAt is nullable, while every other string here defaults to an empty string.
    /// </summary>
    public string? CompletedAt { get; set; }
}
