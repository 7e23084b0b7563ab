/*
 * Animates a spring sea scene that is painted in separate layers. Thirty-six petals keep positions
 * as fractions of the view's width and height. Tick advances them by the scene time the shared
 * SceneFrame gained since the previous tick. Draw then paints the layer it is asked for from the
 * frame's stored width, height and time. Draw shows nothing until the frame reports a size, so
 * Tick has to run first. The brushes, pens and petal shape are static and frozen, so every
 * instance uses the same ones.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using Selmelin.Learning.Scenes.Engine;
using static Selmelin.Learning.Scenes.Engine.SceneBackdrop;

namespace Selmelin.Learning.Scenes.Spring;

/// <summary>
/// A spring morning at sea: a soft pink-blue sky with a warm sun, a calm pale sea, and cherry
/// petals drifting down across the front on a swaying breeze.
/// </summary>
public sealed class SpringWeather
{
    /// <summary>
    /// The count stays fixed: a petal that leaves the view is replaced in its slot, and none are
    /// ever added or removed after construction.
    /// </summary>
    private const int Petals = 36;

    private static readonly Brush SkyFill = Vertical((Color.FromRgb(150, 196, 236), 0), (Color.FromRgb(250, 222, 228), 1));
    private static readonly Brush SeaFill = Vertical((Color.FromRgb(140, 196, 214), 0), (Color.FromRgb(70, 132, 170), 1));
    private static readonly Brush SunGlow = Glow(Rgba(255, 244, 214, 0.8));
    private static readonly Pen Crest = Frozen(new Pen(Frozen(new SolidColorBrush(Rgba(255, 240, 245, 0.3))), 1));
    private static readonly Brush[] PetalFill =
    {
        Frozen(new SolidColorBrush(Color.FromRgb(250, 200, 214))),
        Frozen(new SolidColorBrush(Color.FromRgb(255, 226, 234))),
    };
    private static readonly Geometry PetalShape = Frozen(Geometry.Parse("M0,-6 C4,-5 5,2 0,6 C-5,2 -4,-5 0,-6 Z"));

    /// <summary>
    /// Y grows by V per scene second, X drifts by a sine of amplitude Sway at phase Ph, Rot turns
    /// by Spin degrees per second, and C indexes PetalFill.
    /// </summary>
    private sealed class Petal { public double X, Y, V, Sway, Ph, Rot, Spin; public int C; }

    private readonly Random _r = new();
    private readonly List<Petal> _petals = new();
    private readonly SceneFrame _f = new();

    public SpringWeather()
    {
        // Random starting heights spread the petals over the whole view at once, instead of
        // sending them in as one wave from the top.
        for (var i = 0; i < Petals; i++) _petals.Add(New(_r.NextDouble()));
    }

    /// <summary>
    /// V lies between 0.02 and 0.05, so a petal takes 20 to 50 scene seconds to cross the height.
    /// Spin lies between 40 and 120 degrees a second. Ph covers about one full turn.
    /// </summary>
    private Petal New(double y) => new()
    {
        X = _r.NextDouble(), Y = y, V = 0.02 + _r.NextDouble() * 0.03, Sway = 0.01 + _r.NextDouble() * 0.02,
        Ph = _r.NextDouble() * 6.3, Rot = _r.NextDouble() * 360, Spin = 40 + _r.NextDouble() * 80, C = _r.Next(2),
    };

    public void Tick(double t, double w, double h)
    {
        // The frame's time is taken before its Tick, so dt is exactly what this call advanced;
        // when the frame's Tick returns false, no petal moves.
        var before = _f.S;
        if (!_f.Tick(t, w, h)) return;
        // Steps are capped so a stalled frame does not throw the petals across the view.
        var dt = Math.Clamp(_f.S - before, 0, 0.05);
        for (var i = 0; i < _petals.Count; i++)
        {
            var p = _petals[i];
            p.Y += p.V * dt;
            // The drift is 0.012 to the right plus the sway. Because Sway can reach 0.03, a petal
            // can move left: with Sway 0.02 and a sine of -1 it moves 0.012 - 0.02 = -0.008 per
            // second.
            p.X += (0.012 + p.Sway * Math.Sin(_f.S * 0.9 + p.Ph)) * dt;
            p.Rot += p.Spin * dt;
            // A petal that leaves the bottom or the right edge starts again just above the top.
            if (p.Y > 1.05 || p.X > 1.05) _petals[i] = New(-0.05);
        }
    }

    public void Draw(SpringPart part, DrawingContext dc)
    {
        if (!_f.Sized) return;
        double w = _f.W, h = _f.H, s = _f.S;
        switch (part)
        {
            case SpringPart.Sky:
                Sky(dc, SkyFill, w, h);
                // The sun's radius pulses 4% either side of a tenth of the height, with a period
                // of 2π/0.4, about 15.7 s.
                var r = h * 0.1 * (1 + 0.04 * Math.Sin(s * 0.4));
                dc.DrawEllipse(SunGlow, null, new Point(w * 0.25, h * 0.5), r, r);
                break;
            case SpringPart.Sea:
                Sea(dc, SeaFill, w, h);
                Crests(dc, Crest, w, s * 0.6, h * Horizon + 2, h, 7);
                break;
            case SpringPart.Front:
                // Petals scale with the view height above 900 px. Below 540 px the scale stays at
                // 0.6: for h = 450, 0.5 is raised to 0.6, and for h = 1800 the scale is 2.
                var k = Math.Max(0.6, h / 900);
                foreach (var p in _petals)
                {
                    // The vertical scale is 0.6 when Rot is a multiple of 180 and 1 at 90, which
                    // makes the petal seem to flip as it spins. The translation places the petal's
                    // origin at its point in the view.
                    dc.PushTransform(new MatrixTransform(k, 0, 0, k * (0.6 + 0.4 * Math.Abs(Math.Sin(p.Rot * Math.PI / 180))), p.X * w, p.Y * h));
                    dc.PushTransform(new RotateTransform(p.Rot));
                    dc.DrawGeometry(PetalFill[p.C], null, PetalShape);
                    // Both pushes are popped, in reverse order, so the next petal starts from the
                    // untransformed context.
                    dc.Pop();
                    dc.Pop();
                }
                break;
        }
    }
}
