/*
 * Holds one grammar card. Its word timings, blank positions and blank choices are stored as JSON
 * strings, and the three getters parse them on demand. When the text is blank, the JSON is
 * malformed or the JSON is a literal null, each getter returns an empty array instead of null.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Selmelin.WPF.Common.Models.Content.Reading;

public class ReadingGrammarCard
{
    public int CardId { get; set; }
    public int UnitId { get; set; }
    public string CardText { get; set; } = "";
    public string? AudioUrl { get; set; }
    public string WordTimingJson { get; set; } = "[]";
    public string BlankWordIndicesJson { get; set; } = "[]";
    public string BlankChoicesJson { get; set; } = "[]";
    public int IsActive { get; set; } = 1;
    public string CreatedDt { get; set; } = "";

    public ReadingGrammarCardWordTiming[] GetWordTimings()
    {
        if (string.IsNullOrWhiteSpace(WordTimingJson)) return [];
        try
        {
            // The snake-case policy maps a key such as start_ms onto StartMs and idx onto Idx.
            // Case-insensitive matching also accepts START_MS.
            var opt = new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true,
                PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower
            };
            return JsonSerializer.Deserialize<ReadingGrammarCardWordTiming[]>(WordTimingJson, opt) ?? [];
        }
        catch (JsonException) { return []; }
    }

    public int[] GetBlankWordIndices()
    {
        if (string.IsNullOrWhiteSpace(BlankWordIndicesJson)) return [];
        try
        {
            // Uses default options, so the JSON must be a flat number array such as [2,5]. A
            // quoted element like "2" fails the parse and yields an empty array.
            return JsonSerializer.Deserialize<int[]>(BlankWordIndicesJson) ?? [];
        }
        catch (JsonException) { return []; }
    }

    public string[][] GetBlankChoices()
    {
        if (string.IsNullOrWhiteSpace(BlankChoicesJson)) return [];
        try
        {
            // Expects an array of string arrays, for example [["is","are"],["a","an"]].
            return JsonSerializer.Deserialize<string[][]>(BlankChoicesJson) ?? [];
        }
        catch (JsonException) { return []; }
    }
}
