using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Selmelin.Learning.Scenes.Engine;

/// <summary>
/// Small drawing helpers for scene layers.
/// </summary>
public static class SceneSprite
{
    /// <summary>
    /// Opacity is quantized into 48 steps so that each image caches at most 48 brushes.
    /// </summary>
    private const int Steps = 48;
    public static void Draw(DrawingContext dc, ImageSource img, double a, Rect r)
    {
        // Alpha below 0.005 rounds to less than half a step and is skipped entirely.
        if (a < 0.005 || r.Width <= 0 || r.Height <= 0)
        {
            return;
        }

        if (a >= 0.999)
        {
            dc.DrawImage(img, r);
        }
        else
        {
            dc.DrawRectangle(BrushOf(img, a), null, r);
        }
    }

    /// <summary>
    /// Draw <paramref name="img"/> sized/positioned as if it were <paramref name="placed"/>
    /// (in the parent space), clipped to <paramref name="window"/> (in that same parent
    /// space): the image keeps its placed size, but only its part inside the window is
    /// drawn.
    /// </summary>
    public static void DrawWindow(DrawingContext dc, ImageSource img, Rect placed, Rect window)
    {
        if (window.Width <= 0 || window.Height <= 0 || placed.Width <= 0 || placed.Height <= 0)
        {
            return;
        }

        var brush = new ImageBrush(img) { Stretch = Stretch.Fill, ViewportUnits = BrushMappingMode.Absolute, Viewport = placed };
        if (img.IsFrozen)
        {
            brush.Freeze();
        }

        dc.DrawRectangle(brush, null, window);
    }

    /// <summary>
    /// Vector content rasterized once at device resolution and kept until it is
    /// rasterized again; each frame draws the kept bitmap instead of the vectors.
    /// </summary>
    public sealed class Kept
    {
        internal RenderTargetBitmap? Bitmap;
        public Rect Box { get; internal set; } = Rect.Empty;
    }

    /// <summary>Rasterize <paramref name="drawing"/> into <paramref name="kept"/> at <paramref name="scale"/> device pixels per unit.</summary>
    public static void Keep(Kept kept, Drawing drawing, double scale)
    {
        var b = drawing.Bounds;
        if (b.IsEmpty || scale <= 0)
        {
            kept.Box = Rect.Empty;
            return;
        }

        // One device pixel of margin on each side keeps antialiased edges from being clipped.
        var left = Math.Floor(b.X * scale) - 1;
        var top = Math.Floor(b.Y * scale) - 1;
        var pw = (int)(Math.Ceiling(b.Right * scale) + 1 - left);
        var ph = (int)(Math.Ceiling(b.Bottom * scale) + 1 - top);
        var bmp = kept.Bitmap;
        if (bmp == null || bmp.PixelWidth < pw || bmp.PixelHeight < ph)
        {
            // Size is padded by at least 32 px and rounded up to a multiple of 16, so small growth
            // reuses the same bitmap. Example: pw 100 gives 144.
            kept.Bitmap = bmp = new RenderTargetBitmap((pw + 47) / 16 * 16, (ph + 47) / 16 * 16, 96, 96, PixelFormats.Pbgra32);
        }
        else
        {
            // A reused bitmap can be larger than needed; it is cleared so the old content does not
            // show through.
            bmp.Clear();
        }

        var v = new DrawingVisual();
        using (var dc = v.RenderOpen())
        {
            dc.PushTransform(new MatrixTransform(scale, 0, 0, scale, -left, -top));
            dc.DrawDrawing(drawing);
        }

        bmp.Render(v);
        // Box covers the whole bitmap in WPF units, so drawing it maps one bitmap pixel to one
        // device pixel.
        kept.Box = new Rect(left / scale, top / scale, bmp.PixelWidth / scale, bmp.PixelHeight / scale);
    }

    public static void Draw(DrawingContext dc, Kept kept)
    {
        if (kept.Bitmap != null && !kept.Box.IsEmpty)
        {
            dc.DrawImage(kept.Bitmap, kept.Box);
        }
    }
    /// <summary>
    /// Keyed weakly on the image, so the cached brushes go away together with their image.
    /// </summary>
    private static readonly ConditionalWeakTable<ImageSource, ImageBrush[]> Brushes = new();

    public static ImageBrush BrushOf(ImageSource img, double a)
    {
        // Clamped to at least step 1, so any alpha drawn through here is never fully transparent.
        var i = Math.Clamp((int)Math.Round(a * Steps), 1, Steps);
        var cache = Brushes.GetValue(img, _ => new ImageBrush[Steps + 1]);
        var brush = cache[i];
        if (brush == null)
        {
            brush = new ImageBrush(img) { Stretch = Stretch.Fill, Opacity = i / (double)Steps };
            if (img.IsFrozen)
            {
                brush.Freeze();
            }

            cache[i] = brush;
        }

        return brush;
    }
}
