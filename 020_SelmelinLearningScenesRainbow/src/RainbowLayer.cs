using System.Windows;
using System.Windows.Media;
using Selmelin.Learning.Scenes.Engine;

namespace Selmelin.Learning.Scenes.Rainbow;

/// <summary>Paints one part of the rainbow scene from its weather drawer, fed each tick. Set <see cref="Part"/>.</summary>
public sealed class RainbowLayer : SceneLayer
{
    /// <summary>
    /// Changing the weather does not request a render on its own; the next advanced tick picks it
    /// up.
    /// </summary>
    public static readonly DependencyProperty WeatherProperty = DependencyProperty.Register(
        nameof(Weather), typeof(RainbowWeather), typeof(RainbowLayer));

    /// <summary>Which drawer: <see cref="RainbowPart.Sea"/> (default), <see cref="RainbowPart.Boat"/>, <see cref="RainbowPart.Pier"/>,
    /// or another part drawn by the weather.</summary>
    public static readonly DependencyProperty PartProperty = DependencyProperty.Register(
        nameof(Part), typeof(RainbowPart), typeof(RainbowLayer),
        new FrameworkPropertyMetadata(RainbowPart.Sea, FrameworkPropertyMetadataOptions.AffectsRender));

    public RainbowWeather? Weather { get => (RainbowWeather?)GetValue(WeatherProperty); set => SetValue(WeatherProperty, value); }
    public RainbowPart Part { get => (RainbowPart)GetValue(PartProperty); set => SetValue(PartProperty, value); }

    /// <summary>
    /// Sea, Boat and Pier each advance a different part of the shared weather, so only the sea part
    /// passes the layer size. Returning false when no weather is set tells the base there is
    /// nothing to advance.
    /// </summary>
    protected override bool Advance(double t)
    {
        RainbowWeather? w = Weather;
        if (w == null) return false;
        if (Part == RainbowPart.Boat) w.TickBoat(t);
        else if (Part == RainbowPart.Pier) w.TickTime(t);
        else w.Tick(t, ActualWidth, ActualHeight);
        return true;
    }

    /// <summary>
    /// Painting mirrors the dispatch in Advance, and with no weather set nothing is drawn.
    /// </summary>
    protected override void Paint(DrawingContext dc)
    {
        switch (Part)
        {
            case RainbowPart.Boat: Weather?.DrawBoat(dc); break;
            case RainbowPart.Pier: Weather?.DrawPier(dc); break;
            default: Weather?.Draw(Part, dc); break;
        }
    }
}
