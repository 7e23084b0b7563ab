namespace Selmelin.WPF.Common.Models.Session;

/// <summary>
/// 말하기 도토리 도장 — Classroom_Cycle_Record 한 줄의 손누리 틀(ClassroomNouri.record).
/// Trophy는 NONE/BRONZE/SILVER/GOLD 넷 중 하나라
/// 문자열로 두고, 도장 칸과 토스트 칸(ClassroomNouri.toast)이 같은 문자를 한 번에 읽는다.
/// </summary>
public class ClassroomCycleRecord
{
    public int StudentId { get; init; }

    /// <summary>이 과정(한 겪음)을 시작한 때부터 매긴 차례 — 1부터.</summary>
    public int CycleNo { get; init; }

    /// <summary>과정 번호 — 1부터.</summary>
    public int CourseNo { get; init; } = 1;

    public int TotalCount { get; init; }
    public int FailCount { get; init; }
    public int SuccessRate { get; init; }

    /// <summary>성공률(%) — 전체 중 실패를 뺀 몫을 반올림한다. 전체가 0이면 0.</summary>
    public static int SuccessRateOf(int totalCount, int failCount)
    {
        if (totalCount <= 0)
            return 0;
        // Example: 7 items with 1 failure gives 600/7 = 85.71, which rounds to 86. An exact half
        // such as 87.5 rounds up to 88, and more failures than items gives a negative rate.
        return (int)Math.Round((totalCount - failCount) * 100.0 / totalCount, MidpointRounding.AwayFromZero);
    }

    public static string TrophyOf(int successRate)
    {
        // The thresholds are inclusive, so exactly 90, 80 or 70 reaches that tier; anything below
        // 70, including a negative rate, gives NONE.
        if (successRate >= 90)
            return "GOLD";
        if (successRate >= 80)
            return "SILVER";
        if (successRate >= 70)
            return "BRONZE";
        return "NONE";
    }

    /// <summary>문자열 — 도장 칸과 토스트가 같은 문자를 읽는다.</summary>
    public string Trophy { get; init; } = "NONE";

    /// <summary>이 과정(한 겪음)을 마친 날시 — 문자열 그대로 든다.</summary>
    public string CompletedAt { get; init; } = "";
}
