using System.Windows;
using System.Windows.Media;

namespace Selmelin.Learning.Scenes.Engine;

/// <summary>
/// Base for engine scenes: an element that advances on the shared
/// <see cref="SceneClock"/> while loaded; hit test and focus are switched off.
/// Composition is the caller's job: add an instance as a child of a ClipToBounds
/// element.
/// </summary>
public abstract class SceneLayer : FrameworkElement
{
    protected SceneLayer()
    {
        IsHitTestVisible = false;
        Focusable = false;
        // Join ignores duplicates, so a repeated Loaded event does not register the layer twice.
        Loaded += (_, _) => SceneClock.Join(this);
        Unloaded += (_, _) => SceneClock.Leave(this);
    }

    /// <summary>
    /// Device pixels per WPF unit (1 at 96 dpi), including an ancestor scale.
    /// Returns 1 while the element has no presentation source or when the value
    /// is out of range.
    /// </summary>
    protected double PixelScale()
    {
        var source = PresentationSource.FromVisual(this);
        // A source that has been disposed has no composition target; it is treated the same as
        // having no source.
        var root = source?.CompositionTarget == null ? null : source.RootVisual;
        if (root == null)
        {
            return 1;
        }

        // Only the X scale (M11) of the ancestor transform is used; Abs keeps a mirrored ancestor
        // from giving a negative scale.
        var local = ReferenceEquals(root, this) ? 1 : Math.Abs((TransformToAncestor(root) as MatrixTransform)?.Matrix.M11 ?? 1);
        var scale = local * source!.CompositionTarget!.TransformToDevice.M11;
        // Values outside (0.25, 8) fall back to 1, which guards against a degenerate or zero
        // transform.
        return scale is > 0.25 and < 8 ? scale : 1;
    }

    /// <summary>Advance to clock time t; return true to redraw.</summary>
    protected abstract bool Advance(double t);

    /// <summary>Draw the current frame.</summary>
    protected abstract void Paint(DrawingContext dc);

    /// <summary>One call per shared frame; skipped once tripped, a throw trips the guard.</summary>
    public void Frame(double t)
    {
        if (SceneGuard.Tripped)
        {
            return;
        }

        try
        {
            if (Advance(t))
            {
                InvalidateVisual();
            }
        }
        catch (Exception ex)
        {
            // The fault is reported under the concrete layer type name; once tripped, every later
            // frame and render of every layer is skipped.
            if (!SceneGuard.Trip(GetType().Name, ex))
            {
                throw;
            }
        }
    }

    protected sealed override void OnRender(DrawingContext dc)
    {
        if (SceneGuard.Tripped)
        {
            return;
        }

        try
        {
            Paint(dc);
        }
        catch (Exception ex)
        {
            if (!SceneGuard.Trip(GetType().Name, ex))
            {
                throw;
            }
        }
    }

    /// <summary>
    /// Jittered-grid placement: after a seeded shuffle of cell indices take the
    /// first n, so any count keeps an even spread instead of leaving a whole
    /// corner empty. Seeded, so the same arguments give the same points.
    /// </summary>
    protected static Point[] Scatter(int count, double x, double y, double width, double height, int seed)
    {
        if (count <= 0 || width <= 0 || height <= 0)
        {
            return [];
        }

        // Columns follow the aspect ratio so the cells come out close to square. Example: count 12
        // over a 300x100 area gives ceil(sqrt(36)) = 6 cols and 2 rows.
        var cols = Math.Max(1, (int)Math.Ceiling(Math.Sqrt(count * width / height)));
        var rows = Math.Max(1, (int)Math.Ceiling((double)count / cols));
        var rnd = new Random(seed);
        var cells = new List<(int Col, int Row)>(cols * rows);
        for (var r = 0; r < rows; r++)
        {
            for (var c = 0; c < cols; c++)
            {
                cells.Add((c, r));
            }
        }

        // Fisher-Yates shuffle; taking the first count cells after it spreads the points evenly
        // when cols*rows exceeds count.
        for (var i = cells.Count - 1; i > 0; i--)
        {
            var j = rnd.Next(i + 1);
            (cells[i], cells[j]) = (cells[j], cells[i]);
        }

        var cw = width / cols;
        var ch = height / rows;
        var pts = new Point[count];
        for (var i = 0; i < count; i++)
        {
            // Each point sits at a random spot inside its own cell, so no two points ever share a
            // cell.
            pts[i] = new Point(
                x + (cells[i].Col + rnd.NextDouble()) * cw,
                y + (cells[i].Row + rnd.NextDouble()) * ch);
        }

        return pts;
    }

    /// <summary>Advance then paint at once, outside the shared clock.</summary>
    public void RunFrame(double t, DrawingContext dc)
    {
        // This path bypasses SceneGuard: exceptions propagate, and the Advance result is ignored.
        Advance(t);
        Paint(dc);
    }
}
