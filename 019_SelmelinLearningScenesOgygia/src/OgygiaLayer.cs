/*
 * Connects a scene layer to one part of a shared OgygiaWeather. Advance passes the time to the
 * weather according to Part, and Paint asks the weather to draw that part. With no Weather set,
 * Advance returns false and Paint draws nothing.
 */
using System.Windows;
using System.Windows.Media;
using Selmelin.Learning.Scenes.Engine;

namespace Selmelin.Learning.Scenes.Ogygia;

/// <summary>A binding surface for one <see cref="OgygiaWeather"/> part.</summary>
public sealed class OgygiaLayer : SceneLayer
{
    public static readonly DependencyProperty WeatherProperty =
        DependencyProperty.Register(nameof(Weather), typeof(OgygiaWeather), typeof(OgygiaLayer));

    public static readonly DependencyProperty PartProperty =
        DependencyProperty.Register(nameof(Part), typeof(OgygiaPart), typeof(OgygiaLayer),
            new FrameworkPropertyMetadata(OgygiaPart.Sky,
                FrameworkPropertyMetadataOptions.AffectsRender));

    public OgygiaWeather Weather
    {
        get => (OgygiaWeather)GetValue(WeatherProperty);
        set => SetValue(WeatherProperty, value);
    }

    public OgygiaPart Part
    {
        get => (OgygiaPart)GetValue(PartProperty);
        set => SetValue(PartProperty, value);
    }

    protected override bool Advance(double t)
    {
        if (Weather is not { } w) return false;
        // The Pier part only advances the pier and returns, so it skips the pixel scale and the
        // size-based Tick.
        if (Part == OgygiaPart.Pier) { w.TickPier(t); return true; }
        // Under sets the pixel scale before Tick so that the tick sees this layer's current scale.
        if (Part == OgygiaPart.Under) w.PixelScale = PixelScale();
        w.Tick(t, ActualWidth, ActualHeight);
        return true;
    }

    protected override void Paint(DrawingContext dc) => Weather?.Draw(Part, dc);
}
