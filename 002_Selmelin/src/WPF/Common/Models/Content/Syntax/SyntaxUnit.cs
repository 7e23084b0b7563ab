namespace Selmelin.WPF.Common.Models.Content.Syntax;

public class SyntaxUnit
{
    public int UnitId { get; set; }
    public int CourseId { get; set; }
    public int UnitNo { get; set; }
    public string UnitTitle { get; set; } = "";
    /// <summary>
    /// Should hold one of the SyntaxUnitKind constants; it defaults to LEARN.
    /// </summary>
    public string UnitKind { get; set; } = SyntaxUnitKind.Learn;  // LEARN / SEMI / SEMI_MIXED / FINAL
    public int SeqNo { get; set; }                // 차 정렬 번호
    public string TagCode { get; set; } = "";
    public string? Description { get; set; }      // 차 시작 시 학생에게 보여주는 설명
    public string TeachRoles { get; set; } = "";

    public string CreatedDt { get; set; } = "";
}
