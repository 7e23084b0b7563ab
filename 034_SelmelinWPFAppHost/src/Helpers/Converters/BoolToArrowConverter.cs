using System.Globalization;
using System.Windows.Data;

namespace Selmelin.WPF.AppHost.Helpers.Converters;

/// <summary>
/// true → "▼", false → "▶"
/// ConverterParameter로 커스텀 기호 지정 가능: "▼|▶" 형식
/// </summary>
public class BoolToArrowConverter : IValueConverter
{
    private const string DefaultExpanded = "▼";
    private const string DefaultCollapsed = "▶";

    // 파라미터 문자열("A|B")을 펼침/접힘 두 기호로 분해한다 — 형식이 맞지 않으면 기본값으로 돌아간다.
    private static (string expanded, string collapsed) ParseParameter(object? parameter)
    {
        // "▼|▶|x" splits into three parts and falls back to the defaults, while "|▶" gives an
        // empty expanded symbol.
        if (parameter is string arrows && arrows.Contains('|'))
        {
            var parts = arrows.Split('|');
            if (parts.Length == 2)
                return (parts[0], parts[1]);
        }
        return (DefaultExpanded, DefaultCollapsed);
    }

    // WPF 바인딩 규약대로 메서드 시그니처를 IValueConverter에서 그대로 가져온다(Nullable 경고는 억제).
    public object? Convert(
#pragma warning disable CS8767
        object? value,
#pragma warning restore CS8767
        Type? targetType, object? parameter, CultureInfo? culture)
    {
        var (expanded, collapsed) = ParseParameter(parameter);
        // A null or non-bool value shows the collapsed symbol.
        return value is bool b && b ? expanded : collapsed;
    }

    /// <summary>
    /// The conversion is one-way only, so a two-way binding that writes back will throw.
    /// </summary>
    public object ConvertBack(
#pragma warning disable CS8767
        object? value,
#pragma warning restore CS8767
        Type? targetType, object? parameter, CultureInfo? culture)
        => throw new NotSupportedException();
}
