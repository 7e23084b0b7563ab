using System;
using System.Windows;
using System.Windows.Media;
using Selmelin.Learning.Scenes.Engine;

namespace Selmelin.Learning.Scenes.Doldrums;

/// <summary>
/// Draws the title image with a thin highlight along its top edge. Once per cycle a drop
/// swells and falls onto the title, then a decaying ring wave shifts the lettering sideways
/// while two rings spread across the surface from where it landed.
/// </summary>
public sealed class DoldrumsTitleMirror : SceneLayer
{
    public static readonly DependencyProperty SourceProperty =
        DependencyProperty.Register(nameof(Source), typeof(ImageSource), typeof(DoldrumsTitleMirror));

    public static readonly DependencyProperty DripXProperty   = DependencyProperty.Register(nameof(DripX),   typeof(double), typeof(DoldrumsTitleMirror));
    public static readonly DependencyProperty DripTopProperty = DependencyProperty.Register(nameof(DripTop), typeof(double), typeof(DoldrumsTitleMirror));

    public ImageSource? Source { get => (ImageSource?)GetValue(SourceProperty); set => SetValue(SourceProperty, value); }

    /// <summary>
    /// Where on the title the drop lands and the ripple is centred.
    /// </summary>
    public double DripX     { get => (double)GetValue(DripXProperty);   set => SetValue(DripXProperty,   value); }
    public double DripTop   { get => (double)GetValue(DripTopProperty); set => SetValue(DripTopProperty, value); }

    private const double Cycle = 6.0;
    private const double Swell = 0.8;
    private const double Fall = 1.0;
    private const double RippleLife = 3;
    private const double Speed = 70;
    private const double Band = 22;
    private const double Amp = 3;
    private const double Wave = 6;
    private const double Spin = 9;
    private const double Flat = 0.25;
    private const double Row = 2;
    private const double Seg = 8;
    private const double Still = 0.1;
    private double _s;
    private double _t0 = -1;

    private static readonly Brush Glint = BuildGlint();
    private static readonly Brush DropFill = Fixed(214, 228, 250, 1);
    private static readonly Brush White = Fixed(255, 255, 255, 1);
    private static readonly Pen DropPen = Frozen(new Pen(Fixed(90, 110, 160, 1), 1));

    protected override bool Advance(double t)
    {
        // The first frame sets the start, so the cycle begins at 0 whatever clock value t carries.
        if (_t0 < 0) _t0 = t;
        _s = t - _t0;
        return true;
    }

    protected override void Paint(DrawingContext dc)
    {
        var image = Source;
        var w = ActualWidth; var h = ActualHeight;
        if (image is null || w < 1 || h < 1) return;

        // ut stays in [0, 6): the drop falls during [0, 1), then ripples during [1, 4).
        var ut = _s % Cycle;
        // p is the time since landing; it is negative while the drop is still falling.
        var p  = ut - Fall;

        var dripX = DripX;

        // The glint reaches 80 px past each side, so its faded ends fall outside the title.
        dc.DrawRectangle(Glint, null, new Rect(-80, -1.2, w + 160, 2.4));

        // Outside the ripple window, the image is drawn once, unshifted.
        if (p < 0 || p >= RippleLife)
        {
            dc.DrawImage(image, new Rect(0, 0, w, h));
        }
        else DrawRippled(dc, image, w, h, dripX, p);

        if (p >= 0 && p < RippleLife)
            foreach (var age in new[] { 0, 0.45 })
            {
                // The second ring starts 0.45 s after the first.
                var pp = p - age;
                if (pp <= 0) continue; // this ring has not started yet
                // The radius grows 46 px/s from 6 px and is squashed to 0.22 height to lie flat on
                // the surface.
                var r = 6 + pp * 46;
                // Opacity starts at 0.78 and reaches 0 at pp = 2.4, before the 3 s window ends.
                var a = 0.78 * Math.Max(0, 1 - pp / 2.4);
                dc.DrawEllipse(null, new Pen(Fixed(70, 112, 154, a * 0.55), 1.5), new Point(dripX, 0.9), r, r * 0.22);
                dc.DrawEllipse(null, new Pen(Fixed(255, 255, 255, a), 1.5), new Point(dripX, 0), r, r * 0.22);
            }

        if (ut < Fall)
        {
            double tt, cy;
            // The drop swells from radius 1.2 to 3.2 over 0.8 s. It then falls linearly from
            // DripTop + 3.2 down to y = 0 at ut = 1.
            if (ut < Swell) { tt = 1.2 + 2 * ut / Swell; cy = DripTop + tt; }
            else { tt = 3.2; cy = DripTop + tt + (ut - Swell) / (Fall - Swell) * (-DripTop - tt); }
            dc.DrawEllipse(DropFill, DropPen, new Point(dripX, cy - tt * Still), tt, tt * 1.1);
            dc.DrawEllipse(White, null, new Point(dripX - 0.3 * tt, cy - 0.5 * tt), 0.2 * tt, 0.2 * tt);
        }
    }

    /// <summary>
    /// The whole title, redrawn as 2px rows each cut into 8px segments; every segment the
    /// ring wave reaches is shifted sideways, the rest of the row is drawn in place.
    /// </summary>
    private static void DrawRippled(DrawingContext dc, ImageSource src, double w, double h, double hx, double tt)
    {
        var g = new DrawingGroup();
        // Aliased edges keep adjacent 2 px strips from showing anti-aliased seams between them.
        RenderOptions.SetEdgeMode(g, EdgeMode.Aliased);
        var d = g.Open();

        void Strip(double y, double rh, double dx, double x0, double x1)
        {
            if (x1 - x0 < 0.5) return;
            SceneSprite.DrawWindow(d, src,
                new Rect(dx, 0, w, h), new Rect(x0, y, x1 - x0, rh));
        }

        // decay runs from 1 at landing to 0 at RippleLife, so the wave dies out by the end of the
        // window.
        var decay = 1 - tt / RippleLife;
        for (double ky = 0; ky < h; ky += 2)
        {
            // The last row is clipped so strips never extend past the image height.
            var rh = Math.Min(Row, h - ky);
            double prev = 0;
            for (double kx = 0; kx < w; kx += Seg)
            {
                var kx1 = Math.Min(w, kx + Seg);
                // Dividing ky by Flat stretches vertical distance 4x, so the wave reaches a
                // shorter distance down the title than across it.
                var dist = Math.Sqrt(Math.Pow(kx + Seg / 2 - hx, 2) + Math.Pow(ky / Flat, 2));
                // A Gaussian band 22 px wide, centred at the front radius (70 px/s), carries a
                // sine of up to 3 px.
                var dx = Amp * Math.Exp(-Math.Pow((dist - Speed * tt) / Band, 2))
                       * decay * Math.Sin(dist / Wave - tt * Spin);
                // Segments shifted less than Still stay in the unshifted run and join the next
                // drawn strip.
                if (Math.Abs(dx) < Still) continue;

                Strip(ky, rh, 0, prev, kx);      // the unshifted run before this segment
                Strip(ky, rh, dx, kx, kx1);      // this segment, shifted by dx
                prev = kx1;
            }
            // This draws whatever follows the last shifted segment, or the whole row if none
            // moved.
            Strip(ky, rh, 0, prev, w);
        }

        d.Close();
        dc.DrawDrawing(g);
    }

    // A soft white highlight, brightest in the middle and fading out to both ends.
    private static Brush BuildGlint()
    {
        var b = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(1, 0) };
        for (int i = 0; i <= 10; i++)
        {
            // p spans -1 to 1. Alpha is 0.55*(1-p²)^1.5, so about 140 in the middle and 0 at both
            // ends.
            var p = i / 5.0 - 1;
            b.GradientStops.Add(new GradientStop(
                Color.FromArgb((byte)Math.Round(0.55 * 255.0 * Math.Pow(1 - p * p, 1.5)), 255, 255, 255),
                i / 10.0));
        }
        b.Freeze();
        return b;
    }

    private static SolidColorBrush Fixed(byte r, byte g, byte b, double a) { var f = new SolidColorBrush(Color.FromArgb((byte)Math.Round(Math.Clamp(a, 0, 1) * 255), r, g, b)); f.Freeze(); return f; }
    private static Pen Frozen(Pen p) { p.Freeze(); return p; }
}
