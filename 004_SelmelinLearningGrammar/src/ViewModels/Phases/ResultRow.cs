/*
 * Plain data holders for one row of the result screen and for each choice line within it, with
 * derived flags that let the view show or hide the example, the comment and the tag.
 */
using System.Collections.ObjectModel;
using Selmelin.WPF.Common.Models.Content.Grammar;

namespace Selmelin.Learning.Grammar.ViewModels.Phases;

// 結果画面の1行分
public class ResultRow
{
    public int Number { get; set; }
    public string Mark { get; set; } = "";
    public string Direction { get; set; } = "";
    public string Example { get; set; } = "";
    public bool IsMultipleChoice { get; set; }

    // 選択肢問題用
    public ObservableCollection<ResultChoiceLine> Choices { get; } = new();

    // 短答型問題用
    public string ShortAnswerInput { get; set; } = "";
    public string ShortAnswerCorrect { get; set; } = "";

    public string Comment { get; set; } = "";

    /// <summary>
    /// True only for a non-empty Example; the same rule applies to HasComment and HasTag.
    /// </summary>
    public bool HasExample => !string.IsNullOrEmpty(Example);
    public bool HasComment => !string.IsNullOrEmpty(Comment);
    /// <summary>
    /// The negation of IsMultipleChoice, so every row is exactly one of the two kinds.
    /// </summary>
    public bool IsShortAnswer => !IsMultipleChoice;
}

// 結果画面の選択肢行
public class ResultChoiceLine
{
    /// <summary>
    /// Held as a string.
    /// </summary>
    public string Number { get; set; } = "";
    public string Text { get; set; } = "";
    public string Tag { get; set; } = "";
    public bool HasTag => !string.IsNullOrEmpty(Tag);
}
