/*
 * Reads the two speech alias tables into per-word lookup maps: each query opens its own
 * connection, fetches word-id and text pairs in learned_id order, and groups them so each word id
 * maps to its aliases in that order.
 */
using Dapper;

namespace Selmelin.WPF.Common.Services.Database;

/// <summary>단어 발음 별칭 — 인식된 글 별칭과 음소열 별칭(LEARNED_WORD_SPEECH_*).</summary>
public partial class LearnedDatabaseService
{
    public async Task<Dictionary<long, List<string>>> GetWordSpeechSynMapAsync()
    {
        await using var conn = await OpenAsync();
        var rows = await conn.QueryAsync<(long WordId, string Text)>(
            "SELECT word_id, syn_text FROM LEARNED_WORD_SPEECH_SYN ORDER BY learned_id");
        return rows.GroupBy(r => r.WordId).ToDictionary(g => g.Key, g => g.Select(r => r.Text).ToList());
    }

    /// <summary>
    /// Only rows for the given recognizer version are read, so an unknown version yields an empty
    /// map.
    /// </summary>
    public async Task<Dictionary<long, List<string>>> GetWordSpeechPhonemeMapAsync(string recognizerVersion)
    {
        await using var conn = await OpenAsync();
        var rows = await conn.QueryAsync<(long WordId, string Phoneme)>(
            @"SELECT word_id, phoneme_seq FROM LEARNED_WORD_SPEECH_PHONEME
               WHERE recognizer_version = @recognizerVersion ORDER BY learned_id",
            new { recognizerVersion });
        return rows.GroupBy(r => r.WordId).ToDictionary(g => g.Key, g => g.Select(r => r.Phoneme).ToList());
    }
}
