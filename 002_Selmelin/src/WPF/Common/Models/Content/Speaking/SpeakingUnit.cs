namespace Selmelin.WPF.Common.Models.Content.Speaking;

public class SpeakingUnit
{
    public int UnitId { get; set; }
    public int CourseId { get; set; }
    public int UnitNo { get; set; }
    public string UnitTitle { get; set; } = "";
    /// <summary>
    /// An int flag rather than a bool: 0 means a study unit and 1 means a test unit.
    /// </summary>
    public int IsTest { get; set; }  // 0=학습, 1=테스트
    public string? Description { get; set; }  // 차 시작 시 학생에게 보여주는 설명
    public string? CreatedDt { get; set; }
}
