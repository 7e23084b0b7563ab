namespace Selmelin.WPF.Common.Models.Content.Common;

/// <summary>
/// 단어 보강 목록 행 (V_Word_Extra).
/// LevelTestPanel 의 원본 목록 쿼리가 AS 별칭 없이 컬럼명을 그대로 꺼내므로
/// Dapper 완전 매핑에서는 컬럼명을 프로퍼티명에 맞춰 받는다.
/// </summary>
public class ExtraUnitRow
{
    /// <summary>
    /// Property names must match the view's column names exactly, since the list query maps by name
    /// without aliases.
    /// </summary>
    public int CourseNo { get; set; }
    public string? CourseTitle { get; set; }
    public int Level { get; set; }
    public int UnitNo { get; set; }
    public int UnitNoInCourse { get; set; }
    public string? Title { get; set; }
}
