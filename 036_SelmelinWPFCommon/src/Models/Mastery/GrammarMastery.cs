/*
 * A mutable data row holding one student's mastery value and review-unit schedule for one grammar
 * tag.
 */
namespace Selmelin.WPF.Common.Models.Mastery;

/// <summary>학생의 문법 태그 숙련도(DATA_GRAMMAR_MASTERY).</summary>
public class GrammarMastery
{
    public int StudentId { get; set; }
    public string TagCode { get; set; } = "";
    public int Mastery { get; set; }
    public int NextReviewUnit { get; set; }
    public int LastReviewedUnit { get; set; }
}
