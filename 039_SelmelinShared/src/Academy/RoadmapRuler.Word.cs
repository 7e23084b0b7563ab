namespace Selmelin.Shared.Academy;

public static partial class RoadmapRuler
{
    /// <summary>로드맵에 아직 오르지 않은 학생(번호 1 미만)은 준비 단계, 오른 뒤로는 매일 학습.</summary>
    public static SessionKind KindOf(string moduleName, int roadmapNo)
        => roadmapNo < 1 ? SessionKind.Prep : SessionKind.Daily;
}
