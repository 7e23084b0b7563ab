using System.Windows;
using System.Windows.Media;
using Selmelin.Learning.Scenes.Engine;

namespace Selmelin.Learning.Scenes.Spring;

/// <summary>
/// A <see cref="SceneLayer"/> that paints an animated spring weather layer into a designated
/// <see cref="Part"/>.
/// </summary>
/// <code>
/// &lt;spring:SpringLayer Weather="{StaticResource MySpringWeather}" Part="Sea"/&gt;
/// </code>
public sealed class SpringLayer : SceneLayer
{
    /// <summary>Identifies the <see cref="Weather"/> dependency property.</summary>
    public static readonly DependencyProperty WeatherProperty =
        DependencyProperty.Register(nameof(Weather), typeof(SpringWeather), typeof(SpringLayer));

    /// <summary>Identifies the <see cref="Part"/> dependency property.</summary>
    public static readonly DependencyProperty PartProperty =
        DependencyProperty.Register(nameof(Part), typeof(SpringPart), typeof(SpringLayer),
            new FrameworkPropertyMetadata(SpringPart.Sea, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>The spring weather to render.</summary>
    public SpringWeather Weather
    {
        get => (SpringWeather)GetValue(WeatherProperty);
        set => SetValue(WeatherProperty, value);
    }

    /// <summary>The part of the weather this layer renders.</summary>
    public SpringPart Part
    {
        // Part defaults to Sea and is registered with AffectsRender, so changing it repaints the
        // layer.
        get => (SpringPart)GetValue(PartProperty);
        set => SetValue(PartProperty, value);
    }

    /// <inheritdoc />
    protected override bool Advance(double t)
    {
        // Read the property once into a local so the null check and the Tick call use the same
        // instance. Returning false when no weather is set tells the base layer there is nothing
        // to advance.
        var weather = Weather;
        if (weather is null) return false;
        // The weather advances at the layer's current rendered size, so a resize changes the area
        // it ticks over on the next frame.
        weather.Tick(t, ActualWidth, ActualHeight);
        return true;
    }

    /// <inheritdoc />
    protected override void Paint(DrawingContext dc) => Weather?.Draw(Part, dc);
}
