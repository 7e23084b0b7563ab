namespace Selmelin.Shared.Academy;

/// <summary>시계 차이를 무시할지와 그 차이를 적는 말.</summary>
public static class ClockPolicy
{
    /// <summary>이보다 작은 차이는 응답 지연·초 단위 헤더의 오차로 본다.</summary>
    public static readonly TimeSpan Tolerance = TimeSpan.FromMinutes(1);

    public static bool IsNegligible(TimeSpan difference) => difference.Duration() < Tolerance;

    /// <summary>앱 시각 − PC 시각. 양수면 이 PC 시계가 늦다.</summary>
    public static string Describe(TimeSpan offset) =>
        $"{Amount(offset)} {(offset > TimeSpan.Zero ? "늦음" : "빠름")}";

    public static string DescribeJump(TimeSpan jump) =>
        $"{Amount(jump)} {(jump > TimeSpan.Zero ? "앞으로" : "뒤로")}";

    static string Amount(TimeSpan span)
    {
        var d = span.Duration();
        if (d.TotalDays >= 1) return $"{(int)d.TotalDays}일 {d.Hours}시간";
        if (d.TotalHours >= 1) return $"{(int)d.TotalHours}시간 {d.Minutes}분";
        if (d.TotalMinutes >= 1) return $"{(int)d.TotalMinutes}분";
        return $"{d.Seconds}초";
    }
}
