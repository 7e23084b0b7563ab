/*
 * Holds one syntax sentence with its usage type, tag code and several kind fields. On request it
 * splits its slash-separated chunk strings into arrays.
 */
namespace Selmelin.WPF.Common.Models.Content.Syntax;

public class SyntaxSentence
{
    public int SentenceId { get; set; }
    public int UnitId { get; set; }
    public int QueNo { get; set; }
    public string UsageType { get; set; } = "";
    public string TagCode { get; set; } = "";
    public string EngText { get; set; } = "";
    public string EngChunk { get; set; } = "";  // "we / have left"
    public string KorText { get; set; } = "";
    public string KorChunk { get; set; } = "";  // "우리가 / 떠났습니다"
    public string SyntaxChunk { get; set; } = "";
    public string ScKind { get; set; } = "";
    public string MKind { get; set; } = "";
    public string SKind { get; set; } = "";
    public string VKind { get; set; } = "";
    public string MAsk { get; set; } = "";
    public string[] GetEngChunks() => SplitChunks(EngChunk);
    public string[] GetKorChunks() => SplitChunks(KorChunk);
    public string[] GetSyntaxChunks() => SplitChunks(SyntaxChunk);
    /// <summary>
    /// Trimming runs before the length filter, so a piece of only spaces, as in "a /  / b", is
    /// dropped. The three arrays are split independently, so their lengths match only when the
    /// source strings have equal piece counts.
    /// </summary>
    private static string[] SplitChunks(string text)
        => string.IsNullOrWhiteSpace(text)
            ? Array.Empty<string>()
            : text.Split('/', StringSplitOptions.RemoveEmptyEntries)
                  .Select(c => c.Trim())
                  .Where(c => c.Length > 0)
                  .ToArray();
    public int IsActive { get; set; } = 1;
    public string CreatedDt { get; set; } = "";
}
