/*
 * Same shape as the grammar mastery row: a syntax tag's mastery plus its next and last review
 * units.
 */
namespace Selmelin.WPF.Common.Models.Mastery;

/// <summary>학생의 구문 태그 숙련도(DATA_SYNTAX_MASTERY).</summary>
public class SyntaxMastery
{
    public int StudentId { get; set; }
    public string TagCode { get; set; } = "";
    public int Mastery { get; set; }
    public int NextReviewUnit { get; set; }
    public int LastReviewedUnit { get; set; }
}
