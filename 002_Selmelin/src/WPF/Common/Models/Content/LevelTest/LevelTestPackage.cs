/*
 * Item shapes for level-test grammar, reading and word questions. Each item carries a level and
 * one primary answer, translation or meaning; grammar and word items also keep a list of further
 * accepted answers.
 */
using System.Collections.Generic;

namespace Selmelin.WPF.Common.Models.Content.LevelTest;

public class LevelTestGrammarItem
{
    public int GrammarId { get; set; }
    public int Level { get; set; }
    public int BatchNo { get; set; }
    public int QuestionNo { get; set; }
    public string QuestionType { get; set; } = string.Empty;
    public string Direction { get; set; } = string.Empty;
    public string QuestionText { get; set; } = string.Empty;
    public string PrimaryAnswer { get; set; } = string.Empty;
    /// <summary>
    /// Starts as an empty list, so an item with no extra answers has zero entries rather than null.
    /// </summary>
    public List<string> AllowedAnswers { get; set; } = new();
}

public class LevelTestReadingItem
{
    public int ReadingId { get; set; }
    public int Level { get; set; }
    public int Priority { get; set; }
    public string Sentence { get; set; } = string.Empty;
    public string PrimaryTranslation { get; set; } = string.Empty;
}

public class LevelTestWordItem
{
    public int WordId { get; set; }
    public int Level { get; set; }
    public string Word { get; set; } = string.Empty;
    public string PrimaryMeaning { get; set; } = string.Empty;
    public List<string> AllowedMeanings { get; set; } = new();
}
