using System.Globalization;
using System.Windows.Controls;
using System.Windows.Data;

namespace Selmelin.WPF.Academy.Views.Academy.Ebooks;

/// <summary>
/// 전자책 학습 화면.
/// </summary>
public partial class EbooksLearningView : UserControl
{
    public EbooksLearningView()
    {
        InitializeComponent();
    }
}

/// <summary>
/// 두 int 값이 같은지 비교하는 다중 값 변환 — 값이 둘 미만이거나 int 가 아니면 false.
/// 단방향 전용이다.
/// </summary>
public sealed class LevelEqualsConverter : IMultiValueConverter
{
    /// <summary>
    /// One shared instance for XAML to reference; the converter keeps no state.
    /// </summary>
    public static readonly LevelEqualsConverter Instance = new();

    public object Convert(object[] values, Type targetType, object? parameter, CultureInfo culture)
    {
        // With fewer than two values it returns false rather than throwing.
        if (values is null || values.Length < 2) return false;
        // Boxed values that are not int, such as null or UnsetValue during binding setup, compare
        // as false.
        if (values[0] is int a && values[1] is int b) return a == b;
        return false;
    }

    /// <summary>
    /// Two-way bindings are not supported and throw here.
    /// </summary>
    public object[] ConvertBack(object value, Type[] targetTypes, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
