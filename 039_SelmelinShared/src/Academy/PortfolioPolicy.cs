namespace Selmelin.Shared.Academy;

/// <summary>
/// 포트폴리오 규칙 — 달(yyyyMM), Contest·상장 이름, 녹음 길이 글, 책장 용량.
/// 논픽션 녹음은 이야기가 없어 story_id가 0이다.
/// </summary>
public static class PortfolioPolicy
{
    /// <summary>책장 기본 용량 — 500MB.</summary>
    public const long ShelfCapBytes = 524288000L;

    /// <summary>16kHz mono 16-bit WAV의 1초 바이트.</summary>
    const int WavBytesPerSecond = 32_000;
    const int WavHeaderBytes = 44;

    public static int YmOf(DateTime at) => at.Year * 100 + at.Month;

    public static int PreviousYm(int ym) => ym % 100 == 1 ? (ym / 100 - 1) * 100 + 12 : ym - 1;

    public static string MonthLabel(int ym) => $"{ym / 100}년 {ym % 100}월";

    public static string ContestTitle(int ym) => $"{ym % 100}월 Contest";

    public static string HallTitle(int ym) => $"{ym % 100}월 명예의 전당";

    /// <summary>그 달의 첫날부터 마지막 날까지.</summary>
    public static string ContestPeriodText(int ym)
    {
        var month = ym % 100;
        return $"{month}월 1일 – {month}월 {DateTime.DaysInMonth(ym / 100, month)}일";
    }

    public static bool IsNonfiction(int storyId) => storyId <= 0;

    /// <summary>"m:ss".</summary>
    public static string DurationText(int seconds)
    {
        seconds = Math.Max(0, seconds);
        return $"{seconds / 60}:{seconds % 60:00}";
    }

    /// <summary>처음 녹음과 지금 녹음 사이 — 같은 날, 며칠, 몇 달.</summary>
    public static string GapText(DateTime then, DateTime now)
    {
        var days = (now.Date - then.Date).Days;
        if (days < 1) return "같은 날";
        var months = (now.Year - then.Year) * 12 + now.Month - then.Month - (now.Day < then.Day ? 1 : 0);
        return months >= 1 ? $"{months}달 사이" : $"{days}일 사이";
    }

    public static long EstimateBytes(int seconds) => WavHeaderBytes + (long)seconds * WavBytesPerSecond;

    public static bool WouldOverflow(long usedBytes, long addBytes) => usedBytes + addBytes > ShelfCapBytes;

    public static string ShelfText(long usedBytes, long capBytes) => $"{Mb(usedBytes)} / {Mb(capBytes)}";

    static string Mb(long bytes) => $"{bytes / (1024.0 * 1024.0):0.#}MB";
}
