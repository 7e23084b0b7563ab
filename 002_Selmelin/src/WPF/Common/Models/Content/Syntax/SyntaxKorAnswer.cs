/*
 * Holds one Korean input recorded for a chunk index of a sentence.
 */
namespace Selmelin.WPF.Common.Models.Content.Syntax;

public class SyntaxKorAnswer
{
    public int Seq { get; set; }
    public int SentenceId { get; set; }
    public int ChunkIdx { get; set; }
    public string KorInput { get; set; } = "";
    public string CreatedDt { get; set; } = "";
}
