using System.Globalization;

namespace Selmelin.Shared.Academy;

/// <summary>숙제 날짜(yyyy-MM-dd) 셈.</summary>
public static class HomeworkCheckRule
{
    /// <summary>날짜에 days일을 더한다. 날짜로 읽히지 않으면 그대로 돌려준다.</summary>
    public static string AddDays(string date, int days) =>
        DateTime.TryParseExact(date, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
            ? d.AddDays(days).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
            : date;
}
