using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Selmelin.Learning.Kit.Controls;

/// <summary>그림 뒤 바탕 — 그림의 평균 색으로 칠한다.</summary>
public static class ChromeBackdrop
{
    /// <summary>
    /// Averages the picture's pixels after shrinking it to a small thumbnail; a missing or
    /// unreadable picture gives null so the caller keeps its own colour.
    /// </summary>
    public static Brush? AverageOf(ImageSource? picture)
    {
        if (picture is not BitmapSource source || source.PixelWidth == 0 || source.PixelHeight == 0)
            return null;
        try
        {
            var scale = Math.Min(1.0, 32.0 / Math.Max(source.PixelWidth, source.PixelHeight));
            BitmapSource small = new TransformedBitmap(source, new ScaleTransform(scale, scale));
            small = new FormatConvertedBitmap(small, PixelFormats.Bgra32, null, 0);
            int stride = small.PixelWidth * 4;
            var pixels = new byte[stride * small.PixelHeight];
            small.CopyPixels(pixels, stride, 0);

            long b = 0, g = 0, r = 0, n = 0;
            for (int i = 0; i < pixels.Length; i += 4)
            {
                if (pixels[i + 3] == 0) continue;
                b += pixels[i]; g += pixels[i + 1]; r += pixels[i + 2]; n++;
            }
            if (n == 0) return null;
            var brush = new SolidColorBrush(Color.FromRgb((byte)(r / n), (byte)(g / n), (byte)(b / n)));
            brush.Freeze();
            return brush;
        }
        catch (Exception)
        {
            return null;
        }
    }
}
