using System.Windows;
using System.Windows.Media;
using Selmelin.Learning.Scenes.Engine;

namespace Selmelin.Learning.Scenes.NewYear;

// Master container for the New Year piece.
//
// One layer hosts the entire piece. The weather is advanced from a single tick;
// Part picks which one is active and draws it.
public sealed class NewYearLayer : SceneLayer
{
    public static readonly DependencyProperty WeatherProperty =
        DependencyProperty.Register(nameof(Weather), typeof(NewYearWeather), typeof(NewYearLayer));

    public NewYearWeather? Weather
    {
        get => (NewYearWeather?)GetValue(WeatherProperty);
        set => SetValue(WeatherProperty, value);
    }

    /// <summary>
    /// Part defaults to Sea and triggers a repaint when it changes.
    /// </summary>
    public static readonly DependencyProperty PartProperty =
        DependencyProperty.Register(nameof(Part), typeof(NewYearPart), typeof(NewYearLayer),
            new FrameworkPropertyMetadata(NewYearPart.Sea,
                FrameworkPropertyMetadataOptions.AffectsRender));

    public NewYearPart Part
    {
        get => (NewYearPart)GetValue(PartProperty);
        set => SetValue(PartProperty, value);
    }

    protected override bool Advance(double t)
    {
        // Without a weather object nothing advances, and returning false reports that this tick
        // changed nothing.
        if (Weather is not { } w) return false;
        // Gull and Game advance only the plate; every other part runs the full weather tick, which
        // needs the current layer size.
        switch (Part)
        {
            // Interactive modes only advance the plate from the clock.
            case NewYearPart.Gull:
            case NewYearPart.Game:
                w.TickPlate(t);
                break;
            default:
                w.Tick(t, ActualWidth, ActualHeight);
                break;
        }
        return true;
    }

    /// <summary>
    /// Drawing is delegated to the weather so that the chosen part decides what appears; with no
    /// weather the layer stays empty.
    /// </summary>
    protected override void Paint(DrawingContext dc) => Weather?.Draw(Part, dc);
}
