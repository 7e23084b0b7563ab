/*
 * Draws one piece of the sunshower scene by handing both the per-frame update and the drawing to a
 * SunshowerWeather object, picking the Tick and Draw methods that match Part. Setting Part causes
 * a redraw through AffectsRender.
 */
using System.Windows;
using System.Windows.Media;
using Selmelin.Learning.Scenes.Engine;

namespace Selmelin.Learning.Scenes.Sunshower;

/// <summary>
/// One layer of the sunshower scene, drawing the piece chosen by <see cref="Part"/>.
/// </summary>
public sealed class SunshowerLayer : SceneLayer
{
    /// <summary>The scene state this layer advances and draws.</summary>
    public static readonly DependencyProperty WeatherProperty =
        DependencyProperty.Register(nameof(Weather), typeof(SunshowerWeather), typeof(SunshowerLayer));

    /// <summary>Which piece this layer draws.</summary>
    public static readonly DependencyProperty PartProperty =
        DependencyProperty.Register(nameof(Part), typeof(SunshowerPart), typeof(SunshowerLayer),
            new FrameworkPropertyMetadata(SunshowerPart.Sea, FrameworkPropertyMetadataOptions.AffectsRender));

    public SunshowerWeather? Weather
    {
        get => (SunshowerWeather?)GetValue(WeatherProperty);
        set => SetValue(WeatherProperty, value);
    }

    public SunshowerPart Part
    {
        get => (SunshowerPart)GetValue(PartProperty);
        set => SetValue(PartProperty, value);
    }

    /// <summary>
    /// Boat and Pier get their own tick methods; every other part goes to Tick with the layer's
    /// current size. Returns false when Weather is null, and true otherwise.
    /// </summary>
    protected override bool Advance(double t)
    {
        var weather = Weather;
        if (weather is null) return false;
        if (Part == SunshowerPart.Boat) weather.TickBoat(t);
        else if (Part == SunshowerPart.Pier) weather.TickTime(t);
        else weather.Tick(t, ActualWidth, ActualHeight);
        return true;
    }

    /// <summary>
    /// With no Weather set, nothing is drawn.
    /// </summary>
    protected override void Paint(DrawingContext dc)
    {
        switch (Part)
        {
            case SunshowerPart.Boat: Weather?.DrawBoat(dc); break;
            case SunshowerPart.Pier: Weather?.DrawPier(dc); break;
            default: Weather?.Draw(Part, dc); break;
        }
    }
}
