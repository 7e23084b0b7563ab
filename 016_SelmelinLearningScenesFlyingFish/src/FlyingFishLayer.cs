using System.Windows;
using System.Windows.Media;
using Selmelin.Learning.Scenes.Engine;

namespace Selmelin.Learning.Scenes.FlyingFish;

/// <summary>
/// A <see cref="SceneLayer"/> that hosts a weather-system adapter: it drives the adapter's
/// per-frame tick and draws the part of it selected by <see cref="Part"/>.
/// </summary>
public sealed class FlyingFishLayer : SceneLayer
{
    /// <summary>
    /// No AffectsRender here, so swapping the adapter alone does not invalidate the visual; a
    /// redraw waits for the next Advance.
    /// </summary>
    public static readonly DependencyProperty WeatherProperty = DependencyProperty.Register(
        nameof(Weather), typeof(FlyingFishWeather), typeof(FlyingFishLayer));

    public static readonly DependencyProperty PartProperty = DependencyProperty.Register(
        nameof(Part), typeof(FlyingFishPart), typeof(FlyingFishLayer),
        new FrameworkPropertyMetadata(FlyingFishPart.Sea, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>The weather-system adapter this layer drives.</summary>
    public FlyingFishWeather? Weather
    {
        get => (FlyingFishWeather?)GetValue(WeatherProperty);
        set => SetValue(WeatherProperty, value);
    }

    /// <summary>Which part of the weather to draw.</summary>
    public FlyingFishPart Part
    {
        get => (FlyingFishPart)GetValue(PartProperty);
        set => SetValue(PartProperty, value);
    }

    /// <summary>
    /// Returning false when no adapter is set reports nothing to advance, and the tick is skipped,
    /// so it never runs against a missing adapter.
    /// </summary>
    protected override bool Advance(double t)
    {
        FlyingFishWeather? weather = Weather;
        if (weather == null)
        {
            return false;
        }

        // The adapter is ticked with the live layer size, so it always works in current pixels
        // rather than a fixed design space.
        weather.Tick(t, ActualWidth, ActualHeight);
        return true;
    }

    protected override void Paint(DrawingContext dc) => Weather?.Draw(Part, dc);
}
