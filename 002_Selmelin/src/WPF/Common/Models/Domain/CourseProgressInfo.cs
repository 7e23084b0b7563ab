namespace Selmelin.WPF.Common.Models.Domain;

// 모듈 디자인 하단에 표시할 개인 전용 학습 진행 정보 (course_progress)
public class CourseProgressInfo
{
    /// <summary>
    /// Holds one course's progress for the current learner; UnitNo is read against TotalUnits.
    /// </summary>
    public int CourseNo { get; set; }
    public string ModuleName { get; set; } = string.Empty;
    public int UnitNo { get; set; }
    public int TotalUnits { get; set; }
    public bool IsCourseFinished { get; set; }
}
