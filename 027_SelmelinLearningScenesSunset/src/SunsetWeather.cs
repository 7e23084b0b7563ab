/*
 * Simulates and draws a sunset in three parts. The sky part holds the sun, the horizon glow and
 * drifting clouds; the sea part holds a back wave band and glints below the sun; the front part is
 * a second wave band. The cloud layout is randomized once, in the constructor, in fractions of the
 * canvas. Tick records time and size and moves the clouds. A size change clears the keys that make
 * Draw rebuild its size-dependent brushes and cached cloud sprites. Draw does nothing until a Tick
 * has supplied a size of at least 10×10, and each part paints from the state the latest Tick left.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;

namespace Selmelin.Learning.Scenes.Sunset;

/// <summary>Which part of the scene a <see cref="SunsetLayer"/> paints.</summary>
public enum SunsetPart { Sky, Sea, Front }

/// <summary>
/// The weather: the clouds drifting across the sky, the setting sun with its glow, the sea-shimmer
/// glints, and the two wave bands along the horizon.
///
/// Positions live as fractions of the size and scale at draw time.
/// </summary>
public sealed class SunsetWeather
{
    // ---------------------------------------------------------------- constants

    private const double SunHeight = 0.35;
    private const double Waves = 1.2;        // wave height as a multiple of the canvas height
    /// <summary>
    /// A fraction of canvas height. The sky is clipped to 0..Hz·H, and sea glints start just below
    /// that line.
    /// </summary>
    private const double Hz = 0.671;         // the horizon line
    /// <summary>
    /// Sprites are baked at half their pixel size, a quarter of the pixels, then stretched back to
    /// full size by DrawImage.
    /// </summary>
    private const double SpriteScale = 0.5;

    // ---------------------------------------------------------------- state

    private static readonly Pen BackCrest = Frozen(new Pen(Brush(255, 214, 160, 0.35), 1));
    private static readonly Pen FrontCrest = Frozen(new Pen(Brush(255, 200, 150, 0.40), 1));

    /// <summary>
    /// Created without a seed, so the cloud layout differs for each SunsetWeather instance.
    /// </summary>
    private readonly Random _r = new();

    private double _t;
    private double _w, _h;
    /// <summary>
    /// −1 means no tick yet, so the first Tick gets dt = 0 and the clouds do not jump.
    /// </summary>
    private double _last = -1;

    private readonly List<Cloud> _clouds = new();
    private string _spriteKey;   // rebuilt when the size changes — the sprites bake the layout size

    private System.Windows.Media.Brush _skyFill, _glowFill, _sunFill, _backFill, _frontFill;
    private string _brushKey;
    private readonly Dictionary<int, SolidColorBrush> _glintBrushes = new();   // banded brushes of the sea-shimmer dashes

    public SunsetWeather()
    {
        InitClouds();
    }

    // ================================================================ clock

    /// <summary>Advance to time <paramref name="t"/> (seconds) and size <paramref name="w"/>×<paramref name="h"/>.</summary>
    public void Tick(double t, double w, double h)
    {
        // Sizes under 10 and repeated times are ignored entirely; _last is left unchanged.
        if (w < 10 || h < 10 || t == _last) return;
        // dt is clamped to 0..0.05 s, so a clock running backwards or a long pause moves the
        // clouds by at most a twentieth of a second's worth. For example, ticks at 1.00 and then
        // 3.00 give dt = 0.05.
        double dt = _last < 0 ? 0 : Math.Clamp(t - _last, 0, 0.05);
        _last = t;
        _t = t;

        // A half-pixel tolerance ignores layout jitter. A real change clears both cache keys, and
        // the caches rebuild lazily on the next Draw.
        if (Math.Abs(w - _w) > 0.5 || Math.Abs(h - _h) > 0.5)
        {
            _w = w; _h = h;
            _spriteKey = null;     // re-render on next draw
            _brushKey = null;
        }

        foreach (Cloud c in _clouds)
        {
            // X is in canvas widths, and a slow per-cloud sine varies the speed by ±45%. Past 1.2
            // the cloud wraps to −W − 0.1, so it re-enters from fully off the left edge.
            c.X += c.V * (1 + 0.45 * Math.Sin(t * c.Vf + c.VPh)) * dt;
            if (c.X > 1.2) c.X = -c.W - 0.1;
            foreach (Cluster cl in c.Clusters)
                cl.Du += cl.Dv * 0.02 * dt;
        }
    }

    /// <summary>The setting sun, right of centre, low in the sky.</summary>
    private (double x, double y, double r) Sun() => (0.8 * _w, _h * 0.5760000000000001, _h * 0.045);

    /// <summary>A wave surface as a fraction of the canvas, so the bands sit on the seam between
    /// the scene's sky and sea.</summary>
    private double Surf(double x, int layer)
    {
        // Layer 0 is the back band, centred near 0.684·H with two sines; layer 1 is the front
        // band, near 0.697·H with three. Amplitudes scale with Waves·H, so at H = 1000 the back
        // band swings at most 1200·0.010 = 12 px and the front band 24 px.
        double H = _h;
        double A = Waves * H;
        double nx = x / _w;
        double tt = _t;
        return layer == 0
            ? H * 0.684 + A * 0.006 * Math.Sin(nx * 9.5 - tt * 1.1)
                        + A * 0.004 * Math.Sin(nx * 23 + tt * 1.7)
            : H * 0.697 + A * 0.011 * Math.Sin(nx * 6.3 - tt * 0.9 + Waves)
                        + A * 0.006 * Math.Sin(nx * 15.7 + tt * 1.5)
                        + A * 0.003 * Math.Sin(nx * 37 - tt * 2.6);
    }

    // ================================================================ init

    private void InitClouds()
    {
        // DxAmp, F and Ph set a slow sway along the cloud, Af and APh set an opacity pulse, and Dv
        // sets a steady drift. All are used only at draw or tick time.
        Cluster MkCluster(double du, double w, double h)
        {
            var cl = new Cluster
            {
                Du = du, W = w, H = h,
                DxAmp = 0.006 + Rnd() * 0.014,
                F = 0.04 + Rnd() * 0.08,
                Ph = Rnd() * 6.28,
                APh = Rnd() * 6.28,
                Af = 0.05 + Rnd() * 0.08,
                Dv = (Rnd() - 0.5) * 0.02,
            };
            // Makes 10 to 18 puffs across the middle 80% of the cluster. swell peaks at u = 0.5,
            // so central puffs sit higher (V up to 0.45 of the cluster height) and have larger
            // radii.
            int n = 10 + (int)Math.Round(Rnd() * 8);
            for (int pi = 0; pi < n; pi++)
            {
                double u = 0.1 + Rnd() * 0.8;
                double swell = Math.Pow(Math.Sin(Math.PI * u), 0.8);
                cl.Puffs.Add(new Puff { U = u, V = Rnd() * swell * 0.45, R = (0.2 + 0.34 * swell) * (0.65 + Rnd() * 0.55) });
            }
            return cl;
        }

        Cloud Mk(int layer, double x, double baseY, double w, double h)
        {
            var c = new Cloud { Layer = layer, X = x, Base = baseY };
            // Makes 2 to 4 clusters, each starting 60–110% of the previous cluster's width further
            // along, so neighbours may overlap or leave gaps. W ends as the offset where a next
            // cluster would begin.
            int N = 2 + (int)Math.Round(Rnd() * 2);
            double du = 0;
            for (int bi = 0; bi < N; bi++)
            {
                double cw = w / N * (0.9 + Rnd() * 0.7);
                c.Clusters.Add(MkCluster(du, cw, h * (0.65 + Rnd() * 0.5)));
                du += cw * (0.6 + Rnd() * 0.5);
            }
            c.W = du;
            // Layers 1 and 2 share the faster speed range, roughly twice that of layer 0.
            c.V = layer == 0 ? 0.002 + Rnd() * 0.004 : 0.004 + Rnd() * 0.007;
            c.VPh = Rnd() * 6.28;
            c.Vf = 0.05 + Rnd() * 0.1;
            return c;
        }

        // Adds three high clouds, three slightly lower ones, and four thin clouds with bases at
        // 0.5–0.6 placed at random. The first two sets are staggered across about 1.25–1.3 widths,
        // so they start spread out rather than bunched.
        for (int i = 0; i < 3; i++)
            _clouds.Add(Mk(0, -0.1 + i / 3.0 * 1.25 + (Rnd() - 0.5) * 0.1, 0.07 + Rnd() * 0.07, 0.18 + Rnd() * 0.1, 0.05 + Rnd() * 0.03));
        for (int i = 0; i < 3; i++)
            _clouds.Add(Mk(1, -0.15 + i / 3.0 * 1.3 + (Rnd() - 0.5) * 0.12, 0.12 + Rnd() * 0.08, 0.2 + Rnd() * 0.12, 0.06 + Rnd() * 0.03));
        for (int i = 0; i < 4; i++)
            _clouds.Add(Mk(2, Rnd() * 1.1 - 0.1, 0.5 + Rnd() * 0.1, 0.14 + Rnd() * 0.1, 0.018 + Rnd() * 0.01));
    }

    // ================================================================ sprites

    /// <summary>Bake each cloud puff-cluster once, at half resolution, so the per-frame work drops
    /// from blurring every puff to a few image draws.</summary>
    private void EnsureSprites()
    {
        // The key is the rounded size, so every cluster is re-baked only when that changes. Tick
        // also nulls the key on a size change.
        string key = $"{_w:0}x{_h:0}";
        if (_spriteKey == key) return;
        foreach (Cloud c in _clouds)
            foreach (Cluster cl in c.Clusters)
                RenderCloud(cl, c.Layer);
        _spriteKey = key;
    }

    private void RenderCloud(Cluster cl, int layer)
    {
        // Example: a cluster with H = 0.06 and W = 0.1 on a 1920×1080 canvas gives uh = 64.8, w =
        // 192, h = 91 and pad = 33. The sprite is then 258×157 with baseY = 33 + 77.35 = 110.35.
        double uh = cl.H * _h;
        // Pad out by the blur's reach, so the image never clips at the sprite's edge.
        double w = Math.Ceiling(cl.W * _w);
        double h = Math.Ceiling(uh * 1.4);          // domes reach ≈ uh above middle; hems ≈ 0.4·uh below
        double pad = Math.Ceiling(uh * 0.5);
        double W = w + pad * 2, H = h + pad * 2;
        double baseY = pad + h * 0.85;              // the cluster's middle line, in sprite space

        (int, int, int) c0, c1, c2;                 // core, mid, outer rgb
        switch (layer)
        {
            case 0:  (c0, c1, c2) = ((120, 74, 120), (176, 98, 128), (255, 176, 120)); break;
            case 1:  (c0, c1, c2) = ((92, 58, 104), (150, 80, 114), (255, 150, 100)); break;
            default: (c0, c1, c2) = ((200, 96, 96), (236, 124, 96), (255, 214, 150)); break;
        }
        // Layer 2 squashes the puffs' vertical offsets by 0.35 and enlarges their radius by 1.4,
        // giving flatter, longer low clouds.
        double horizFade = layer == 2 ? SunHeight : 1;
        double puffScale = layer == 2 ? 1.4 : 1;

        var group = new DrawingGroup();
        // Every puff is drawn in the mid colour c1. The final colouring comes from the masked wash
        // drawn over it.
        foreach (Puff pf in cl.Puffs)
            group.Children.Add(SoftPuff(pad + pf.U * w, baseY - pf.V * uh * horizFade - pf.R * uh * SunHeight * horizFade,
                pf.R * uh * puffScale, c1, 0.95));

        var v = new DrawingVisual();
        using (DrawingContext dc = v.RenderOpen())
        {
            dc.DrawDrawing(group);
            // The same puff drawing, placed in sprite coordinates by the absolute viewbox and
            // viewport, acts as an opacity mask. The gradient rectangle therefore shows only where
            // puffs are, at their own soft alpha.
            dc.PushOpacityMask(new DrawingBrush(group)
            {
                Stretch = Stretch.None,
                ViewboxUnits = BrushMappingMode.Absolute,
                Viewbox = new Rect(0, 0, W, H),
                ViewportUnits = BrushMappingMode.Absolute,
                Viewport = new Rect(0, 0, W, H),
                AlignmentX = AlignmentX.Left,
                AlignmentY = AlignmentY.Top,
            });
            // A vertical colour wash through the puffs' own shape.
            dc.DrawRectangle(new LinearGradientBrush
                {
                    MappingMode = BrushMappingMode.Absolute,
                    StartPoint = new Point(0, baseY - uh),
                    EndPoint = new Point(0, baseY + uh * 0.2),
                    GradientStops = { new GradientStop(Rgba(c0, 1), 0), new GradientStop(Rgba(c1, 0), 0.45), new GradientStop(Rgba(c2, 0.7), 0.8), new GradientStop(Rgba(c2, 1), 1) },
                }, null, new Rect(0, 0, W, H));
            dc.Pop();
        }
        // The blur is set before Snap renders the visual, so it is baked into the bitmap. The
        // radius is 3·max(1, 0.04·uh), for example about 7.8 for uh = 64.8, which pad covers.
        v.Effect = new BlurEffect { Radius = Math.Max(1, uh * 0.04) * 3, KernelType = KernelType.Gaussian };

        cl.Sprite = Snap(v, W, H);
        cl.Pad = pad;
        cl.BaseY = baseY;
        cl.SpriteW = W; cl.SpriteH = H;
    }

    /// <summary>
    /// Fades from alpha a at the centre, through 0.75·a at 55% of the radius, to transparent at the
    /// rim.
    /// </summary>
    private static GeometryDrawing SoftPuff(double x, double y, double r, (int, int, int) c, double a)
    {
        var f = new RadialGradientBrush();
        f.GradientStops.Add(new GradientStop(Rgba(c, a), 0));
        f.GradientStops.Add(new GradientStop(Rgba(c, a * 0.75), 0.55));
        f.GradientStops.Add(new GradientStop(Rgba(c, 0), 1));
        f.Freeze();
        return new GeometryDrawing(f, null, new EllipseGeometry(new Point(x, y), r, r));
    }

    private static BitmapSource Snap(Visual v, double w, double h)
    {
        // The half-scale transform sits on a host container, so the whole visual fits a bitmap of
        // half the sprite dimensions, rounded up and at least 1×1.
        var host = new ContainerVisual { Transform = new ScaleTransform(SpriteScale, SpriteScale) };
        host.Children.Add(v);
        var rtb = new RenderTargetBitmap(Math.Max(1, (int)Math.Ceiling(w * SpriteScale)), Math.Max(1, (int)Math.Ceiling(h * SpriteScale)),
            96, 96, PixelFormats.Pbgra32);
        rtb.Render(host);
        rtb.Freeze();
        return rtb;
    }

    // ================================================================ draw

    public void Draw(SunsetPart part, DrawingContext dc)
    {
        // The size comes only from Tick, so nothing draws until a Tick with a usable size has run.
        if (_w < 10 || _h < 10) return;
        EnsureBrushes();
        switch (part)
        {
            case SunsetPart.Sky: DrawSky(dc); break;
            case SunsetPart.Sea: DrawSea(dc); break;
            // The front part is only the layer-1 band, filled down to 0.75·H, and is meant to
            // paint over the sea.
            case SunsetPart.Front: DrawWave(dc, 1, _h * 0.75, _frontFill, FrontCrest); break;
        }
    }

    private void DrawSky(DrawingContext dc)
    {
        double W = _w, H = _h, t = _t;

        // Sky, horizon glow and sun are clipped to the sky rect; the clouds roam over the whole canvas.
        var skyRect = new Rect(0, 0, W, H * Hz);
        dc.PushClip(new RectangleGeometry(skyRect));
        dc.DrawRectangle(_skyFill, null, skyRect);
        dc.DrawRectangle(_glowFill, null, skyRect);
        var sun = Sun();
        dc.DrawEllipse(_sunFill, null, new Point(sun.x, sun.y), sun.r, sun.r);
        dc.Pop();

        EnsureSprites();
        foreach (Cloud c in _clouds)
        {
            foreach (Cluster cl in c.Clusters)
            {
                if (cl.Sprite == null) continue;
                // Horizontally, the cloud X plus the cluster's offset Du and its sway is converted
                // to pixels, and Pad is subtracted so the puffs line up rather than the padding.
                // Vertically, the cloud base is matched to the sprite's BaseY line and bobs by up
                // to 0.4% of the height.
                double dx = cl.Du + cl.DxAmp * Math.Sin(t * cl.F + cl.Ph);
                double x = (c.X + dx) * W - cl.Pad;
                double y = c.Base * H + Math.Sin(t * cl.F * 0.7 + cl.Ph) * H * 0.004 - cl.BaseY;
                // Skips clusters lying wholly beyond either side.
                if (x > W || x + cl.SpriteW < 0) continue;
                // Opacity pulses ±0.2 around 0.8, or around 0.55 for the low layer-2 clouds.
                dc.PushOpacity((c.Layer == 2 ? 0.55 : 0.8) + 0.2 * Math.Sin(t * cl.Af + cl.APh));
                dc.DrawImage(cl.Sprite, new Rect(x, y, cl.SpriteW, cl.SpriteH));
                dc.Pop();
            }
        }
    }

    private void DrawSea(DrawingContext dc)
    {
        double W = _w, H = _h, t = _t;

        // The back wave band is drawn before (under) the shimmer so the shimmer breaks through it.
        DrawWave(dc, 0, H * 0.71, _backFill, BackCrest);

        var sun = Sun();
        double hzY = H * Hz, seaBot = H * 0.8;
        // The row height l is at least 2 px. Rows run 1.6·l apart from just below the horizon to
        // 0.8·H, with p going from 0 to 1 over that span. At H = 1080, l = 4.86 and there are 18
        // rows.
        double l = Math.Max(2, H * 0.0045);

        // One glint per row below the horizon, longer and fainter further down.
        int i = 0;
        for (double y = hzY + l; y < seaBot; y += l * 1.6, i++)
        {
            double p = (y - hzY) / (seaBot - hzY);
            double s1 = Math.Sin(t * 2.1 + i * 1.73) * 0.5 + 0.5;
            double s2 = Math.Sin(t * 3.3 - i * 2.41 + 1) * 0.5 + 0.5;

            // Length grows with depth and wobbles with s1. The centre sways around the sun's x
            // more widely further down. Opacity o falls to 0 at the bottom, with s2 varying it per
            // row.
            double len = W * (0.02 + p * 0.07) * (SunHeight + s1 * 0.9);
            double x = sun.x + Math.Sin(t * 0.8 + i * 0.9) * W * 0.006 * (1 + p * 3);
            double o = (1 - p) * (0.25 + 0.55 * s2);

            dc.DrawEllipse(Glint(p, o), null, new Point(x, y), len / 2, l * 0.45);
        }
    }

    private SolidColorBrush Glint(double p, double a)
    {
        // Brushes are banded (11 positions × 21 opacities) to keep the cache small; the colour
        // shifts from peach near the horizon to amber further down.
        int pb = Math.Clamp((int)Math.Round(p * 10), 0, 10);
        int ob = Math.Clamp((int)Math.Round(a * 20), 0, 20);
        int key = pb * 100 + ob;
        if (_glintBrushes.TryGetValue(key, out SolidColorBrush b)) return b;
        double f = pb / 10.0;
        return _glintBrushes[key] = Brush(255, (int)Math.Round(200 - f * 60), (int)Math.Round(130 - f * 40), ob / 20.0);
    }

    private void DrawWave(DrawingContext dc, int layer, double bottom, System.Windows.Media.Brush fill, Pen crest)
    {
        double W = _w;
        // Samples every W/240 px, but never closer than 4 px apart, running up to one step past
        // the right edge so the band spans the full width.
        double step = Math.Max(4, W / 240);

        var pts = new List<Point>();
        for (double x = 0; x <= W + step; x += step)
            pts.Add(new Point(x, Surf(x, layer)));

        // The fill figure is closed down to the bottom line with unstroked segments. The crest is
        // a separate open, stroked figure over the same points, so only the top edge gets the pen.
        var area = new StreamGeometry();
        using (StreamGeometryContext ctx = area.Open())
        {
            ctx.BeginFigure(pts[0], true, true);
            ctx.PolyLineTo(pts.Skip(1).ToList(), false, false);
            ctx.LineTo(new Point(W + step, bottom), false, false);
            ctx.LineTo(new Point(0, bottom), false, false);
        }
        area.Freeze();
        dc.DrawGeometry(fill, null, area);

        var line = new StreamGeometry();
        using (StreamGeometryContext ctx = line.Open())
        {
            ctx.BeginFigure(pts[0], false, false);
            ctx.PolyLineTo(pts.Skip(1).ToList(), true, true);
        }
        line.Freeze();
        dc.DrawGeometry(null, crest, line);
    }

    // ================================================================ brushes

    private void EnsureBrushes()
    {
        // Uses the same rounded-size key as the sprites. These brushes use absolute pixel
        // coordinates, so each size change rebuilds them once.
        string key = $"{_w:0}x{_h:0}";
        if (_brushKey == key) return;

        double H = _h;
        double hzY = H * Hz;

        // Sky: blue night down through dusk mauve/rose to amber at the horizon.
        var sky = new LinearGradientBrush
        {
            MappingMode = BrushMappingMode.Absolute,
            StartPoint = new Point(0, 0),
            EndPoint = new Point(0, hzY),
        };
        sky.GradientStops.Add(new GradientStop(Hex(0x2a, 0x23, 0x52), 0.000));
        sky.GradientStops.Add(new GradientStop(Hex(0x5a, 0x3a, 0x72), 0.280));
        sky.GradientStops.Add(new GradientStop(Hex(0xb3, 0x56, 0x6f), 0.465));
        sky.GradientStops.Add(new GradientStop(Hex(0xee, 0x85, 0x60), 0.692));
        sky.GradientStops.Add(new GradientStop(Hex(0xfb, 0xb8, 0x70), 0.900));
        sky.GradientStops.Add(new GradientStop(Hex(0xff, 0xdc, 0xa0), 1.000));
        sky.Freeze();
        _skyFill = sky;

        // Horizon glow centred on the sun, and the sun's own fill.
        var sun = Sun();
        // Centred on the sun with a radius of 0.55·H, so the glow spreads well beyond the sun
        // disc.
        var glow = new RadialGradientBrush
        {
            MappingMode = BrushMappingMode.Absolute,
            Center = new Point(sun.x, sun.y),
            GradientOrigin = new Point(sun.x, sun.y),
            RadiusX = H * 0.55,
            RadiusY = H * 0.55,
        };
        glow.GradientStops.Add(new GradientStop(Rgba((255, 220, 150), 0.75), 0));
        glow.GradientStops.Add(new GradientStop(Rgba((255, 170, 100), SunHeight), 0.2));
        glow.GradientStops.Add(new GradientStop(Rgba((255, 120, 90), 0), 1));
        glow.Freeze();
        _glowFill = glow;

        // Keeps the default relative mapping, so the gradient fits whichever ellipse it fills.
        var sunFill = new RadialGradientBrush();
        sunFill.GradientStops.Add(new GradientStop(Hex(0xff, 0xf6, 0xd8), 0));
        sunFill.GradientStops.Add(new GradientStop(Hex(0xff, 0xe0, 0x9a), 0.7));
        sunFill.GradientStops.Add(new GradientStop(Hex(0xff, 0xc2, 0x7a), 1));
        sunFill.Freeze();
        _sunFill = sunFill;

        // The two wave bands' colour washes, fading downward.
        _backFill = VFill(H * 0.672, H * 0.71, (236, 140, 110), 0.4);
        _frontFill = VFill(H * 0.68, H * 0.75, (120, 70, 120), 0.5);

        _brushKey = key;
    }

    /// <summary>
    /// A vertical fade from alpha a at top to transparent at bottom, in absolute y pixels.
    /// </summary>
    private static System.Windows.Media.Brush VFill(double top, double bottom, (int, int, int) c, double a)
    {
        var b = new LinearGradientBrush
        {
            MappingMode = BrushMappingMode.Absolute,
            StartPoint = new Point(0, top),
            EndPoint = new Point(0, bottom),
        };
        b.GradientStops.Add(new GradientStop(Rgba(c, a), 0));
        b.GradientStops.Add(new GradientStop(Rgba(c, 0), 1));
        b.Freeze();
        return b;
    }

    // ================================================================ helpers

    private sealed class Puff { public double U, V, R; }

    /// <summary>
    /// Du, W and H are fractions of canvas width or height. Sprite, Pad, BaseY, SpriteW and SpriteH
    /// are filled by RenderCloud in full-scale pixels.
    /// </summary>
    private sealed class Cluster
    {
        public double Du, W, H, DxAmp, F, Ph, APh, Af, Dv;
        public List<Puff> Puffs = new();
        public BitmapSource Sprite;
        public double Pad, BaseY, SpriteW, SpriteH;
    }

    /// <summary>
    /// X, Base and W are fractions of the canvas. V is a speed in widths per second, varied by
    /// frequency Vf and phase VPh.
    /// </summary>
    private sealed class Cloud
    {
        public int Layer;
        public double X, Base, W, V, VPh, Vf;
        public List<Cluster> Clusters = new();
    }

    private static Color Hex(byte r, byte g, byte b) => Color.FromRgb(r, g, b);

    /// <summary>
    /// Alpha is clamped to 0..1 before it is scaled to a byte.
    /// </summary>
    private static Color Rgba((int r, int g, int b) c, double a) =>
        Color.FromArgb((byte)Math.Round(Math.Clamp(a, 0, 1) * 255), (byte)c.r, (byte)c.g, (byte)c.b);

    private static SolidColorBrush Brush(int r, int g, int b, double a)
    {
        var f = new SolidColorBrush(Rgba((r, g, b), a));
        f.Freeze();
        return f;
    }

    private static Pen Frozen(Pen p) { p.Freeze(); return p; }

    /// <summary>Next uniform random value in [0, 1).</summary>
    private double Rnd() => _r.NextDouble();
}
