/*
 * Connects a shared DoldrumsWeather to the scene engine's frame cycle. Advance chooses which tick
 * to run from Part and returns false only while Weather is unset. Paint hands the drawing of the
 * chosen Part, with Source, to the weather.
 */
using System.Windows;
using System.Windows.Media;
using Selmelin.Learning.Scenes.Engine;

namespace Selmelin.Learning.Scenes.Doldrums;

/// <summary>
/// Draws one part of the shared DoldrumsWeather and advances it each frame. Boat parts
/// tick only the boat; every other part ticks the weather at this layer's size.
/// </summary>
public sealed class DoldrumsLayer : SceneLayer
{
    public static readonly DependencyProperty WeatherProperty =
        DependencyProperty.Register(nameof(Weather), typeof(DoldrumsWeather), typeof(DoldrumsLayer));

    /// <summary>
    /// AffectsRender makes a change of Part repaint the layer, and Sea is the default Part.
    /// </summary>
    public static readonly DependencyProperty PartProperty =
        DependencyProperty.Register(nameof(Part), typeof(DoldrumsPart), typeof(DoldrumsLayer),
            new FrameworkPropertyMetadata(DoldrumsPart.Sea, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty SourceProperty =
        DependencyProperty.Register(nameof(Source), typeof(Visual), typeof(DoldrumsLayer));

    public DoldrumsWeather? Weather { get => (DoldrumsWeather?)GetValue(WeatherProperty); set => SetValue(WeatherProperty, value); }
    public DoldrumsPart Part { get => (DoldrumsPart)GetValue(PartProperty); set => SetValue(PartProperty, value); }
    public Visual? Source { get => (Visual?)GetValue(SourceProperty); set => SetValue(SourceProperty, value); }

    protected override bool Advance(double t)
    {
        var w = Weather;
        // With no weather set nothing is ticked, and Paint then draws nothing, since it also
        // null-checks Weather.
        if (w is null) return false;

        // Only BoatMirror and BoatDrip skip the layer's size; each other Part, Sea included, takes
        // the full Tick.
        if (Part is DoldrumsPart.BoatMirror or DoldrumsPart.BoatDrip)
            w.TickBoat(t);
        else
            w.Tick(t, ActualWidth, ActualHeight);
        return true;
    }

    /// <summary>
    /// Source goes to Draw as it stands, null included.
    /// </summary>
    protected override void Paint(DrawingContext dc)
        => Weather?.Draw(Part, dc, Source);
}
