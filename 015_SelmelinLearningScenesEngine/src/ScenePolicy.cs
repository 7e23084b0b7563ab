namespace Selmelin.Learning.Scenes.Engine;

/// <summary>
/// Fixed constants for scene pacing and the slow-frame meter.
/// </summary>
public static class ScenePolicy
{
    public const int StillTier = 0;

    /// <summary>
    /// Values are compile-time constants; changing one requires rebuilding every assembly that
    /// references it.
    /// </summary>
    public const bool SlowFallback = true;
    public const double TourSeconds = 15;
    public const double TourWarmupSeconds = 20;
    public const double SettleSeconds = 3;
    public const double WindowSeconds = 2;
    public const double MinFps = 15;
    /// <summary>
    /// With 2 s windows and 3 s settle, the earliest Slow is about 7 s after the first frame.
    /// </summary>
    public const int SlowWindows = 2;
}
