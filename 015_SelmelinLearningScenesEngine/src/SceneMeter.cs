using System.Windows;
using System.Windows.Media;

namespace Selmelin.Learning.Scenes.Engine;

/// <summary>A layer that never redraws and paints nothing.</summary>
public sealed class SceneMeter : SceneLayer
{
    /// <summary>
    /// Used only to keep the shared clock hooked, and so the meter running, while no visible layer
    /// is loaded.
    /// </summary>
    protected override bool Advance(double t) => false;

    protected override void Paint(DrawingContext dc)
    {
    }
}

/// <summary>
/// Frame-rate meter: ignores the first <see cref="ScenePolicy.SettleSeconds"/>
/// after the first frame, then counts frames in
/// <see cref="ScenePolicy.WindowSeconds"/> windows. Staying below
/// <see cref="ScenePolicy.MinFps"/> for <see cref="ScenePolicy.SlowWindows"/>
/// windows in a row is a sustained slow run; short dips are tolerated.
/// </summary>
public sealed class SceneSlowMeter
{
    /// <summary>
    /// -1 marks that no frame has been seen yet.
    /// </summary>
    private double _start = -1;
    private double _windowStart;
    private int _frames;
    private int _slow;

    public double Fps { get; private set; }

    /// <summary>Closed windows since this meter was created; cheap read for throttled reporting.</summary>
    public int Windows { get; private set; }

    /// <summary>Add one render time; true once slow is sustained.</summary>
    public bool Add(double t)
    {
        if (_start < 0)
        {
            _start = t;
            _windowStart = t;
            return false;
        }

        // During settle the window start follows each frame, so the first real window begins right
        // when settle ends.
        if (t - _start < ScenePolicy.SettleSeconds)
        {
            _windowStart = t;
            _frames = 0;
            return false;
        }

        _frames++;
        var span = t - _windowStart;
        if (span < ScenePolicy.WindowSeconds)
        {
            return false;
        }

        // Example: 50 frames over 2.5 s gives 20 fps. A window closes on the first frame at or
        // past WindowSeconds, so the span can overrun it.
        Fps = _frames / span;
        Windows++;
        _windowStart = t;
        _frames = 0;
        // One window at or above MinFps resets the run; Add keeps returning true on every further
        // slow window after the threshold.
        _slow = Fps < ScenePolicy.MinFps ? _slow + 1 : 0;
        return _slow >= ScenePolicy.SlowWindows;
    }
}
