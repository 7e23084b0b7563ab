/*
 * Shows the intro screen as a vertically scrolling list of unit cards bound to the Units
 * collection of the data context the control inherits. Each card comes from a template built in
 * code: a DockPanel with a side button and a start button docked right, and label and title text
 * filling what is left. Two private converters turn the unit state into the start button's caption
 * and hide the side button when the item has no side command.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace Selmelin.Learning.Kit.Controls;

/// <summary>
/// 학습 도입 화면 — 화면 모델의 Units(IntroUnitItem 목록)를 유닛 카드로 늘어놓는다.
/// 카드는 이름·제목·상태 버튼을 보이고, 옆 명령이 있으면 옆 버튼도 둔다.
/// </summary>
public class LearningIntroFrame : ContentControl
{
    public LearningIntroFrame()
    {
        // ItemsSource binds by path to Units on the inherited DataContext, so the list stays empty
        // until a data context with that property is set.
        var list = new ItemsControl { ItemTemplate = UnitTemplate(), Margin = new Thickness(24) };
        list.SetBinding(ItemsControl.ItemsSourceProperty, new Binding("Units"));
        // Auto shows the vertical scroll bar only when the cards are taller than the available
        // space.
        Content = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = list };
    }

    private static DataTemplate UnitTemplate()
    {
        var card = new FrameworkElementFactory(typeof(DockPanel));
        card.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 0, 12));

        var side = new FrameworkElementFactory(typeof(Button));
        side.SetValue(DockPanel.DockProperty, Dock.Right);
        side.SetValue(FrameworkElement.MarginProperty, new Thickness(8, 0, 0, 0));
        side.SetBinding(ContentControl.ContentProperty, new Binding(nameof(IntroUnitItem.SideText)));
        side.SetBinding(Button.CommandProperty, new Binding(nameof(IntroUnitItem.SideCommand)));
        side.SetBinding(UIElement.VisibilityProperty, new Binding(nameof(IntroUnitItem.SideCommand)) { Converter = new PresentConverter() });
        // Docked children are placed in the order they are appended, so the side button, added
        // first, sits rightmost and the start button sits to its left.
        card.AppendChild(side);

        var start = new FrameworkElementFactory(typeof(Button));
        start.SetValue(DockPanel.DockProperty, Dock.Right);
        start.SetValue(FrameworkElement.MinWidthProperty, 96d);
        start.SetBinding(ContentControl.ContentProperty, new Binding(nameof(IntroUnitItem.State)) { Converter = new ButtonTextConverter() });
        start.SetBinding(Button.CommandProperty, new Binding(nameof(IntroUnitItem.Command)));
        card.AppendChild(start);

        var text = new FrameworkElementFactory(typeof(StackPanel));
        var label = new FrameworkElementFactory(typeof(TextBlock));
        label.SetBinding(TextBlock.TextProperty, new Binding(nameof(IntroUnitItem.Label)));
        label.SetValue(TextBlock.FontWeightProperty, FontWeights.Bold);
        text.AppendChild(label);
        var title = new FrameworkElementFactory(typeof(TextBlock));
        title.SetBinding(TextBlock.TextProperty, new Binding(nameof(IntroUnitItem.Title)));
        title.SetValue(TextBlock.ForegroundProperty, Brushes.DimGray);
        text.AppendChild(title);
        // The text stack is the last child, and a DockPanel by default stretches its last child
        // over the remaining space.
        card.AppendChild(text);

        return new DataTemplate(typeof(IntroUnitItem)) { VisualTree = card };
    }

    private sealed class ButtonTextConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            => value is IntroUnitState s ? IntroUnitRule.ButtonText(s) : "";

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            => Binding.DoNothing;
    }

    private sealed class PresentConverter : IValueConverter
    {
        /// <summary>
        /// Collapsed rather than Hidden, so a card without a side command leaves no gap where the
        /// button would be.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            => value != null ? Visibility.Visible : Visibility.Collapsed;

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            => Binding.DoNothing;
    }
}
