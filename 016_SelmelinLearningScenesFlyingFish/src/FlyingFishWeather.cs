using System.Windows;
using System.Windows.Media;
using Selmelin.Learning.Scenes.Engine;
using static Selmelin.Learning.Scenes.Engine.SceneBackdrop;

namespace Selmelin.Learning.Scenes.FlyingFish;

/// <summary>
/// Open tropical sea under a high sun: a bright sky with slow clouds, a deep blue sea with
/// drifting crests, and a spray line in front. The fish themselves are the sea layer's.
/// </summary>
public sealed class FlyingFishWeather
{
    private static readonly Brush SkyFill = Vertical((Color.FromRgb(92, 170, 232), 0), (Color.FromRgb(196, 232, 250), 1));
    private static readonly Brush SeaFill = Vertical((Color.FromRgb(40, 140, 190), 0), (Color.FromRgb(10, 70, 130), 1));
    private static readonly Brush SunGlow = Glow(Rgba(255, 250, 220, 0.85));
    private static readonly Brush Cloud = Glow(Rgba(255, 255, 255, 0.55));
    private static readonly Pen Crest = Frozen(new Pen(Frozen(new SolidColorBrush(Rgba(225, 245, 255, 0.35))), 1.2));
    private static readonly Pen Spray = Frozen(new Pen(Frozen(new SolidColorBrush(Rgba(240, 252, 255, 0.5))), 2));

    // Clouds as [y, width, height, period, phase], in fractions of the view.
    private static readonly double[][] Clouds =
    {
        new[] { 0.12, 0.30, 0.08, 140d, 0.1 },
        new[] { 0.26, 0.22, 0.06, 170d, 0.6 },
        new[] { 0.40, 0.36, 0.07, 200d, 0.35 },
    };

    private readonly SceneFrame _f = new();

    public void Tick(double t, double w, double h) => _f.Tick(t, w, h);

    public void Draw(FlyingFishPart part, DrawingContext dc)
    {
        if (!_f.Sized) return;
        double w = _f.W, h = _f.H, hz = h * Horizon, s = _f.S;
        switch (part)
        {
            case FlyingFishPart.Sky:
                Sky(dc, SkyFill, w, h);
                var r = h * 0.12 * (1 + 0.03 * Math.Sin(s * 0.5));
                dc.DrawEllipse(SunGlow, null, new Point(w * 0.72, h * 0.16), r, r);
                foreach (var c in Clouds)
                {
                    // Each cloud crosses from off the left edge to past the right edge once a period.
                    var p = (s / c[3] + c[4]) % 1;
                    var cw = c[1] * w;
                    dc.DrawEllipse(Cloud, null, new Point(-cw + p * (w + 2 * cw), c[0] * h), cw / 2, c[2] * h / 2);
                }
                break;
            case FlyingFishPart.Sea:
                Sea(dc, SeaFill, w, h);
                Crests(dc, Crest, w, s, hz + 2, h, 9);
                break;
            case FlyingFishPart.Front:
                Crests(dc, Spray, w, s * 1.3, h * 0.93, h * 1.02, 2);
                break;
        }
    }
}
