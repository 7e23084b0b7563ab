namespace Selmelin.Learning.Kit.Controls;

/// <summary>학습 화면 머리글 — 과정·유닛·단계 글을 같은 모양으로 만든다.</summary>
public static class StudentHeaderText
{
    public static string Course(int level) => $"Level {level}";

    public static string Grade(int level) => $"Grade {level}";

    /// <summary>유닛 번호가 0 이하이면 과정 이름만 돌려준다.</summary>
    public static string CourseUnit(string course, int unitNo)
        => unitNo > 0 ? $"{course} · Unit {unitNo}" : course;

    public static string CourseUnits(string course, IEnumerable<int> unitNos)
    {
        var nos = unitNos.Where(n => n > 0).Distinct().ToList();
        return nos.Count == 0 ? course : $"{course} · Unit {string.Join(", ", nos)}";
    }

    public static string Step(string no, string name) => $"STEP {no} · {name}";
}
