/*
 * Draws one chosen part of a shared SnowyWeather simulation. Advance ticks the weather with the
 * layer's current size and returns false when no Weather is assigned. Paint then asks the weather
 * to draw the selected Part.
 */
using System.Windows;
using System.Windows.Media;
using DrawingContext = System.Windows.Media.DrawingContext;
using Selmelin.Learning.Scenes.Engine;

namespace Selmelin.Learning.Scenes.Snowy;

/// <summary>雪精灵粒子层。Part 选择绘制的部分。</summary>
public sealed class SnowyLayer : SceneLayer
{
    /// <summary>
    /// Registered without metadata, so assigning a new Weather does not itself mark the layer for
    /// re-render.
    /// </summary>
    public static readonly DependencyProperty WeatherProperty =
        DependencyProperty.Register(nameof(Weather), typeof(SnowyWeather), typeof(SnowyLayer));
    public SnowyWeather? Weather { get => (SnowyWeather?)GetValue(WeatherProperty); set => SetValue(WeatherProperty, value); }

    /// <summary>
    /// Defaults to Snow, and AffectsRender makes a change of Part repaint the layer.
    /// </summary>
    public static readonly DependencyProperty PartProperty =
        DependencyProperty.Register(nameof(Part), typeof(SnowyPart), typeof(SnowyLayer),
            new FrameworkPropertyMetadata(SnowyPart.Snow, FrameworkPropertyMetadataOptions.AffectsRender));
    public SnowyPart Part { get => (SnowyPart)GetValue(PartProperty); set => SetValue(PartProperty, value); }

    protected override bool Advance(double t)
    {
        SnowyWeather? w = Weather;
        if (w == null) return false;
        // Passes the live ActualWidth/ActualHeight, so the simulation follows layout resizes.
        w.Tick(t, ActualWidth, ActualHeight);
        return true;
    }

    protected override void Paint(DrawingContext dc) => Weather?.Draw(Part, dc);
}
