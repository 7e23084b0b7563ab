namespace Selmelin.WPF.Common.Models.Domain;

/// <summary>로컬 DB에 적재된 학생 한 명.</summary>
public partial class StudentInfo
{
    public int StudentId { get; set; }
    public string StudentCode { get; set; } = "";
    public string Name { get; set; } = "";
    public string AcademyCode { get; set; } = "";
    /// <summary>교실 영어 사용(0/1).</summary>
    public int ClassroomEnglishEnabled { get; set; } = 1;
}
