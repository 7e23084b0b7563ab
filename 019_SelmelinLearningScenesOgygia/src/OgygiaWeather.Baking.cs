/*
 * Builds the frozen brushes, pens and pre-rendered bitmaps that the Ogygia weather scene draws
 * with. Small helpers turn (r, g, b) tuples with an alpha into frozen gradient and solid brushes.
 * V records drawing commands into a DrawingVisual, and Snap rasterises that visual into a bitmap.
 * EnsureStatic bakes the size-independent sprites, the caustic tile and the gull cells once.
 * EnsureSized rebakes the background, reflection, sun path, sand and coral only when the rounded
 * scene size changes, and it must bake _bg first because the reflection draws it.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Selmelin.WPF.Common.Services.System;

namespace Selmelin.Learning.Scenes.Ogygia {
public sealed partial class OgygiaWeather {
    /// <summary>
    /// Absolute mapping means the start and end points are drawing coordinates, not fractions of
    /// the shape's bounds, so a brush is tied to where the shape sits.
    /// </summary>
    static Brush Grad(double x0, double y0, double x1, double y1, params (Color c, double s)[] stops) {
        var lg = new LinearGradientBrush { MappingMode = BrushMappingMode.Absolute, StartPoint = new Point(x0, y0), EndPoint = new Point(x1, y1) };
        foreach (var (c, s) in stops) lg.GradientStops.Add(new GradientStop(c, s));
        lg.Freeze(); return lg;
    }

    static Brush VGrad(double y0, double y1, params ((int r, int g, int b) c, double a, double s)[] stops)
        => Grad(0, y0, 0, y1, stops.Select(s => (Rgba(s.c, s.a), s.s)).ToArray());
    static Brush HGrad(double x0, double x1, params ((int r, int g, int b) c, double a, double s)[] stops)
        => Grad(x0, 0, x1, 0, stops.Select(s => (Rgba(s.c, s.a), s.s)).ToArray());
    static Brush RGrad(double cx, double cy, double rx, double ry, params ((int r, int g, int b) c, double a, double s)[] stops)
        => RGradAt(cx, cy, cx, cy, rx, ry, stops);
    /// <summary>
    /// The gradient origin may differ from the centre to give an off-centre focus; RGrad passes the
    /// centre as both.
    /// </summary>
    static Brush RGradAt(double ox, double oy, double cx, double cy, double rx, double ry,
        params ((int r, int g, int b) c, double a, double s)[] stops) {
        var rg = new RadialGradientBrush { MappingMode = BrushMappingMode.Absolute, Center = new Point(cx, cy), GradientOrigin = new Point(ox, oy), RadiusX = rx, RadiusY = ry };
        foreach (var (c, a, s) in stops) rg.GradientStops.Add(new GradientStop(Rgba(c, a), s));
        rg.Freeze(); return rg;
    }

    /// <summary>그림을 비트맵으로 굽는다 — DrawingVisual을 RTB에 그대로 렌더.</summary>
    static BitmapSource Snap(Visual v, double w, double h) {
        var host = new ContainerVisual(); host.Children.Add(v);
        // Sizes are rounded up and kept at least 1 pixel, so a width of 0.4 still gives a 1-pixel
        // bitmap.
        var rtb = new RenderTargetBitmap(Math.Max(1, (int)Math.Ceiling(w)), Math.Max(1, (int)Math.Ceiling(h)), 96, 96, PixelFormats.Pbgra32);
        rtb.Render(host); rtb.Freeze(); return rtb;
    }
    /// <summary>
    /// Disposing the context at the end of the using block is what commits f's drawing to the
    /// visual.
    /// </summary>
    static DrawingVisual V(Action<DrawingContext> f) { var dv = new DrawingVisual(); using (var g = dv.RenderOpen()) f(g); return dv; }

    static Pen RoundPen(Brush b, double w) { var p = new Pen(b, w) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round }; p.Freeze(); return p; }

    SolidColorBrush Solid(int r, int g, int b, double a) {
        // Alpha is quantised to 64 steps and packed with the colour into one cache key, so a = .5
        // gives step 32, and the cached brush has alpha 32/64 rather than exactly a.
        var aq = Math.Clamp((int)Math.Round(a * 64), 0, 64);
        var k = ((long)r << 24) | ((long)g << 16) | ((long)b << 8) | aq;
        return _solids.TryGetValue(k, out var v) ? v : _solids[k] = Fixed((r, g, b), aq / 64.0);
    }
    /// <summary>
    /// Alpha is clamped to 0..1 before scaling to a byte, for example .25 becomes 64.
    /// </summary>
    static Color Rgba((int r, int g, int b) c, double a) => Color.FromArgb((byte)Math.Round(Math.Clamp(a, 0, 1) * 255), (byte)c.r, (byte)c.g, (byte)c.b);
    static SolidColorBrush Fixed((int r, int g, int b) c, double a) { var b = new SolidColorBrush(Rgba(c, a)); b.Freeze(); return b; }
    static SolidColorBrush Fixed(int r, int g, int b, double a) => Fixed((r, g, b), a);
    static T Frozen<T>(T f) where T : Freezable { f.Freeze(); return f; }
    // ── 정적(1회) ──

    void LoadGull() {
        try {
            var full = new BitmapImage();
            full.BeginInit();
            full.UriSource = new Uri("pack://application:,,,/Selmelin.Learning.Scenes.Ogygia;component/Gull.png");
            full.CacheOption = BitmapCacheOption.OnLoad;
            full.EndInit();
            full.Freeze(); _gullAspect = (double)full.PixelHeight / full.PixelWidth;
            // The sheet is cut into a 12 by 5 grid with rounded edges, so for a 1000-pixel-wide
            // sheet column 0 spans 0..83 and column 1 spans 83..167 with no gap; Max(1, …) keeps
            // every cell at least one pixel.
            var cells = new CroppedBitmap[12, 5];
            for (int x = 0; x < 12; x++) for (int y = 0; y < 5; y++) {
                int x0 = (int)Math.Round(full.PixelWidth * x / 12.0), x1 = (int)Math.Round(full.PixelWidth * (x + 1) / 12.0);
                int y0 = (int)Math.Round(full.PixelHeight * y / 5.0), y1 = (int)Math.Round(full.PixelHeight * (y + 1) / 5.0);
                var c = new CroppedBitmap(full, new Int32Rect(x0, y0, Math.Max(1, x1 - x0), Math.Max(1, y1 - y0))); c.Freeze(); cells[x, y] = c;
            }
            _gullCells = cells;
        } catch (Exception ex) { AppLog.Warn("[장면] 오기기아 갈매기 그림을 못 읽음 — 갈매기 없이", ex); }
    }

    void EnsureStatic() {
        // The flag is set before baking, so a throw later in this method is not retried on the
        // next call.
        if (_staticReady) return; _staticReady = true;
        _sparkSp = Snap(V(g => {
            // A radial glow fills the 64-pixel square, then two thin lens shapes at 0° and 90°
            // form a four-point star.
            g.DrawRectangle(RGrad(32, 32, 30, 30, ((255, 255, 250), 1, 0), ((255, 248, 220), .7, .15), ((255, 240, 200), .15, .45), ((255, 240, 200), 0, 1)),
                null, new Rect(0, 0, 64, 64));
            var star = new StreamGeometry();
            using (var sg = star.Open()) {
                // The lens runs from -30 to 30 on the x axis, with curve control points only 1.6
                // off the axis, so it is a thin sliver centred on the origin.
                sg.BeginFigure(new Point(-30, 0), true, true);
                sg.QuadraticBezierTo(new Point(0, -1.6), new Point(30, 0), true, false);
                sg.QuadraticBezierTo(new Point(0, 1.6), new Point(-30, 0), true, false);
            }
            star.Freeze();

            var paint = HexBrush("#fff8e6");
            foreach (var angle in new[] { 0d, 90d }) {
                // The rotation is applied in local space about the origin, then the translation
                // moves the result to the sprite centre; the two Pops undo both transforms for the
                // next angle.
                g.PushTransform(new TranslateTransform(32, 32));
                g.PushTransform(new RotateTransform(angle));
                g.DrawGeometry(paint, null, star);
                g.Pop();
                g.Pop();
            }
        }), 64, 64);
        // Every stop list ends at alpha 0 at offset 1, so the sprite edges fade to nothing.
        _goldSp = 
            GradientSprite(((255, 252, 225), 1, 0), ((255, 222, 130), .75, .2), ((255, 190, 90), .16, .55), ((255, 190, 90), 0, 1));
        _limeSp = 
            GradientSprite(((245, 255, 215), 1, 0), ((190, 255, 120), .75, .2), ((150, 240, 90), .16, .55), ((150, 240, 90), 0, 1));
        _tealSp = 
            GradientSprite(((225, 255, 250), 1, 0), ((110, 245, 225), .7, .25), ((60, 220, 210), .15, .6), ((60, 220, 210), 0, 1));
        _pinkSp = 
            GradientSprite(((255, 240, 250), 1, 0), ((255, 160, 210), .7, .25), ((255, 130, 200), .15, .6), ((255, 130, 200), 0, 1));
        _violSp = 
            GradientSprite(((245, 235, 255), 1, 0), ((190, 160, 255), .7, .25), ((160, 190, 255), .18, .6), ((160, 190, 255), 0, 1));
        _haloSp = 
            GradientSprite(((230, 250, 255), .9, 0), ((200, 235, 255), .35, .5), ((200, 235, 255), 0, 1));
        _mistSp = 
            GradientSprite(((255, 225, 212), .8, 0), ((255, 215, 200), .3, .5), ((255, 215, 200), 0, 1));
        _mist2Sp = 
            GradientSprite(((240, 225, 255), .75, 0), ((230, 215, 255), .28, .5), ((230, 215, 255), 0, 1));
        _puffSp = 
            GradientSprite(((255, 255, 255), .9, 0), ((255, 255, 255), .4, .45), ((255, 255, 255), 0, 1));
        _grapeSp = 
            Snap(V(g => { var rg = new RadialGradientBrush { MappingMode = BrushMappingMode.Absolute, GradientOrigin = new Point(11, 10), Center = new Point(16, 16), RadiusX = 15, RadiusY = 15 };
                rg.GradientStops.Add(new GradientStop(Hex("#e6c2f6"), 0)); rg.GradientStops.Add(new GradientStop(Hex("#9a52c6"), .3));
                rg.GradientStops.Add(new GradientStop(Hex("#57207a"), .75)); rg.GradientStops.Add(new GradientStop(Hex("#2e0d44"), 1));
                rg.Freeze(); g.DrawEllipse(rg, null, new Point(16, 16), 15, 15);
                RotEllipse(g, Fixed(255, 255, 255, .8), 11, 10, 3.2, 2.2, -.6); }), 32, 32);

        _causTile = BuildCausticTile();

        LoadGull();
    }

    // 물결무늬 타일: 이음매 없이 감기는 16점 보로노이 경계선
    static BitmapSource BuildCausticTile() {
        var rnd = Rng(77);
        var seeds = Enumerable.Range(0, 16).Select(_ => (x: rnd() * 160, y: rnd() * 160)).ToArray();
        var px = new byte[160 * 160 * 4];
        for (int y = 0; y < 160; y++) for (int x = 0; x < 160; x++) {
            double near = 1e9, next = 1e9;
            foreach (var (sx, sy) in seeds) {
                // Distances wrap around the 160-pixel tile, so the tile joins up seamlessly: x = 5
                // and a seed at 150 give dx = 15, not 145.
                double dx = Math.Abs(x - sx), dy = Math.Abs(y - sy);
                if (dx > 80) dx = 160 - dx;
                if (dy > 80) dy = 160 - dy;
                var dist = Math.Sqrt(dx * dx + dy * dy);
                // Both the nearest and the second-nearest seed distance are tracked; they are
                // equal exactly on a cell boundary.
                if (dist < near) { next = near; near = dist; }
                else if (dist < next) next = dist;
            }
            // v is 1 on a boundary and falls to 0 once the gap between the two distances reaches
            // about 7.2; a gap of 3.6 gives .5, and cubing that gives .125, which thins the lines.
            var v = Math.Max(0, 1 - (next - near) / 7.199999999999999);
            v = v * v * v;
            int i = (y * 160 + x) * 4;
            // The bytes are blue, green, red, alpha in that order, and because the format is
            // premultiplied each colour is scaled by the same v as the alpha.
            px[i] = (byte)Math.Round(222 * v);
            px[i + 1] = (byte)Math.Round(238 * v);
            px[i + 2] = (byte)Math.Round(255 * v);
            px[i + 3] = (byte)Math.Round(255 * v);
        }
        var tile = BitmapSource.Create(160, 160, 96, 96, PixelFormats.Pbgra32, null, px, 160 * 4);
        tile.Freeze(); return tile;
    }

    // ── 크기 의존 ──
    void EnsureSized() {
        // The key uses rounded dimensions, so 799.6x600 and 800.4x600 both give "800x600" and do
        // not trigger a rebuild.
        var k = $"{_w:0}x{_h:0}"; if (_sizeKey == k) return; _sizeKey = k;
        var W = _w; var H = _h; double hz = H * Hz;
        // The background is baked 3 pixels taller than the horizon height hz.
        _bg = Snap(V(g => RenderBg(g, W, H)), W, hz + 3);

        double rx0 = W * .6, rw = W - rx0, a = H * .36, bJ = hz - a, rc = .28, rh = bJ * rc;
        _reflX = rx0; _reflW = rw; _reflH = rh;
        _refl = Snap(V(g => {
            // The outer mask fades the reflection from .6 opacity at its top to 0 at its bottom;
            // the inner mask ramps in over the first 7% of W to soften the left edge.
            g.PushOpacityMask(VGrad(0, rh, ((0,0,0), .6, 0), ((0,0,0), 0, 1)));
            g.PushOpacityMask(HGrad(0, W * .07, ((0,0,0), 0, 0), ((0,0,0), 1, 1)));
            // The matrix maps (x, y) to (x − rx0, rc·(hz − y)), which flips the background about
            // the horizon and squashes it to 28% height, so the horizon row lands at the top of
            // the reflection.
            g.PushTransform(new MatrixTransform(1, 0, 0, -rc, -rx0, rc * hz)); g.DrawImage(_bg, new Rect(0, 0, W, hz + 3));
            g.Pop(); g.DrawRectangle(Fixed(80, 170, 190, .25), null, new Rect(0, 0, rw, rh)); g.Pop(); g.Pop(); }), rw, rh);

        double iy = H * .79, hh = iy - hz; _sunPathH = hh;
        _sunPath = Snap(V(g => { double ox = W * SunX;
            for (int i = 0; i < 44; i++)
            {
                // Forty-four strips run down the sun path; the half-width grows from 2.4% to about
                // 11.4% of W, and brightness falls as (1−t)^1.2 times a value between .5 and 1 set
                // by |sin(i·2.7)|, so strip 0 has brightness .5.
                double t = i / 44.0; double w = W * (.024 + .09 * t); double bright = Math.Pow(1 - t, 1.2) * (.5 + .5 * Math.Abs(Math.Sin(i * 2.7)));
                // Each strip's centre slides from the sun's x position toward 40% of W as t grows.
                double x0 = ox + (W * .4 - ox) * Math.Pow(t, 1.1);
                g.DrawRectangle(HGrad(x0 - w, x0 + w,
                    ((255, 170, 205), 0, 0), ((255, 185, 205), bright * .5, .28), ((255, 228, 172), bright, .5), ((255, 185, 205), bright * .5, .72), ((255, 170, 205), 0, 1)),
                    null, new Rect(x0 - w, t * hh, w * 2, hh / 44.0 + .6));
            } }), W, hh);

        _sand = Snap(V(g => BuildSand(g, W, H)), W, H * .3);

        var coral = Snap(V(g => {
            BuildCoral(g, W, H);
        }), W, H * .3);
        _coral = Snap(V(g => {
            g.DrawImage(coral, new Rect(0, 0, W, H * .3));
            // The coral's own image is the opacity mask, so the teal tint only lands on coral
            // pixels.
            g.PushOpacityMask(new ImageBrush(coral) { Stretch = Stretch.Fill });
            g.DrawRectangle(Fixed(70, 190, 200, .07), null, new Rect(0, 0, W, H * .3));
            g.Pop();
        }), W, H * .3);
    }
}
}
