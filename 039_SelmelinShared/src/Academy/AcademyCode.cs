using System.Globalization;

namespace Selmelin.Shared.Academy;

/// <summary>학원 코드 — 본사가 매긴 학원 번호를 글자로 적은 것.</summary>
public static class AcademyCode
{
    public static string FromId(int id) => id.ToString(CultureInfo.InvariantCulture);

    /// <summary>두 코드가 같은 학원인가 — 앞뒤 공백·대소문자는 가리지 않는다. 빈 코드는 어느 것과도 같지 않다.</summary>
    public static bool Same(string? a, string? b)
        => !string.IsNullOrWhiteSpace(a) && !string.IsNullOrWhiteSpace(b)
           && string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);
}
