/*
 * Shows a set of letters as a wrapping row of large text blocks. The Letters property feeds
 * ItemsSource, and the constructor builds a WrapPanel item panel and a template that shows each
 * item in a 96-point TextBlock.
 */
using System.Collections;
using System.Windows;
using System.Windows.Controls;

namespace Selmelin.Learning.Phonics.Views.Phases;

/// <summary>글자 주사위 줄 — Letters의 글자를 한 줄로 늘어놓는다.</summary>
public class CubeLetters : ItemsControl
{
    public static readonly DependencyProperty LettersProperty =
        DependencyProperty.Register(nameof(Letters), typeof(IEnumerable), typeof(CubeLetters),
            new PropertyMetadata(null, (d, e) => ((CubeLetters)d).ItemsSource = (IEnumerable?)e.NewValue));

    public CubeLetters()
    {
        ItemsPanel = new ItemsPanelTemplate(new FrameworkElementFactory(typeof(WrapPanel)));
        var text = new FrameworkElementFactory(typeof(TextBlock));
        // An empty Binding binds Text to the item itself, so each element in Letters is shown as
        // it stands.
        text.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding());
        text.SetValue(TextBlock.FontSizeProperty, 96.0);
        text.SetValue(FrameworkElement.MarginProperty, new Thickness(12));
        ItemTemplate = new DataTemplate { VisualTree = text };
    }

    public IEnumerable? Letters
    {
        get => (IEnumerable?)GetValue(LettersProperty);
        set => SetValue(LettersProperty, value);
    }
}
