/*
 * Builds the cover-tone gradient for an opening book and plays the opening animation on an overlay
 * panel. A frame placed over a card grows to fill the area while a page in the given fill fades in
 * beneath it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Selmelin.Learning.Kit.Controls;

/// <summary>책을 펼치는 장면 — 표지 색 톤과 카드에서 화면 가득 펼쳐지는 움직임.</summary>
public static class OpenBookFrame
{
    /// <summary>
    /// One duration shared by all five animations, so they finish together.
    /// </summary>
    private static readonly Duration OpeningTime = new(TimeSpan.FromMilliseconds(520));

    /// <summary>표지 색을 위는 밝게, 아래는 조금 어둡게 칠한 붓.</summary>
    public static Brush ToneOf(Color cover)
    {
        // Each channel is scaled to 88 percent and truncated, e.g. R 200 becomes 176; FromRgb
        // makes the colour fully opaque.
        var bottom = Color.FromRgb((byte)(cover.R * 0.88), (byte)(cover.G * 0.88), (byte)(cover.B * 0.88));
        var brush = new LinearGradientBrush(cover, bottom, 90);
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// The frame starts over the card and grows to fill <paramref name="area"/> while the opened
    /// page fades in behind it; the task ends when the animation does.
    /// </summary>
    public static Task PlayOpeningAsync(Panel layer, Size area, Brush openFill, FrameworkElement frame, Rect from)
    {
        var done = new TaskCompletionSource();
        layer.Children.Clear();
        layer.Visibility = Visibility.Visible;

        var page = new Border { Background = openFill, Width = area.Width, Height = area.Height, Opacity = 0 };
        frame.Width = from.Width;
        frame.Height = from.Height;
        var move = new TranslateTransform(from.X, from.Y);
        var scale = new ScaleTransform(1, 1);
        // Scale runs before translate, so the frame grows from its top-left corner and the offset
        // moves it without being scaled.
        frame.RenderTransform = new TransformGroup { Children = { scale, move } };
        frame.HorizontalAlignment = HorizontalAlignment.Left;
        frame.VerticalAlignment = VerticalAlignment.Top;
        page.HorizontalAlignment = HorizontalAlignment.Left;
        page.VerticalAlignment = VerticalAlignment.Top;
        // Clearing the layer first leaves only these two children, and adding the page before the
        // frame draws the frame on top.
        layer.Children.Add(page);
        layer.Children.Add(frame);

        var ease = new QuadraticEase { EasingMode = EasingMode.EaseInOut };
        // Example: a 200-wide card in a 1000-wide area scales to 5; a zero size keeps 1 instead of
        // dividing by zero.
        double sx = from.Width > 0 ? area.Width / from.Width : 1;
        double sy = from.Height > 0 ? area.Height / from.Height : 1;
        var grow = new DoubleAnimation(1, sx, OpeningTime) { EasingFunction = ease };
        // Only the ScaleX animation completes the task; the other animations share its duration.
        grow.Completed += (_, _) => done.TrySetResult();
        scale.BeginAnimation(ScaleTransform.ScaleXProperty, grow);
        scale.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(1, sy, OpeningTime) { EasingFunction = ease });
        move.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(from.X, 0, OpeningTime) { EasingFunction = ease });
        move.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(from.Y, 0, OpeningTime) { EasingFunction = ease });
        page.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, OpeningTime));
        return done.Task;
    }
}
