namespace Selmelin.WPF.Common.Models.Domain;

public partial class StudentInfo
{
    /// <summary>첫 안내(오리엔테이션)를 마쳤는가 — 아니면 로그인 뒤 안내 화면부터.</summary>
    public bool OrientationCompleted { get; set; }
}
