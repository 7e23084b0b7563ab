using System.Windows;
using System.Windows.Media;

namespace Selmelin.Learning.Scenes.Engine;

/// <summary>
/// Shared once-per-frame clock for scenes. One <see cref="CompositionTarget.Rendering"/>
/// subscription advances every live layer, so a scene composed from several small
/// elements costs one handler.
///
/// Subscribed while a layer is loaded, and drops the subscription when no layer
/// remains.
///
/// <see cref="Measured"/> reports each completed meter window; <see cref="Slow"/>
/// fires once per session when the frame rate stays low.
/// </summary>
public static class SceneClock
{
    /// <summary>
    /// True while OnRendering is attached to CompositionTarget.Rendering; keeps Join from
    /// subscribing twice.
    /// </summary>
    private static bool _hooked;
    /// <summary>
    /// Latch so Slow fires at most once until Restart clears it.
    /// </summary>
    private static bool _told;
    private static readonly List<SceneLayer> Layers = new();
    private static SceneSlowMeter _meter = new SceneSlowMeter();
    /// <summary>
    /// Last rendering time handled; -1 means no frame has been seen yet.
    /// </summary>
    private static double _last = -1;

    /// <summary>Sustained slow run confirmed (fires once per session).</summary>
    public static Action<double>? Slow { get; set; }

    /// <summary>A 2 s window closed (after settle), whether or not <see cref="Slow"/> fired.</summary>
    public static Action<double>? Measured { get; set; }

    public static double Fps => _meter.Fps;

    /// <summary>New session.</summary>
    public static void Restart()
    {
        _meter = new SceneSlowMeter();
        _told = false;
    }

    internal static void Join(SceneLayer layer)
    {
        if (!Layers.Contains(layer))
        {
            Layers.Add(layer);
        }

        if (_hooked)
        {
            return;
        }

        // The first layer to join after an unhook starts a fresh meter, so the settle period is
        // counted again from the next frame.
        Restart();
        CompositionTarget.Rendering += OnRendering;
        _hooked = true;
    }

    internal static void Leave(SceneLayer layer)
    {
        Layers.Remove(layer);

        // Stay hooked while any layer remains; Leave on an unknown or already-removed layer is
        // harmless.
        if (Layers.Count > 0 || !_hooked)
        {
            return;
        }

        CompositionTarget.Rendering -= OnRendering;
        _hooked = false;
    }

    private static void OnRendering(object? sender, EventArgs e)
    {
        var now = e is RenderingEventArgs r ? r.RenderingTime.TotalSeconds : Environment.TickCount64 / 1000.0;
        // Rendering can be raised more than once for the same render time; a repeat is skipped so
        // neither the meter nor the layers count it twice.
        if (now == _last)
        {
            return;
        }

        _last = now;
        // A change in the window count means Add just closed a window, so Measured fires once per
        // window and not every frame.
        var before = _meter.Windows;
        var confirmed = _meter.Add(now);
        if (_meter.Windows != before)
        {
            Measured?.Invoke(_meter.Fps);
        }

        if (confirmed && !_told)
        {
            _told = true;
            Slow?.Invoke(_meter.Fps);
        }

        // Iterated by index so that a Join or Leave raised during Frame does not invalidate an
        // enumerator.
        for (var i = 0; i < Layers.Count; i++)
        {
            Layers[i].Frame(now);
        }
    }
}

/// <summary>Latch that stops every layer once a layer throws and a <see cref="Faulted"/> handler is set.</summary>
public static class SceneGuard
{
    public static bool Tripped { get; private set; }

    /// <summary>Receives the first fault (layer type name and exception).</summary>
    public static Action<string, Exception>? Faulted { get; set; }

    /// <summary>Latch and report the first fault; false when no handler is set (caller rethrows).</summary>
    internal static bool Trip(string where, Exception ex)
    {
        // With no handler nothing is latched, so the caller rethrows and the exception propagates
        // as usual.
        var sink = Faulted;
        if (sink == null)
        {
            return false;
        }

        // Only the first fault reaches the handler; later faults are swallowed while the latch is
        // set.
        if (Tripped)
        {
            return true;
        }

        Tripped = true;
        sink(where, ex);
        return true;
    }

    /// <summary>Test/dev reset.</summary>
    public static void Reset() => Tripped = false;
}
