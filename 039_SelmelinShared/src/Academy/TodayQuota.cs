namespace Selmelin.Shared.Academy;

/// <summary>
/// 하루 몫(pace) 규칙. 날짜는 "yyyy-MM-dd" 글자. lastStudied는 마지막으로 위치를 옮긴 날,
/// lastAdvance는 그날 옮긴 유닛 수.
/// </summary>
public static class TodayQuota
{
    /// <summary>오늘 옮긴 유닛 수 — 마지막 이동일이 오늘이 아니면 0.</summary>
    public static int DoneToday(string? lastStudied, int lastAdvance, int pace, string today) =>
        IsToday(lastStudied, today) ? Math.Max(0, lastAdvance) : 0;

    /// <summary>오늘 몫(pace)을 다 했는지.</summary>
    public static bool IsFinished(string module, int pace, string? lastStudied, int lastAdvance, string today) =>
        DoneToday(lastStudied, lastAdvance, pace, today) >= Math.Max(1, pace);

    /// <summary>지금 유닛을 오늘 이전에 시작해 못 마친 채 넘어왔는지.</summary>
    public static bool IsCarryOver(string? startedAt, string today) =>
        !string.IsNullOrEmpty(startedAt) && startedAt.Length >= 10
        && string.CompareOrdinal(startedAt[..10], today) < 0;

    /// <summary>
    /// 오늘 풀 유닛 범위 — 지금 유닛부터 남은 몫만큼. 이월된 유닛은 오늘 몫에 세지 않아 한 칸 더 준다.
    /// </summary>
    public static (int start, int end) RangeOf(string module, int unitId, int pace, string? lastStudied,
        int lastAdvance, string today, bool isCarryOver)
    {
        var left = Math.Max(1, Math.Max(1, pace) - DoneToday(lastStudied, lastAdvance, pace, today));
        if (isCarryOver) left++;
        return (unitId, unitId + left - 1);
    }

    static bool IsToday(string? date, string today) =>
        !string.IsNullOrEmpty(date) && date.Length >= 10 && string.CompareOrdinal(date[..10], today) == 0;
}
