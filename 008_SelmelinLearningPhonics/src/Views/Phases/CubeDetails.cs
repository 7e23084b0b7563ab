/*
 * Builds its whole visual tree in code. A DockPanel holds a counter TextBlock bound to
 * CounterText, docked at the top, and an ItemsControl filling the rest. The ItemsControl takes its
 * items from the DataContext's Cards, lays them out in a WrapPanel and shows each card as a button
 * displaying its Word.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace Selmelin.Learning.Phonics.Views.Phases;

/// <summary>단어 읽기 판 — 단어 카드(Cards)를 늘어놓고, 누르면 CardClickCommand로 발음을 듣는다.</summary>
public class CubeDetails : UserControl
{
    public CubeDetails()
    {
        var items = new ItemsControl { ItemsPanel = new ItemsPanelTemplate(new FrameworkElementFactory(typeof(WrapPanel))) };
        items.SetBinding(ItemsControl.ItemsSourceProperty, new Binding("Cards"));
        var card = new FrameworkElementFactory(typeof(Button));
        card.SetBinding(ContentControl.ContentProperty, new Binding("Word"));
        // An empty Binding passes the card item itself as the command parameter.
        card.SetBinding(Button.CommandParameterProperty, new Binding());
        // Inside the template the DataContext is the card. Setting Source to this control makes
        // the binding read CardClickCommand from the control's own DataContext instead.
        card.SetBinding(Button.CommandProperty, new Binding("DataContext.CardClickCommand") { Source = this });
        card.SetValue(FrameworkElement.MarginProperty, new Thickness(6));
        items.ItemTemplate = new DataTemplate { VisualTree = card };
        var panel = new DockPanel();
        var counter = new TextBlock();
        counter.SetBinding(TextBlock.TextProperty, new Binding("CounterText"));
        DockPanel.SetDock(counter, Dock.Top);
        panel.Children.Add(counter);
        panel.Children.Add(items);
        Content = panel;
    }
}
