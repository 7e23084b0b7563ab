/*
 * Holds one helper message for a syntax course, tagged with a message type. The message can be
 * narrowed to a unit, sentence, chunk index, chunk code or student input.
 */
namespace Selmelin.WPF.Common.Models.Content.Syntax;

public class SyntaxHelper
{
    public int HelperId { get; set; }
    public int CourseId { get; set; }
    public int? UnitId { get; set; }
    public int? SentenceId { get; set; }
    public int? ChunkIdx { get; set; }
    public string? ChunkCode { get; set; }
    public string? StudentInput { get; set; }
    public string MessageType { get; set; } = "";
    public string MessageText { get; set; } = "";
    public int IsActive { get; set; } = 1;
    public string CreatedDt { get; set; } = "";
}
