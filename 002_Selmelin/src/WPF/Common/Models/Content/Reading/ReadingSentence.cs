/*
 * Holds one sentence of a reading unit. Its English, Korean and syntax chunks and the WordPlus
 * list are stored as JSON string arrays, and the Get methods turn them into arrays through one
 * shared parser.
 */
using System.Text.Json;

namespace Selmelin.WPF.Common.Models.Content.Reading;

public class ReadingSentence
{
    public int SentenceId { get; set; }
    public int UnitId { get; set; }
    public int QueNo { get; set; }
    public string EngText { get; set; } = "";
    public string EngChunk { get; set; } = "";  // JSON array
    public string KorText { get; set; } = "";
    public string KorChunk { get; set; } = "";  // JSON array
    public string SyntaxChunk { get; set; } = "";
    public double? AudioStart { get; set; }
    public double? AudioEnd { get; set; }
    public string? WordPlus { get; set; }
    public int IsActive { get; set; } = 1;
    public string CreatedDt { get; set; } = "";

    public string[] GetEngChunks() => DeserializeArray(EngChunk);
    public string[] GetKorChunks() => DeserializeArray(KorChunk);
    public string[] GetSyntaxChunks() => DeserializeArray(SyntaxChunk);
    public string[] GetWordPlus() => DeserializeArray(WordPlus);

    /// <summary>
    /// Null or blank text, malformed JSON and a JSON null all give an empty array. For example,
    /// ["I","like"] gives two chunks.
    /// </summary>
    private static string[] DeserializeArray(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return Array.Empty<string>();
        try { return JsonSerializer.Deserialize<string[]>(json) ?? Array.Empty<string>(); }
        catch (JsonException) { return Array.Empty<string>(); }
    }
}
