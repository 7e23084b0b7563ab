/*
 * Connects a SunsetWeather to the scene engine. Each Advance passes the time and the layer's
 * actual size to the weather's Tick, and each Paint asks the weather to draw the part named by
 * Part.
 */
using System.Windows;
using System.Windows.Media;
using Selmelin.Learning.Scenes.Engine;

namespace Selmelin.Learning.Scenes.Sunset;

/// <summary>The Sunset scene's <see cref="SceneLayer"/>: drives a <see cref="SunsetWeather"/> and
/// paints one of its three parts.</summary>
public sealed class SunsetLayer : SceneLayer
{
    public static readonly DependencyProperty WeatherProperty =
        DependencyProperty.Register(nameof(Weather), typeof(SunsetWeather), typeof(SunsetLayer));

    /// <summary>
    /// AffectsRender makes a change of Part trigger a fresh render. The default part is Sea.
    /// </summary>
    public static readonly DependencyProperty PartProperty =
        DependencyProperty.Register(nameof(Part), typeof(SunsetPart), typeof(SunsetLayer),
            new FrameworkPropertyMetadata(SunsetPart.Sea, FrameworkPropertyMetadataOptions.AffectsRender));

    public SunsetWeather Weather { get => (SunsetWeather)GetValue(WeatherProperty); set => SetValue(WeatherProperty, value); }
    public SunsetPart Part { get => (SunsetPart)GetValue(PartProperty); set => SetValue(PartProperty, value); }

    /// <summary>
    /// Returns false while no weather is set. Otherwise it ticks the weather with this layer's
    /// actual size, which is the only way the weather learns its canvas size.
    /// </summary>
    protected override bool Advance(double t)
    {
        SunsetWeather w = Weather;
        if (w == null) return false;
        w.Tick(t, ActualWidth, ActualHeight);
        return true;
    }

    /// <summary>
    /// Draws nothing while Weather is null. The weather also skips drawing until a Tick has given
    /// it a size of at least 10×10.
    /// </summary>
    protected override void Paint(DrawingContext dc) => Weather?.Draw(Part, dc);
}
