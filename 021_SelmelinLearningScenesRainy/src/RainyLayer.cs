/*
 * Binds a RainyWeather to a scene layer. Each frame, Advance ticks that weather with the layer's
 * current width and height, and Paint asks it to draw only the Part this layer shows.
 */
using System.Windows;
using System.Windows.Media;

namespace Selmelin.Learning.Scenes.Rainy;

/// <summary>Draws one set of rain — background or foreground — by Part.</summary>
public sealed class RainyLayer : Selmelin.Learning.Scenes.Engine.SceneLayer
{
    public static readonly DependencyProperty WeatherProperty =
        DependencyProperty.Register(nameof(Weather), typeof(RainyWeather), typeof(RainyLayer));

    /// <summary>
    /// AffectsRender makes a change of Part repaint the layer. Rain is the default Part.
    /// </summary>
    public static readonly DependencyProperty PartProperty =
        DependencyProperty.Register(nameof(Part), typeof(RainyPart), typeof(RainyLayer),
            new FrameworkPropertyMetadata(RainyPart.Rain, FrameworkPropertyMetadataOptions.AffectsRender));

    public RainyWeather Weather { get => (RainyWeather)GetValue(WeatherProperty); set => SetValue(WeatherProperty, value); }
    public RainyPart Part { get => (RainyPart)GetValue(PartProperty); set => SetValue(PartProperty, value); }

    protected override bool Advance(double t)
    {
        var w = Weather;
        // Without a Weather there is nothing to tick, so this returns false.
        if (w == null) return false;
        w.Tick(t, ActualWidth, ActualHeight);
        return true;
    }

    protected override void Paint(DrawingContext dc) => Weather?.Draw(Part, dc);
}
