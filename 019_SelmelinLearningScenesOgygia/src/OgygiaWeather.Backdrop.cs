/*
 * Paints a twilight sky backdrop and provides curve and prop-drawing helpers. RenderBg stacks
 * layers on one DrawingContext in a fixed order: a vertical sky gradient, a wide sun glow, a haze
 * band above the horizon, a clipped and cratered moon, three cloud wisps, a snapshot of the
 * frame's Render output used both as an image and as an opacity mask for tints, and the sun disc
 * last so nothing covers it. Wisp builds each cloud in two offscreen passes and lights it from the
 * side the sun is on. Ridge and CliffTop are pure functions of a horizontal fraction, and Tree and
 * Boulder each draw one prop at a given position.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace Selmelin.Learning.Scenes.Ogygia;

public sealed partial class OgygiaWeather
{
    private void RenderBg(DrawingContext g, double W, double H)
    {
        // The frame supplies the fraction-to-pixel mappings and the Render callback used later for
        // the masked sky layer.
        var frame = new FrameScope { W = W, H = H, Owner = this };
        Func<double, double> scaleX = frame.ScaleX, scaleY = frame.ScaleY;
        Action<DrawingContext> Sky = frame.Render;
        double horizon = H * Hz;
        // The sky rectangle runs 3 units past the horizon line, and the snapshot and mask below
        // use the same height so their edges match.
        var skyRect = new Rect(0, 0, W, horizon + 3);
        g.DrawRectangle(Grad(0, 0, 0, horizon, new (Color, double)[]
        {
            (MixColor((160, 158, 226), (138, 116, 198)), 0), (MixColor((200, 176, 232), (196, 150, 214)), 0.30), (MixColor((246, 194, 212), (248, 170, 192)), 0.56),
            (MixColor((255, 208, 184), (255, 184, 156)), 0.78), (MixColor((255, 218, 158), (255, 196, 126)), 0.92), (MixColor((255, 228, 168), (255, 206, 136)), 1),
        }), null, skyRect);
        // The sun's pixel position is computed once because both glows and every wisp's lighting
        // side depend on it.
        double sx = scaleX(SunX), sy = scaleY(SunY);
        // The radius of 1.05·H makes the glow reach almost the whole sky. Its alpha falls from
        // 0.90 at the centre to 0 at the rim.
        g.DrawRectangle(RGrad(sx, sy, H * 1.05, H * 1.05, new ((int, int, int), double, double)[]
        {
            ((255, 242, 205), 0.90, 0), ((255, 215, 170), 0.60, 0.1), ((255, 175, 185), 0.26, 0.28), ((230, 165, 215), 0.08, 0.6), ((230, 165, 215), 0.0, 1),
        }), null, skyRect);
        // The band covers the last 10% of H above the horizon and fades from clear at the top to
        // 0.45 alpha at the horizon.
        g.DrawRectangle(Grad(0, horizon - H * 0.10, 0, horizon, new (Color, double)[] { (Rgba((255, 212, 165), 0), 0), (Rgba((255, 216, 165), 0.45), 1) }), null, new Rect(0, horizon - H * 0.10, W, H * 0.10 + 3));
        // The moon's radius is 3% of H. With H = 600 that gives mr = 18 and a halo radius of 57.6.
        double mx = scaleX(0.905), my = scaleY(0.085), mr = H * 0.030;
        g.DrawEllipse(RGrad(mx, my, mr * 3.2, mr * 3.2, new ((int, int, int), double, double)[] { ((255, 250, 255), 0.30, 0), ((255, 250, 255), 0, 1) }), null, new Point(mx, my), mr * 3.2, mr * 3.2);
        // Everything up to the matching Pop is clipped to the moon disc, so the body gradient,
        // craters and shading cannot spill outside it.
        g.PushClip(new EllipseGeometry(new Point(mx, my), mr, mr));
        // Moving the gradient origin up and to the left of the centre puts the moon's brightest
        // point off-centre.
        g.DrawRectangle(RGradAt(mx - mr * 0.3, my - mr * 0.2, mx, my, mr, mr, new ((int, int, int), double, double)[]
        {
            ((255, 252, 255), 0.62, 0), ((240, 232, 252), 0.50, 1),
        }), null, new Rect(mx - mr, my - mr, mr * 2, mr * 2));
        var craterBrush = Fixed(190, 178, 220, 0.28);
        // Crater offsets and sizes are fractions of mr, so the craters scale with the moon.
        foreach (var (cx, cy, s) in new[] { (0.30, -0.25, 0.22), (-0.35, 0.20, 0.16), (0.10, 0.40, 0.12), (-0.10, -0.45, 0.10) })
            g.DrawEllipse(craterBrush, null, new Point(mx + cx * mr, my + cy * mr), s * mr, s * mr);
        // The alpha stays 0 up to 55% of the moon's width and reaches 0.55 at the right edge,
        // which darkens only the right limb.
        g.DrawRectangle(HGrad(mx - mr, mx + mr, new ((int, int, int), double, double)[]
        {
            ((200, 180, 230), 0, 0), ((200, 180, 230), 0.0, 0.55), ((190, 170, 225), 0.55, 1),
        }), null, new Rect(mx - mr, my - mr, mr * 2, mr * 2));
        g.Pop();
        var wisps = new[] { (0.22, 0.090, 0.27, 0.024, 5), (0.69, 0.055, 0.16, 0.018, 9), (0.83, 0.175, 0.21, 0.022, 14) };
        // Each tuple holds an x and y fraction, a width as a fraction of W, a height as a fraction
        // of H, and a seed. The sun's x is passed so each wisp is lit from the sun's side.
        foreach (var (cod, rod, wod, hod, seed) in wisps)
            Wisp(g, scaleX(cod), scaleY(rod), wod * W, hod * H, seed, sx);
        var skyC = V(Sky);
        var aboveHorizon = Snap(skyC, W, horizon + 3);
        g.DrawImage(aboveHorizon, skyRect);
        // The snapshot's own alpha acts as the mask, so the two tint rectangles below show only
        // where the Render output is opaque. The mask stays active until the next Pop.
        g.PushOpacityMask(new ImageBrush(aboveHorizon) { Stretch = Stretch.Fill, ViewportUnits = BrushMappingMode.Absolute, Viewport = skyRect });
        // The vertical tint starts warm at 40% of the height, turns violet and fades out at the
        // horizon. It covers only the strip from 60% of the width rightward.
        g.DrawRectangle(Grad(0, scaleY(0.4), 0, horizon, new (Color, double)[]
        {
            (Rgba((255, 170, 150), 0.34), 0), (Rgba((255, 190, 165), 0.10), 0.40), (Rgba((90, 70, 165), 0.2), 0.62), (Rgba((70, 50, 145), 0.28), 0.85),
            (Rgba((70, 50, 145), 0.06), 0.93), (Rgba((70, 50, 145), 0), 1),
        }), null, new Rect(scaleX(0.60), 0, W * 0.42, horizon + 3));
        g.DrawRectangle(HGrad(scaleX(0.66), scaleX(0.86), new ((int, int, int), double, double)[] { ((255, 185, 150), 0.25, 0), ((255, 185, 150), 0, 1) }), null, new Rect(scaleX(0.60), 0, W * 0.30, horizon + 3));
        g.Pop();
        // The sun disc is drawn after the masked tints and the wisps, so it stays fully visible.
        // Its core is opaque out to 28% of its radius.
        g.DrawEllipse(RGrad(sx, sy, H * 0.13, H * 0.13, new ((int, int, int), double, double)[]
        {
            ((255, 253, 242), 1.0, 0), ((255, 248, 225), 1.0, 0.28), ((255, 224, 178), 0.8, 0.4), ((255, 185, 170), 0.3, 0.62), ((255, 185, 170), 0, 1),
        }), null, new Point(sx, sy), H * 0.13, H * 0.13);
    }

    private static void Wisp(DrawingContext g, double cx, double cy, double w, double h, int seed, double sx)
    {
        var rnd = Rng(seed);
        // The padding is 1.2·h on every side so blob ellipses near the edges are not cut off. For
        // example, with w = 200 and h = 20, the tile is 248×68 and its centre is (124, 34).
        double pad = h * 1.2, tw = w + pad * 2, th = h + pad * 2, ox = pad + w / 2, oy = pad + h / 2;
        var blobs = Snap(V(t =>
        {
            for (int i = 0; i < 34; i++)
            {
                // With rnd in 0..1, nx spans −1..1 across the cloud, and lit peaks at 1 in the
                // middle and drops to 0 at the ends.
                double nx = rnd() * 2 - 1, lit = 1 - nx * nx;
                // The lit factor shrinks blobs toward the ends. At the centre bw is 0.08–0.22·w,
                // while at nx = ±1 width is halved and height is cut to 40%.
                double bw = w * (0.08 + 0.14 * rnd()) * (0.5 + lit * 0.5), bh = h * (0.18 + 0.25 * rnd()) * (0.4 + lit * 0.6);
                // The nx² term pushes end blobs down by up to 0.15·h, giving the ends a sag. The
                // −0.6 offset lifts central blobs slightly on average.
                double bx = nx * w * 0.45, by = (rnd() - 0.6) * h * 0.5 * lit + nx * nx * h * 0.15;
                t.DrawEllipse(RGradAt(ox + bx, oy + by - bh * 0.2, ox + bx, oy + by, bw, bh, new ((int, int, int), double, double)[]
                {
                    ((255, 255, 255), 0.55, 0), ((255, 255, 255), 0.22, 0.6), ((255, 255, 255), 0, 1),
                }), null, new Point(ox + bx, oy + by), bw, bh);
            }
        }), tw, th);
        // dir is +1 when the sun is to the right of the cloud. A sun exactly above the cloud
        // counts as the left side.
        int dir = Math.Sign(sx - cx);
        if (dir == 0) dir = -1;
        var cloud = Snap(V(t =>
        {
            var rect = new Rect(0, 0, tw, th);
            t.DrawImage(blobs, rect);
            // Masking by the blob snapshot keeps both colour washes inside the cloud's own shape.
            t.PushOpacityMask(new ImageBrush(blobs) { Stretch = Stretch.Fill });
            // The vertical wash is clear at the top and warm at the bottom (0.9 alpha), so clouds
            // look lit from below.
            t.DrawRectangle(Grad(0, oy - h * 0.5, 0, oy + h * 0.55, new (Color, double)[]
            {
                (Rgba((255, 255, 255), 0), 0), (Rgba((232, 210, 250), 0.4), 0.35), (Rgba((255, 188, 212), 0.6), 0.7), (Rgba((255, 206, 150), 0.9), 1),
            }), null, rect);
            // The side glow starts at the sun-facing edge, ox + dir·w/2, and fades out 0.2·w past
            // the centre on the far side.
            t.DrawRectangle(Grad(ox + dir * w * 0.5, 0, ox - dir * w * 0.2, 0, new (Color, double)[] { (Rgba((255, 214, 150), 0.45), 0), (Rgba((255, 214, 150), 0), 1) }), null, rect);
            t.Pop();
        }), tw, th);
        // The tile is centred on (cx, cy), with the padding extending past the nominal w×h box.
        g.DrawImage(cloud, new Rect(cx - w / 2 - pad, cy - h / 2 - pad, tw, th));
    }

    private static double Ridge(double x)
    {
        // Each G term is a Gaussian bump of height k centred at c with width s.
        static double G(double a, double c, double s, double k) { return k * Math.Exp(-((a - c) / s) * ((a - c) / s)); }
        // The ramp makes the result 0 for x ≤ 0.655 and lets it reach full height by x = 0.715.
        // The sine terms add a ripple of up to ±6.5%. At x = 0.875 the bumps sum to about 0.27
        // before the ripple.
        return (G(x, 0.875, 0.085, 0.26) + G(x, 0.765, 0.045, 0.14) + G(x, 0.975, 0.06, 0.20) + G(x, 0.715, 0.03, 0.05))
            * Math.Clamp((x - 0.655) / 0.06, 0, 1) * (1 + 0.04 * Math.Sin(x * 140) + 0.025 * Math.Sin(x * 310));
    }
    /// <summary>
    /// The linear branch gives 0.648 at x = 0.793 and 0.538 at x = 0.815. That matches the base of
    /// the rippled branch, so the two pieces meet apart from the ripple.
    /// </summary>
    private static double CliffTop(double x) => x < 0.815
        ? 0.648 - (x - 0.793) / 0.022 * 0.11
        : 0.538 + 0.007 * Math.Sin(x * 95) + 0.005 * Math.Sin(x * 230);

    private static (double, double, double) LeafC((double, double, double)[] p, double L, double gold, double haze)
    {
        // L below 0.5 blends p[0] toward p[1] with weight 2L. L above 0.5 blends p[1] toward p[2]
        // with weight 2L − 1, so L = 0.75 uses weight 0.5 between p[1] and p[2].
        var leaf = L < 0.5 ? Mix(p[0], p[1], L * 2) : Mix(p[1], p[2], (L - 0.5) * 2);
        // The gold weight is capped at 0.7 before the haze blend is applied on top.
        return Mix(Mix(leaf, (255, 186, 150), Math.Min(0.7, gold)), (196, 182, 214), haze);
    }

    private static void Tree(DrawingContext g, double x, double yb, double h, char type, int layer, Func<double> rnd)
    {
        bool wide = type == 'c';
        // Type 'c' gets a width of 0.19·h and every other type gets 0.33·h.
        double wd = h * (wide ? 0.19 : 0.33);
        // Layer 0 receives the heaviest haze (0.42), layer 1 a light haze (0.1) and any other
        // layer none.
        double haze = layer == 1 ? 0.1 : layer == 0 ? 0.42 : 0;
        var grp = new StreamGeometry();
        using (var c = grp.Open())
        {
            // The outline starts at the tip, (x, yb − h), and traces mirrored right and left
            // halves back to it. For 'c' the bottom reaches yb, while other types end at yb −
            // 0.08·h.
            c.BeginFigure(new Point(x, yb - h), true, true);
            if (wide)
            {
                c.BezierTo(new Point(x + wd * 0.18, yb - h * 0.8), new Point(x + wd * 0.58, yb - h * 0.45), new Point(x + wd * 0.46, yb - h * 0.12), true, false);
                c.QuadraticBezierTo(new Point(x + wd * 0.3, yb), new Point(x, yb), true, false);
                c.QuadraticBezierTo(new Point(x - wd * 0.3, yb), new Point(x - wd * 0.46, yb - h * 0.12), true, false);
                c.BezierTo(new Point(x - wd * 0.58, yb - h * 0.45), new Point(x - wd * 0.18, yb - h * 0.8), new Point(x, yb - h), true, false);
            }
            else
            {
                c.BezierTo(new Point(x + wd * 0.45, yb - h * 0.95), new Point(x + wd * 0.60, yb - h * 0.5), new Point(x + wd * 0.42, yb - h * 0.16), true, false);
                c.QuadraticBezierTo(new Point(x + wd * 0.25, yb - h * 0.06), new Point(x, yb - h * 0.08), true, false);
                c.QuadraticBezierTo(new Point(x - wd * 0.25, yb - h * 0.06), new Point(x - wd * 0.42, yb - h * 0.16), true, false);
                c.BezierTo(new Point(x - wd * 0.6, yb - h * 0.5), new Point(x - wd * 0.45, yb - h * 0.95), new Point(x, yb - h), true, false);
            }
        }
        grp.Freeze();
        var shade = wide ? new (double, double, double)[] { (16, 38, 24), (36, 76, 40), (118, 138, 62) } : new (double, double, double)[] { (50, 74, 60), (112, 134, 106), (206, 214, 180) };
        // The trunk is drawn only for types other than 'c'. It runs from yb up into the foliage at
        // yb − 0.14·h, and its stroke is at least 0.5 wide.
        if (!wide) g.DrawLine(RoundPen(Brush3(Mix((80, 70, 58), (170, 180, 175), haze), 1), Math.Max(0.5, wd * 0.07)), new Point(x, yb), new Point(x, yb - h * 0.14));
        g.DrawGeometry(Brush3(LeafC(shade, 0.15, 0, haze), 1), null, grp);
        // The clip keeps every leaf ellipse and both shading rectangles inside the silhouette
        // until the final Pop.
        g.PushClip(grp);
        // Layer 0 uses 45% of the leaves. For example, 95 × 0.45 = 42.75 rounds to 43, and 80 ×
        // 0.45 gives 36.
        int n = (int)Math.Round((wide ? 95 : 80) * (layer == 0 ? 0.45 : 1.0));
        double ls = wd * (wide ? 0.13 : 0.10);
        for (int i = 0; i < n; i++)
        {
            // v is the leaf's height fraction up the tree, and nx is its horizontal position
            // across half the width.
            double v = rnd(), nx = rnd() * 2 - 1, px = x + nx * wd * 0.5, py = yb - v * h;
            double gold = Cl(0.45 - nx * 0.4 + (v - .5) * 0.3 + (rnd() - .5) * 0.35);
            // Leaves high in the crown and on the left are lighter. For v = 0.9 and nx = −0.5, L =
            // (0.54 + 0.225) × 0.8 = 0.612.
            double L = (Math.Max(0, v - 0.45) * 1.2 + Math.Max(0, -nx) * 0.45) * 0.8;
            var fill = Brush3(LeafC(shade, L, gold, haze), 1);
            double bs = ls * (0.6 + 0.7 * rnd());
            RotEllipse(g, fill, px, py, bs, bs * (wide ? 0.7 : 0.8), (rnd() - 0.5) * 1.2);
        }
        // The warm light on the left side weakens as haze rises and vanishes entirely at a haze of
        // 1.
        g.DrawRectangle(HGrad(x - wd * 0.55, x + wd * 0.1, new ((int, int, int), double, double)[] { ((255, 182, 145), 0.32 * (1 - haze), 0), ((255, 182, 145), 0, 1) }), null, new Rect(x - wd * 0.6, yb - h, wd * 0.7, h));
        // The violet shadow covers the bottom 35% of the tree and grows to 0.5·(1 − haze) alpha at
        // the base.
        g.DrawRectangle(VGrad(yb - h * 0.35, yb, new ((int, int, int), double, double)[] { ((45, 30, 95), 0, 0), ((45, 30, 95), 0.5 * (1 - haze), 1) }), null, new Rect(x - wd, yb - h * 0.35, wd * 2, h * 0.35));
        g.Pop();
    }

    private static void Boulder(DrawingContext g, double x, double y, double r)
    {
        // The ground shadow sits to the right of the boulder and is flattened to 0.22·r tall.
        g.DrawEllipse(Fixed(60, 45, 30, 0.25), null, new Point(x + r * 0.2, y), r * 1.35, r * 0.22);
        double cy = y - r * 0.55;
        // Placing the gradient origin up and to the left of the centre puts the highlight on that
        // side of the boulder.
        var sphere = new RadialGradientBrush { MappingMode = BrushMappingMode.Absolute, GradientOrigin = new Point(x - r * 0.45, cy - r * 0.4), Center = new Point(x, cy), RadiusX = r * 1.3, RadiusY = r * 1.3 };
        sphere.GradientStops.Add(new GradientStop(Hex("#f2e6cc"), 0));
        sphere.GradientStops.Add(new GradientStop(Hex("#bfae94"), 0.35));
        sphere.GradientStops.Add(new GradientStop(Hex("#857767"), 0.8));
        sphere.GradientStops.Add(new GradientStop(Hex("#5d544b"), 1));
        // The brush is frozen once all its stops are added.
        sphere.Freeze();
        g.DrawEllipse(sphere, null, new Point(x, cy), r * 1.25, r * 0.78);
        RotEllipse(g, Fixed(255, 210, 130, 0.28), x - r * 0.5, cy - r * 0.35, r * 0.5, r * 0.25, -0.4);
        g.DrawEllipse(Fixed(60, 70, 60, 0.25), null, new Point(x, y - r * 0.05), r * 1.15, r * 0.14);
    }
}
