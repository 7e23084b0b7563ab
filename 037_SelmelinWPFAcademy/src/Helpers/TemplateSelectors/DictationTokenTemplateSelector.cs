/*
 * Chooses a WPF data template per item: tokens with IsBlank true get BlankTemplate, other tokens
 * get FixedTemplate, and any other item goes to the base selector.
 */
using Selmelin.WPF.Academy.ViewModels.Academy.Listening.Phases;
using System.Windows;
using System.Windows.Controls;

namespace Selmelin.WPF.Academy.Helpers.TemplateSelectors;

/// <summary>
/// DictationTokenItem 타입 판별 → BlankTemplate / FixedTemplate 선택
/// </summary>
public class DictationTokenTemplateSelector : DataTemplateSelector
{
    /// <summary>
    /// Both templates are set from outside and may stay null, in which case SelectTemplate returns
    /// null for that kind of token.
    /// </summary>
    public DataTemplate? BlankTemplate { get; set; }
    public DataTemplate? FixedTemplate { get; set; }

    public override DataTemplate? SelectTemplate(object item,
        DependencyObject container)
    {
        if (item is DictationTokenItem token)
            return token.IsBlank ? BlankTemplate : FixedTemplate;
        // Items that are not tokens, including null, reach this line.
        return base.SelectTemplate(item, container);
    }
}
