using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace Selmelin.Learning.Word.Views.Phases;

/// <summary>
/// Base scene's code-behind: the blink.
/// WPF has no CSS-style keyframe timeline on a <see cref="UserControl"/>, so the
/// cycle is two discrete opacity tracks (so the frame switch is instantaneous,
/// never a cross-fade) kept out of phase: each cycle lasts
/// <see cref="BlinkEvery"/>, ending in a blink of <see cref="BlinkClosed"/>.
/// The two images are identical in size, so painting one over the other moves nothing.
/// </summary>
public partial class WordIntroSceneView : UserControl
{
    /// <summary>Length of one full blink cycle.</summary>
    public static readonly TimeSpan BlinkEvery = TimeSpan.FromSeconds(3);

    /// <summary>Eyes-closed hold per blink.</summary>
    public static readonly TimeSpan BlinkClosed = TimeSpan.FromSeconds(0.3);

    public WordIntroSceneView()
    {
        InitializeComponent();
        Loaded += (_, _) => StartBlink();
    }

    private void StartBlink()
    {
        // Both tracks start together with equal duration, so they stay complementary: one is
        // always 1 while the other is 0.
        EyeOpen.BeginAnimation(OpacityProperty, BlinkTrack(open: true));
        EyeClosed.BeginAnimation(OpacityProperty, BlinkTrack(open: false));
    }

    private static DoubleAnimationUsingKeyFrames BlinkTrack(bool open)
    {
        // Duration must equal BlinkEvery so the key times below fall inside one cycle.
        var track = new DoubleAnimationUsingKeyFrames { Duration = BlinkEvery, RepeatBehavior = RepeatBehavior.Forever };
        track.KeyFrames.Add(new DiscreteDoubleKeyFrame(open ? 1 : 0, KeyTime.FromTimeSpan(TimeSpan.Zero)));
        // With 3 s and 0.3 s, the switch lands at 2.7 s: open for 2.7 s, closed for 0.3 s, then
        // repeat.
        track.KeyFrames.Add(new DiscreteDoubleKeyFrame(open ? 0 : 1, KeyTime.FromTimeSpan(BlinkEvery - BlinkClosed)));
        return track;
    }
}
