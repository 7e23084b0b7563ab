/*
 * Plain data holders for grammar content: explanation sentences keyed by unit and line number,
 * question groups with counts and a tag code, and answer texts linked to a grammar item.
 */
using System.Text.Json.Serialization;
using Selmelin.Shared.Academy;

namespace Selmelin.WPF.Common.Models.Content.Grammar;

public class GrammarExplSentence
{
    public int UnitId { get; set; }
    public int LineNo { get; set; }
    public string LineType { get; set; } = string.Empty;
    public string Sentence { get; set; } = string.Empty;
}

public class GrammarGroup
{
    public int GroupNo { get; set; }
    public int CNum { get; set; }
    public int TotalCount { get; set; }
    public string? Description { get; set; }

    public string TagCode { get; set; } = "";
}

public class GrammarAnswer
{
    public int AnswerId { get; set; }
    public int GrammarId { get; set; }
    public string AnswerText { get; set; } = "";
}
