/*
 * Animates a sunrise seascape for WPF: a sun that eases up to the horizon, radiating rays,
 * drifting clouds, gulls, two wave layers and a sun glint on the water. Tick advances time, sun
 * rise and cloud positions, and records the size. Draw then paints one requested layer into a
 * DrawingContext, so Tick must run at least once with a size of 10 or more per side before
 * anything is drawn. Brushes, cloud sprites and ray sprites are rebuilt lazily, each keyed by the
 * rounded size; the Glint and GullPen caches are keyed only by their quantized inputs. Geometry is
 * stored as fractions of width or height and scaled to pixels at draw time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;

namespace Selmelin.Learning.Scenes.Sunrise;

public sealed class SunriseWeather
{
    /// <summary>
    /// Hz is the horizon as a fraction of height, and Waves also serves as the cloud wrap limit in
    /// width fractions. SunHeight is the peak of the eased rise curve, and it also serves as a
    /// plain 0.35 factor in clouds, gulls and glints.
    /// </summary>
    private const double SunHeight = 0.35, RiseSeconds = 8, Waves = 1.2, Hz = 0.671;
    private const int Rays = 9;
    private const double RayBoost = 12, RayBlurShare = 1;
    private const double SpriteScale = 0.5;
    /// <summary>
    /// _t is the latest time, _w and _h the size in pixels, and _rise the rise progress from 0 to
    /// 1.
    /// </summary>
    private double _t, _w, _h, _rise;
    /// <summary>
    /// A negative value means no tick yet, so the first tick advances nothing.
    /// </summary>
    private double _last = -1;
    private readonly Random _r = new();
    private readonly List<Cloud> _clouds = new();
    private readonly Dictionary<int, SolidColorBrush> _glintBrushes = new();
    private readonly Dictionary<int, Pen> _gullPens = new();
    private static readonly Pen BackCrest = Frozen(new Pen(Brush(255, 255, 255, .5), 1));
    private static readonly Pen FrontCrest = Frozen(new Pen(Brush(255, 255, 255, .55), 1));
    private static readonly Brush SunDisc = FrozenRadial(
        (255, 255, 255, 1.0, 0), (255, 254, 248, 1.0, .8), (255, 247, 226, 1.0, 1));
    private static readonly Brush MistPuff = FrozenRadial(
        (255, 252, 245, .22, 0), (255, 252, 245, 0, 1));
    /// <summary>
    /// Each key is the "WxH" size string that the matching cache was built for; null forces a
    /// rebuild.
    /// </summary>
    private string? _spriteKey, _rayKey;
    private RaySprite[]? _raySprites;
    private Brush _skyFill = null!, _backFill = null!, _frontFill = null!, _mistBand = null!;
    private string? _brushKey;
    public SunriseWeather() => InitClouds();

    /// <summary>
    /// Advances the animation to time t in seconds; the elapsed step is clamped to 0–0.05 s, so a
    /// stall or a backward jump never teleports clouds.
    /// </summary>
    public void Tick(double t, double w, double h)
    {
        if (w < 10 || h < 10 || t == _last) return;
        double a = _last < 0 ? 0 : Math.Clamp(t - _last, 0, .05);
        _last = t; _t = t;
        // A resize of more than half a pixel clears the sprite and brush keys, so the next Draw
        // rebuilds them at the new pixel size.
        if (Math.Abs(w - _w) > .5 || Math.Abs(h - _h) > .5)
        { _w = w; _h = h; _spriteKey = null; _brushKey = null; }
        // Rise accumulates clamped steps, so it reaches 1 after 8 s of ticks, not 8 s of wall
        // time.
        _rise = Math.Min(1, _rise + a / RiseSeconds);
        foreach (var c in _clouds)
        {
            // Speed swings ±45% around V over a slow per-cloud sine; X and V are in width
            // fractions per second.
            c.X += c.V * (1 + .45 * Math.Sin(t * c.Vf + c.VPh)) * a;
            // Past 1.2 widths the cloud restarts its full span plus 0.1 left of the edge, so it
            // re-enters unseen.
            if (c.X > Waves) c.X = -c.W - .1;
            foreach (var g in c.Clusters) g.Du += g.Dv * .02 * a;
        }
    }

    /// <summary>
    /// Ease-out cubic: rise 0.5 gives 0.35 × (1 − 0.125) ≈ 0.306, and rise 1 gives 0.35.
    /// </summary>
    private double SunH() => SunHeight * (1 - Math.Pow(1 - _rise, 3));
    /// <summary>
    /// Returns the sun centre and radius in pixels. With h = 1000: r = 85 and the horizon is 671,
    /// so rise 0 puts the centre at 756 (fully under the horizon clip), and rise 1 puts it at
    /// 696.5, showing the top 59.5 px.
    /// </summary>
    private (double X, double Y, double R) Sun()
    {
        double r = _h * .085;
        return (.25 * _w, _h * Hz + r - 2 * r * SunH(), r);
    }
    /// <summary>
    /// Returns the wave surface y at pixel x as a baseline plus summed travelling sines; layer 0 is
    /// the back wave at 0.684h, and any other layer the front at 0.697h with three harmonics.
    /// </summary>
    private double Surf(double x, int layer)
    {
        double h = _h, amp = Waves * h, u = x / _w, t = _t;
        if (layer == 0)
            return h * .684 + amp * .006 * Math.Sin(u * 9.5 - t * 1.1) + amp * .004 * Math.Sin(u * 23 + t * 1.7);
        return h * .697 + amp * .011 * Math.Sin(u * 6.3 - t * .9 + Waves) + amp * .006 * Math.Sin(u * 15.7 + t * 1.5)
             + amp * .003 * Math.Sin(u * 37 - t * 2.6);
    }

    private void InitClouds()
    {
        // Builds one cluster of 10–18 puffs; bell = sin(πu)^0.8 peaks at mid-cluster, so puffs
        // there sit higher and are larger, giving a domed outline.
        Cluster MkCluster(double du, double z, double a)
        {
            var cl = new Cluster { Du = du, W = z, H = a,
                DxAmp = .006 + Rand() * .014, F = .04 + Rand() * .08, Ph = Rand() * 6.28,
                APh = Rand() * 6.28, Af = .05 + Rand() * .08, Dv = (Rand() - .5) * .02 };
            int n = 10 + (int)Math.Round(Rand() * 8);
            for (int k = 0; k < n; k++)
            {
                double u = .1 + Rand() * .8;
                double bell = Math.Pow(Math.Sin(Math.PI * u), .8);
                cl.Puffs.Add(new Puff { U = u, V = Rand() * bell * .45,
                    R = (.2 + .34 * bell) * (.65 + Rand() * .55) });
            }
            return cl;
        }
        // Builds a cloud of 2–4 clusters; each new cluster starts 60–110% of the previous width
        // further on, so neighbours overlap, and W is the summed offset used for wrapping.
        Cloud Mk(int layer, double x, double b, double w, double h)
        {
            var c = new Cloud { Layer = layer, X = x, Base = b };
            int n = 2 + (int)Math.Round(Rand() * 2);
            double o = 0;
            for (int k = 0; k < n; k++)
            {
                double cw = w / n * (.9 + Rand() * .7);
                c.Clusters.Add(MkCluster(o, cw, h * (.65 + Rand() * .5)));
                o += cw * (.6 + Rand() * .5);
            }
            c.W = o;
            c.VPh = Rand() * 6.28; c.Vf = .05 + Rand() * .1;
            return c;
        }
        // Each entry holds left x, baseline and width as fractions of width or height, plus
        // cluster height as a fraction of height; all five are layer 0 sky clouds.
        var skySpecs = new (double X, double B, double W, double H)[]
        {
            (.03, .20, .200, .085), (.23, .37, .090, .045), (.67, .13, .170, .075),
            (.83, .33, .130, .060), (.60, .47, .070, .035),
        };
        foreach (var (x, b, w, h) in skySpecs)
        {
            var c = Mk(0, x, b, w, h);
            c.V = .0012 + Rand() * .0012;
            _clouds.Add(c);
        }
        // Layer 2 are two long, flat clouds just above the wave band, moving slower than the sky
        // clouds.
        var backSpecs = new (double X, double B, double W)[] { (-.05, .585, .55), (.5, .615, .6) };
        foreach (var (x, b, w) in backSpecs)
        {
            var c = Mk(2, x, b, w, .012);
            c.V = .0008 + Rand() * .0006;
            _clouds.Add(c);
        }
    }

    // ---- sprites: clouds rendered once per size (offscreen, snapped at half res, drawn upsampled) ----
    private void EnsureSprites()
    {
        // Rebuilds every cluster bitmap only when the rounded size changes, because sprite pixel
        // sizes depend on _w and _h.
        string key = $"{_w:0}x{_h:0}";
        if (_spriteKey == key) return;
        foreach (var c in _clouds)
            foreach (var cl in c.Clusters)
                RenderCloud(cl, c.Layer);
        _spriteKey = key;
    }

    /// <summary>
    /// Renders one cluster to a bitmap: puffs are drawn in the shade colour, then a vertical
    /// gradient (bright top, clear middle, warm bottom) is painted through the puffs as an opacity
    /// mask, so shading follows the puff outline.
    /// </summary>
    private void RenderCloud(Cluster cl, int layer)
    {
        double r = cl.H * _h;
        int w = (int)Math.Ceiling(cl.W * _w), h = (int)Math.Ceiling(r * 1.4);
        // Padding of half the cluster height on every side leaves room for puff overhang and blur;
        // baseY sits 85% down the content area.
        double pad = Math.Ceiling(r * .5);
        double W = w + pad * 2, H = h + pad * 2, baseY = pad + h * .85;
        // Layer 2 uses warmer tones, lifts puffs to a quarter of the usual height and widens them
        // 1.4×, flattening the low clouds.
        var (core, shade, warm, oHi, oBase) = layer == 2
            ? ((255, 250, 240), (255, 236, 214), (255, 208, 150), .25, 1.4)
            : ((255, 255, 255), (252, 250, 248), (255, 204, 158), 1.0, 1.0);
        var puffs = new DrawingGroup();
        foreach (var p in cl.Puffs)
            puffs.Children.Add(SoftPuff(pad + p.U * w, baseY - p.V * r * oHi - p.R * r * SunHeight * oHi,
                                        p.R * r * oBase, shade, .95));
        var dv = new DrawingVisual();
        using (var dc = dv.RenderOpen())
        {
            dc.DrawDrawing(puffs);
            // The mask brush maps the puff drawing in absolute sprite coordinates with no stretch,
            // so the mask lines up with the puffs pixel for pixel.
            dc.PushOpacityMask(new DrawingBrush(puffs)
            { Stretch = Stretch.None,
              Viewbox = new Rect(0, 0, W, H), Viewport = new Rect(0, 0, W, H),
              ViewboxUnits = BrushMappingMode.Absolute, ViewportUnits = BrushMappingMode.Absolute,
              AlignmentX = AlignmentX.Left, AlignmentY = AlignmentY.Top });
            dc.DrawRectangle(new LinearGradientBrush
            {
                MappingMode = BrushMappingMode.Absolute,
                StartPoint = new Point(0, baseY - r),
                EndPoint = new Point(0, baseY + r * .2),
                GradientStops =
                {
                    new GradientStop(Rgba(core, 1), 0),
                    new GradientStop(Rgba(shade, 0), .5),
                    new GradientStop(Rgba(warm, .6), .8),
                    new GradientStop(Rgba(warm, 1), 1),
                },
            }, null, new Rect(0, 0, W, H));
            dc.Pop();
        }
        // Blur is three times max(1, 4% of cluster height), so small clouds still get at least a 3
        // px blur.
        dv.Effect = new BlurEffect { Radius = Math.Max(1, r * .04) * 3, KernelType = System.Windows.Media.Effects.KernelType.Gaussian };
        cl.Sprite = Snap(dv, W, H);
        // Pad and BaseY let DrawSky align the sprite baseline with the cloud's Base and its left
        // edge with the cluster's x.
        cl.Pad = pad; cl.BaseY = baseY; cl.SpriteW = W; cl.SpriteH = H;
    }

    /// <summary>
    /// Builds one blurred wedge bitmap per ray, of length R = half the height, with its tip at (ox,
    /// oy) and pointing along +x.
    /// </summary>
    private void EnsureRaySprites()
    {
        string key = $"{_w:0}x{_h:0}";
        if (_rayKey == key) return;
        // cs is the sun radius as a share of R (0.085 / 0.5 = 0.17), so the ray gradient starts at
        // the disc edge.
        double R = _h * .5, cs = _h * .085 / R;
        double blur = Math.Max(1, _h * .012) * 3 * RayBlurShare;
        var sprites = new RaySprite[Rays];
        for (int i = 0; i < Rays; i++)
        {
            // Half-angles vary per ray between 0.03 and 0.09 rad; lift is the wedge's vertical
            // half-extent at full length.
            double half = .06 + .03 * Math.Sin(i * 2.7);
            double lift = R * Math.Sin(half), pad = blur, ox = pad, oy = pad + lift;
            double W = R + pad * 2, H = lift * 2 + pad * 2;
            var g = new StreamGeometry();
            using (var c = g.Open())
            {
                var tip = new Point(ox, oy);
                c.BeginFigure(tip, true, true);
                c.LineTo(new Point(ox + Math.Cos(-half) * R, oy + Math.Sin(-half) * R), false, false);
                c.LineTo(new Point(ox + Math.Cos(half) * R, oy + Math.Sin(half) * R), false, false);
            }
            g.Freeze();
            var dv = new DrawingVisual();
            using (var dc = dv.RenderOpen())
                dc.DrawGeometry(Radial(new Point(ox, oy), R, (255, 248, 225, 1, cs),
                                       (255, 244, 215, .6, cs + .5 * (1 - cs)), (255, 244, 215, 0, 1)), null, g);
            dv.Effect = new BlurEffect { Radius = blur, KernelType = System.Windows.Media.Effects.KernelType.Gaussian };
            sprites[i] = new RaySprite(Snap(dv, W, H), W, H, ox, oy);
        }
        _raySprites = sprites; _rayKey = key;
    }

    /// <summary>
    /// Returns a disc that fades from alpha a at the centre to 75% of a at 55% of the radius, then
    /// to clear at the edge.
    /// </summary>
    private static GeometryDrawing SoftPuff(double x, double y, double r, (int, int, int) c, double a)
    {
        var b = new RadialGradientBrush();
        b.GradientStops.Add(new GradientStop(Rgba(c, a), 0));
        b.GradientStops.Add(new GradientStop(Rgba(c, a * .75), .55));
        b.GradientStops.Add(new GradientStop(Rgba(c, 0), 1));
        b.Freeze();
        return new GeometryDrawing(b, null, new EllipseGeometry(new Point(x, y), r, r));
    }

    /// <summary>
    /// Renders the visual at half resolution into a frozen Pbgra32 bitmap of at least 1×1; callers
    /// draw it at full W×H, so it is upsampled.
    /// </summary>
    private static BitmapSource Snap(Visual v, double w, double h)
    {
        var canvas = new ContainerVisual { Transform = new ScaleTransform(SpriteScale, SpriteScale) };
        canvas.Children.Add(v);
        var bmp = new RenderTargetBitmap(Math.Max(1, (int)Math.Ceiling(w * SpriteScale)),
                                         Math.Max(1, (int)Math.Ceiling(h * SpriteScale)),
                                         96, 96, PixelFormats.Pbgra32);
        bmp.Render(canvas);
        bmp.Freeze();
        return bmp;
    }

    /// <summary>
    /// Paints one layer; nothing is drawn until a tick has set a size of at least 10×10.
    /// </summary>
    public void Draw(SunrisePart part, DrawingContext dc)
    {
        if (_w < 10 || _h < 10) return;
        EnsureBrushes();
        switch (part)
        {
            case SunrisePart.Sky: DrawSky(dc); break;
            case SunrisePart.Sea: DrawSea(dc); break;
            case SunrisePart.Front: DrawWave(dc, 1, _h * .75, _frontFill, FrontCrest); break;
        }
    }

    private void DrawSky(DrawingContext dc)
    {
        double W = _w, H = _h, t = _t;
        // Everything up to the pop is clipped to the sky above the horizon, hiding the sun and
        // rays below it.
        var horizon = new Rect(0, 0, W, H * Hz);
        var (sx, sy, sr) = Sun();
        var o = new Point(sx, sy);
        dc.PushClip(new RectangleGeometry(horizon));
        dc.DrawRectangle(_skyFill, null, horizon);
        dc.DrawRectangle(Radial(o, H * .42, (255, 255, 250, 1, 0), (255, 250, 228, .75, .12), (255, 236, 196, .32, .3),
                                (255, 230, 190, .1, .6), (255, 230, 190, 0, 1)), null, horizon);
        EnsureRaySprites();
        for (int i = 0; i < Rays; i++)
        {
            var sp = _raySprites![i];
            // Angles span π to 2π, the upward half in screen coordinates: ray 0 sits at 190°, ray
            // 8 at 350°, each wobbling ±0.03 rad.
            double a = Math.PI + (i + .5) / Rays * Math.PI + Math.Sin(t * .12 + i) * .03;
            // Base opacity of 0.05–0.08 times 12 gives 0.6–0.96, capped at 1.
            double alpha = (.05 + .03 * (.5 + .5 * Math.Sin(t * .4 + i * 1.9))) * RayBoost;
            // Translate then rotate turns the sprite about the sun centre; drawing at minus the
            // origin puts the wedge tip on that centre.
            dc.PushTransform(new TranslateTransform(sx, sy));
            dc.PushTransform(new RotateTransform(a * 180 / Math.PI));
            dc.PushOpacity(Math.Min(1, alpha));
            dc.DrawImage(sp.Sprite, new Rect(-sp.OriginX, -sp.OriginY, sp.W, sp.H));
            dc.Pop(); dc.Pop(); dc.Pop();
        }
        double coronaR = sr * 2.4;
        dc.DrawEllipse(Radial(o, sr * 2.1, (255, 252, 240, .9, .4), (255, 252, 240, 0, 1)), null, o, sr * 2.1, sr * 2.1);
        dc.DrawEllipse(SunDisc, null, o, sr, sr);
        // The corona, 2.4 radii wide, is clear at the centre, peaks at 0.85 at 0.9 radii, just
        // inside the disc edge, and fades out by 2.4 radii.
        dc.DrawEllipse(Radial(o, coronaR, (255, 255, 252, 0, 0), (255, 255, 252, .85, .375),
                              (255, 252, 238, SunHeight, .59375), (255, 248, 230, 0, 1)), null, o, coronaR, coronaR);
        // Clouds and gulls are drawn after the clip is popped, so they are not clipped.
        dc.Pop();

        EnsureSprites();
        foreach (var c in _clouds)
            foreach (var cl in c.Clusters)
            {
                if (cl.Sprite is null) continue;
                // Cluster position is its drift offset plus a slow side sway, in width fractions.
                double du = cl.Du + cl.DxAmp * Math.Sin(t * cl.F + cl.Ph);
                double xc = c.X + du + cl.W / 2;
                // High sky clouds fade near mid-screen: |xc − 0.5| of 0.08 or less gives 0, 0.18
                // or more gives full, e.g. xc = 0.63 gives 0.5.
                double fade = c.Layer == 0 && c.Base < .4
                    ? Math.Clamp((Math.Abs(xc - .5) - .08) / .1, 0, 1) : 1;
                double alpha = (c.Layer == 2 ? .4 : .85) + .1 * Math.Sin(t * cl.Af + cl.APh);
                alpha *= fade;
                if (alpha <= .01) continue;
                double left = (c.X + du) * W - cl.Pad;
                // Subtracting BaseY places the sprite baseline on Base × H, plus a bob of up to
                // 0.4% of height.
                double top = c.Base * H + Math.Sin(t * cl.F * .7 + cl.Ph) * H * .004 - cl.BaseY;
                // Sprites entirely off either side are skipped.
                if (left > W || left + cl.SpriteW < 0) continue;
                dc.PushOpacity(alpha);
                dc.DrawImage(cl.Sprite, new Rect(left, top, cl.SpriteW, cl.SpriteH));
                dc.Pop();
            }
        DrawGulls(dc);
    }

    /// <summary>
    /// Draws three gulls as two quadratic curves from wingtip to body to wingtip, each drifting
    /// about a fixed fractional position.
    /// </summary>
    private void DrawGulls(DrawingContext dc)
    {
        double W = _w, H = _h, t = _t;
        var gulls = new (double X, double Y, double S, double P)[]
        {
            (.19, .42, 1.0, 0), (.225, .395, .8, 1.7), (.30, .45, .65, 3.1),
        };
        foreach (var (gx, gy, s, ph) in gulls)
        {
            double cx = (gx + .012 * Math.Sin(t * .15 + ph)) * W, cy = (gy + .010 * Math.Sin(t * .40 + ph)) * H;
            double wg = H * .0095 * s;
            // Each gull flaps for 35% of a 1/0.35 ≈ 2.86 s cycle and glides with fixed wings
            // (0.15) for the rest.
            double flap = (t * SunHeight + ph * .3) % 1 < SunHeight ? Math.Sin(t * 5 + ph * 2) : .15;
            var g = new StreamGeometry();
            using (var c = g.Open())
            {
                c.BeginFigure(new Point(cx - wg, cy - wg * (.05 + .30 * flap)), false, false);
                c.QuadraticBezierTo(new Point(cx - wg * .5, cy - wg * (SunHeight + .15 * flap)), new Point(cx, cy), true, true);
                c.QuadraticBezierTo(new Point(cx + wg * .5, cy - wg * (SunHeight + .15 * flap)), new Point(cx + wg, cy - wg * (.05 + .30 * flap)), true, true);
            }
            g.Freeze();
            // Stroke width scales with height and gull size, with a floor of 0.8 px.
            dc.DrawGeometry(null, GullPen(Math.Max(.8, H * .0014 * s)), g);
        }
    }

    /// <summary>
    /// Paints the back wave, a mist band and drifting puffs on the horizon, then a column of glint
    /// ellipses under the sun.
    /// </summary>
    private void DrawSea(DrawingContext dc)
    {
        double W = _w, H = _h, t = _t, hY = _h * Hz;
        DrawWave(dc, 0, H * .71, _backFill, BackCrest);
        dc.DrawRectangle(_mistBand, null, new Rect(0, hY - H * .025, W, H * .06));
        for (int i = 0; i < 7; i++)
        {
            double phase = i / 7.0 + t * .004 * (1 + i % 3 * .4);
            // The double modulo keeps the phase in [0, 1) even when negative; the map to
            // −0.15–1.15 widths lets puffs leave and re-enter off-screen.
            double x = ((phase % 1 + 1) % 1 * 1.3 - .15) * W;
            double y = hY + H * .004 * (i % 3);
            dc.DrawEllipse(MistPuff, null, new Point(x, y), W * (.10 + .04 * (i % 2)), H * .012);
        }
        var (sx, _, _) = Sun();
        double bot = H * .84, baseH = Math.Max(2, H * .0045), row = 0;
        // Rows step down by 1.6 row heights from the horizon to 84% of height; row only seeds the
        // per-row flicker phases.
        for (double y = hY + baseH; y < bot; row++)
        {
            double p = (y - hY) / (bot - hY);
            double wr = Math.Sin(t * 2.1 + row * 1.73) * .5 + .5;
            double glow = Math.Sin(t * 3.3 - row * 2.41 + 1) * .5 + .5;
            double len = W * (.03 + p * .09) * (SunHeight + wr * .9);
            // The column slides from the sun's x toward 0.47W as p grows: with sx = 0.25W, p = 1
            // gives 0.25W + 0.22W × 0.85 ≈ 0.437W.
            double x = sx + (W * .47 - sx) * p * .85 + Math.Sin(t * .8 + row * .9) * W * .006 * (1 + p * 3);
            // Opacity falls with depth as (1 − p)^0.8 while rows get longer, so far glints are
            // short and bright.
            double a = Math.Pow(1 - p, .8) * (SunHeight + .6 * glow);
            dc.DrawEllipse(Glint(p, a), null, new Point(x, y), len / 2, baseH * .45);
            y += baseH * 1.6;
        }
    }

    // Quantized so the cache stays small (steps of .1 in p, 1/20 in a).
    private SolidColorBrush Glint(double p, double a)
    {
        int pk = Math.Clamp((int)Math.Round(p * 10), 0, 10);
        int ak = Math.Clamp((int)Math.Round(a * 20), 0, 20);
        // ak never exceeds 20, so pk × 100 + ak is a unique key per pair, e.g. p = 0.43, a = 0.61
        // gives 4 × 100 + 12 = 412.
        int key = pk * 100 + ak;
        if (_glintBrushes.TryGetValue(key, out var b)) return b;
        double pv = pk / 10.0;
        // Deeper rows lose green and blue: green 236 to 206, blue 170 to 130 as pv goes 0 to 1.
        return _glintBrushes[key] = Brush(255, (int)Math.Round(236 - pv * 30), (int)Math.Round(170 - pv * 40), ak / 20.0);
    }
    private Pen GullPen(double width)
    {
        // Widths are cached in 0.1 px steps: 1.23 rounds to key 12 and a 1.2 px pen.
        int k = (int)Math.Round(width * 10);
        if (_gullPens.TryGetValue(k, out var p)) return p;
        p = new Pen(Brush(60, 78, 105, .6), k / 10.0)
        { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round };
        p.Freeze();
        return _gullPens[k] = p;
    }

    /// <summary>
    /// Samples the surface every max(4, W/240) px, one step past the right edge so the fill covers
    /// the border, then fills down to bottom and strokes only the crest polyline.
    /// </summary>
    private void DrawWave(DrawingContext dc, int layer, double bottom, Brush fill, Pen crest)
    {
        double W = _w, step = Math.Max(4, W / 240);
        var pts = new List<Point>();
        for (double x = 0; x <= W + step; x += step) pts.Add(new Point(x, Surf(x, layer)));
        var fillG = new StreamGeometry();
        using (var c = fillG.Open())
        {
            c.BeginFigure(pts[0], isFilled: true, isClosed: true);
            c.PolyLineTo(pts.Skip(1).ToList(), false, false);
            c.LineTo(new Point(W + step, bottom), false, false);
            c.LineTo(new Point(0, bottom), false, false);
        }
        fillG.Freeze();
        dc.DrawGeometry(fill, null, fillG);
        var line = new StreamGeometry();
        using (var c = line.Open())
        {
            c.BeginFigure(pts[0], false, false);
            c.PolyLineTo(pts.Skip(1).ToList(), true, true);
        }
        line.Freeze();
        dc.DrawGeometry(null, crest, line);
    }

    /// <summary>
    /// The gradients use absolute pixel coordinates, so they are rebuilt whenever the rounded size
    /// changes.
    /// </summary>
    private void EnsureBrushes()
    {
        string key = $"{_w:0}x{_h:0}";
        if (_brushKey == key) return;
        double h = _h, hY = h * Hz;
        _skyFill = new LinearGradientBrush
        {
            MappingMode = BrushMappingMode.Absolute,
            StartPoint = new Point(0, 0),
            EndPoint = new Point(0, hY),
            GradientStops = { new GradientStop(Color.FromRgb(58, 143, 216), 0), new GradientStop(Color.FromRgb(94, 170, 230), .30),
                              new GradientStop(Color.FromRgb(159, 208, 242), .55), new GradientStop(Color.FromRgb(211, 235, 245), .75),
                              new GradientStop(Color.FromRgb(238, 244, 238), .90), new GradientStop(Color.FromRgb(251, 241, 220), 1) }
        };
        _skyFill.Freeze();
        // The band spans hY − 0.025h to hY + 0.035h, the same span as the rectangle DrawSea fills,
        // so the gradient is clear at both edges and peaks at 0.32 alpha.
        _mistBand = new LinearGradientBrush
        {
            MappingMode = BrushMappingMode.Absolute,
            StartPoint = new Point(0, hY - h * .025),
            EndPoint = new Point(0, hY + h * .035),
            GradientStops = { new GradientStop(Rgba((255, 250, 240), 0), 0), new GradientStop(Rgba((255, 250, 240), .32), .40),
                              new GradientStop(Rgba((255, 250, 240), 0), 1) }
        };
        _mistBand.Freeze();
        // Each wave fill fades to clear at the wave's own bottom: 0.71h for the back wave, 0.75h
        // for the front.
        _backFill = VFill(h * .672, h * .71, (130, 225, 225), .5);
        _frontFill = VFill(h * .68, h * .75, (50, 190, 210), .45);
        _brushKey = key;
    }

    /// <summary>
    /// Absolute-mapped radial brush centred at a pixel point; stop offsets are clamped to 0–1.
    /// </summary>
    private static Brush Radial(Point at, double radius, params (int, int, int, double, double)[] stops)
    {
        var b = new RadialGradientBrush
        {
            MappingMode = BrushMappingMode.Absolute, Center = at, GradientOrigin = at, RadiusX = radius, RadiusY = radius,
        };
        foreach (var (r, g, bl, a, o) in stops) b.GradientStops.Add(new GradientStop(Rgba((r, g, bl), a), Math.Clamp(o, 0, 1)));
        b.Freeze();
        return b;
    }
    /// <summary>
    /// Uses default relative mapping, so the shared static brush scales to whatever ellipse it
    /// fills.
    /// </summary>
    private static Brush FrozenRadial(params (int, int, int, double, double)[] stops)
    {
        var b = new RadialGradientBrush();
        foreach (var (r, g, bl, a, o) in stops) b.GradientStops.Add(new GradientStop(Rgba((r, g, bl), a), o));
        b.Freeze();
        return b;
    }
    private static Brush VFill(double top, double bottom, (int, int, int) c, double a)
    {
        var br = new LinearGradientBrush
        {
            MappingMode = BrushMappingMode.Absolute,
            StartPoint = new Point(0, top),
            EndPoint = new Point(0, bottom),
            GradientStops = { new GradientStop(Rgba(c, a), 0), new GradientStop(Rgba(c, 0), 1) }
        };
        br.Freeze();
        return br;
    }

    /// <summary>
    /// Alpha is clamped to 0–1 and scaled to a byte, e.g. 0.6 becomes 153.
    /// </summary>
    private static Color Rgba((int, int, int) c, double a)
        => Color.FromArgb((byte)Math.Round(Math.Clamp(a, 0, 1) * 255), (byte)c.Item1, (byte)c.Item2, (byte)c.Item3);
    private static SolidColorBrush Brush(int r, int g, int b, double a) { var br = new SolidColorBrush(Rgba((r, g, b), a)); br.Freeze(); return br; }
    private static Pen Frozen(Pen p) { p.Freeze(); return p; }
    private double Rand() => _r.NextDouble();

    /// <summary>
    /// U is a fraction of cluster width; V and R are fractions of the cluster's pixel height.
    /// </summary>
    private sealed class Puff { public double U, V, R; }
    private sealed class Cluster
    {
        /// <summary>
        /// Du and W are in width fractions and H is a fraction of height; F, Ph, Af and APh drive
        /// the sway and alpha sines, and Dv the slow drift.
        /// </summary>
        public double Du, W, H, DxAmp, F, Ph, APh, Af, Dv;
        public List<Puff> Puffs = new();
        /// <summary>
        /// Set by RenderCloud; Sprite stays null until the sprites have been built.
        /// </summary>
        public BitmapSource? Sprite; public double Pad, BaseY, SpriteW, SpriteH;
    }
    private sealed class Cloud
    {
        /// <summary>
        /// X is the left edge and W the span, both in width fractions; Base is the baseline as a
        /// fraction of height, and V the base speed.
        /// </summary>
        public int Layer; public double X, Base, W, V, VPh, Vf; public List<Cluster> Clusters = new();
    }
    /// <summary>
    /// OriginX and OriginY mark the wedge tip inside the padded sprite.
    /// </summary>
    private sealed record RaySprite(BitmapSource Sprite, double W, double H, double OriginX, double OriginY);
}
