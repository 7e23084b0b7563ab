/*
 * Builds, in code, a sentence-arranging board bound to the surrounding DataContext. It has a
 * read-only row of Arranged words, a row of Tokens buttons, and a Reset button bound to
 * ResetCommand. Each token button sends its own token to PickCommand.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace Selmelin.Learning.Phonics.Views.Phases;

/// <summary>문장 만들기 판 — 위에는 놓은 낱말(Arranged), 아래에는 누를 낱말(Tokens)과 다시 놓기.</summary>
public class TestSentenceArranger : UserControl
{
    public TestSentenceArranger()
    {
        var panel = new StackPanel();
        panel.Children.Add(Row("Arranged", null));
        panel.Children.Add(Row("Tokens", "PickCommand"));
        var reset = new Button { Content = "Reset" };
        reset.SetBinding(Button.CommandProperty, new Binding("ResetCommand"));
        panel.Children.Add(reset);
        Content = panel;
    }

    private ItemsControl Row(string source, string? command)
    {
        var items = new ItemsControl { ItemsPanel = new ItemsPanelTemplate(new FrameworkElementFactory(typeof(WrapPanel))) };
        items.SetBinding(ItemsControl.ItemsSourceProperty, new Binding(source));
        // A null command gives a plain TextBlock cell; a command name gives a Button cell.
        var cell = new FrameworkElementFactory(command is null ? typeof(TextBlock) : typeof(Button));
        if (command is null)
            cell.SetBinding(TextBlock.TextProperty, new Binding());
        else
        {
            cell.SetBinding(ContentControl.ContentProperty, new Binding());
            // The token itself is the command parameter, so PickCommand learns which token was
            // pressed.
            cell.SetBinding(Button.CommandParameterProperty, new Binding());
            // Inside the template the button's DataContext is the token, so the command path goes
            // through this control's DataContext instead.
            cell.SetBinding(Button.CommandProperty, new Binding($"DataContext.{command}") { Source = this });
        }
        cell.SetValue(FrameworkElement.MarginProperty, new Thickness(6));
        items.ItemTemplate = new DataTemplate { VisualTree = cell };
        return items;
    }
}
