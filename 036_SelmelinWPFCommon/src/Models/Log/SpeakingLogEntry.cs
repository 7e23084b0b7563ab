/*
 * Plain data holder for one spoken-sentence record. Every field except Step and AnsweredAt is
 * nullable, so an attempt with no recognition, grading or mastery change can leave those fields
 * empty.
 */
namespace Selmelin.WPF.Common.Models.Log;

/// <summary>말하기 문장 1건의 기록(DATA_SPEAKING_LOG). Step은 step1·step2·step3(시험)·fix.</summary>
public class SpeakingLogEntry
{
    public int SentenceId { get; set; }
    public string Step { get; set; } = "";
    public string? RecognizedText { get; set; }
    public int? MatchRate { get; set; }
    public bool? IsCorrect { get; set; }
    public int? SelfGrade { get; set; }
    /// <summary>
    /// MasteryBefore and MasteryAfter sit side by side, so one row holds the value on both sides of
    /// this attempt.
    /// </summary>
    public int? MasteryBefore { get; set; }
    public int? MasteryAfter { get; set; }
    public string? GradingSource { get; set; }
    public int? MachineScore { get; set; }
    public string? MachineVerdict { get; set; }
    public string? RecognizerVersion { get; set; }
    public string? MachinePhoneme { get; set; }
    public string AnsweredAt { get; set; } = "";
}
