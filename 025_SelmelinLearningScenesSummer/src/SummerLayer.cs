/*
 * Connects a SummerWeather object to a scene layer. Advance passes the time and the layer's actual
 * size to the weather's Tick. Paint asks the same weather to draw the part selected by Part.
 * Changing either property triggers a re-render through AffectsRender.
 */
using System.Windows;
using System.Windows.Media;
using Selmelin.Learning.Scenes.Engine;

namespace Selmelin.Learning.Scenes.Summer;

/// <summary>Wrapper layer: the summer <c>SummerWeather</c> renderer. <c>Part</c> selects which part
/// of the scene it draws.</summary>
public sealed class SummerLayer : SceneLayer
{
    public static readonly DependencyProperty WeatherProperty =
        DependencyProperty.Register(nameof(Weather), typeof(SummerWeather), typeof(SummerLayer),
            new FrameworkPropertyMetadata(default(SummerWeather), FrameworkPropertyMetadataOptions.AffectsRender));

    public SummerWeather? Weather { get => (SummerWeather?)GetValue(WeatherProperty); set => SetValue(WeatherProperty, value); }

    public static readonly DependencyProperty PartProperty =
        DependencyProperty.Register(nameof(Part), typeof(SummerPart), typeof(SummerLayer),
            new FrameworkPropertyMetadata(SummerPart.Sea, FrameworkPropertyMetadataOptions.AffectsRender));

    public SummerPart Part { get => (SummerPart)GetValue(PartProperty); set => SetValue(PartProperty, value); }

    protected override bool Advance(double t)
    {
        var w = Weather;
        // When no weather is attached, nothing is ticked and the layer reports false.
        if (w == null) return false;
        w.Tick(t, ActualWidth, ActualHeight);
        return true;
    }

    protected override void Paint(DrawingContext dc)
    {
        // The pier part uses its own DrawPier call instead of Draw. A null Weather draws nothing
        // in either branch.
        if (Part == SummerPart.Pier) { Weather?.DrawPier(dc); return; }
        Weather?.Draw(Part, dc);
    }
}
