/*
 * Paints one part of a sunrise scene by handing both the per-frame time step and the drawing to
 * the attached SunriseWeather. Advance passes the time and the layer's current size to that
 * weather, and Paint asks it to draw the part chosen by Part.
 */
using System.Windows;
using System.Windows.Media;

using Selmelin.Learning.Scenes.Engine;

namespace Selmelin.Learning.Scenes.Sunrise;

/// <summary>
/// Paints one part of the scene from the <see cref="SunriseWeather"/> attached to it.
/// </summary>
public sealed class SunriseLayer : SceneLayer
{
    public static readonly DependencyProperty WeatherProperty =
        DependencyProperty.Register(nameof(Weather), typeof(SunriseWeather), typeof(SunriseLayer));

    /// <summary>
    /// Part defaults to Sea and redraws when changed, while Weather has no metadata, so setting it
    /// alone does not force a redraw.
    /// </summary>
    public static readonly DependencyProperty PartProperty =
        DependencyProperty.Register(nameof(Part), typeof(SunrisePart), typeof(SunriseLayer),
            new FrameworkPropertyMetadata(SunrisePart.Sea, FrameworkPropertyMetadataOptions.AffectsRender));

    public SunriseWeather? Weather
    {
        get => (SunriseWeather?)GetValue(WeatherProperty);
        set => SetValue(WeatherProperty, value);
    }

    public SunrisePart Part
    {
        get => (SunrisePart)GetValue(PartProperty);
        set => SetValue(PartProperty, value);
    }

    protected override bool Advance(double t)
    {
        // With no weather attached, Advance reports false and skips ticking.
        if (Weather == null) return false;
        Weather.Tick(t, ActualWidth, ActualHeight);
        return true;
    }

    /// <summary>
    /// Draws nothing while Weather is null.
    /// </summary>
    protected override void Paint(DrawingContext dc) => Weather?.Draw(Part, dc);
}
