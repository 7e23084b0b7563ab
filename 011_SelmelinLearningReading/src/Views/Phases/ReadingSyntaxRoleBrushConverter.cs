/*
 * Turns a syntax role code into a frozen solid brush whose alpha comes from the converter
 * parameter, parsed with invariant culture. Conversion back is not supported.
 */
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace Selmelin.Learning.Reading.Views.Phases;

// 성분 코드(S/V/O/SC/OC/M/CL/F) → 해당 성분 색 단색 브러시. 두 번째 매개변수는 불투명도(0~1).
// 코드가 없거나 알 수 없으면 Transparent.
public sealed class ReadingSyntaxRoleBrushConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        var color = ReadingSyntaxRoleColors.Of(value as string);
        if (color == Colors.Transparent)
            return Brushes.Transparent;

        double opacity = 1;
        if (parameter is string param
            && double.TryParse(param, NumberStyles.Float, CultureInfo.InvariantCulture, out var o))
        {
            opacity = o;
        }

        // Opacity is clamped to 0..1 and scaled to a byte, e.g. parameter 0.35 gives alpha
        // round(89.25) = 89. A missing or unparsable parameter keeps full opacity.
        var brush = new SolidColorBrush(Color.FromArgb((byte)Math.Round(255 * Math.Clamp(opacity, 0, 1)), color.R, color.G, color.B));
        brush.Freeze();
        return brush;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
