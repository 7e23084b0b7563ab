/*
 * Stores answers that grading has accepted, so they can be looked up again: Korean interpretations
 * per chunk, English writing answers, grammar answers and word-meaning synonyms. Each kind has a
 * read method keyed by course, unit and item (or by word and meaning) and an insert method. Reads
 * return rows in learned_id order. Inserts record the source of the answer and, where given, the
 * student and academy ids.
 */
using Dapper;

namespace Selmelin.WPF.Common.Services.Database;

/// <summary>채점기가 배운 답 — 한국어 해석 청크, 영작, 문법, 단어 뜻 동의어.</summary>
public partial class LearnedDatabaseService
{
    /// <summary>
    /// Row shape for one learned Korean answer: the chunk it belongs to, the text and its score.
    /// </summary>
    public class LearnedKorEntry
    {
        public int ChunkIdx { get; set; }
        public string KorInput { get; set; } = "";
        public int Score { get; set; }
    }

    /// <summary>
    /// Row shape for a learned English writing answer and its score.
    /// </summary>
    public class LearnedWritingEntry
    {
        public string EngInput { get; set; } = "";
        public int Score { get; set; }
    }

    /// <summary>
    /// Row shape for a learned grammar answer, with the direction and example it was graded
    /// against.
    /// </summary>
    public class LearnedGrammarEntry
    {
        public string Direction { get; set; } = "";
        public string Example { get; set; } = "";
        public string AnswerInput { get; set; } = "";
        public int Score { get; set; }
    }

    /// <summary>
    /// One accepted synonym for a word's main meaning.
    /// </summary>
    public class LearnedWordSynonym
    {
        public string SynMeaning { get; set; } = "";
    }

    public async Task<List<LearnedKorEntry>> GetCachedAnswersAsync(int courseId, int unitId, int sentenceId, string listType)
    {
        await using var conn = await OpenAsync();
        // listType is part of the key, so answers stored under one list type are not returned for
        // another.
        var rows = await conn.QueryAsync<LearnedKorEntry>(
            @"SELECT chunk_idx AS ChunkIdx, kor_input AS KorInput, score AS Score FROM LEARNED_KOR_ANSWER
              WHERE course_id = @courseId AND unit_id = @unitId AND sentence_id = @sentenceId AND list_type = @listType
              ORDER BY learned_id",
            new { courseId, unitId, sentenceId, listType });
        return rows.ToList();
    }

    public async Task InsertLearnedAsync(int courseId, int unitId, int sentenceId, int chunkIdx,
        string korInput, int score, string listType, string source, int? studentId, int? academyId)
    {
        await using var conn = await OpenAsync();
        // Each call adds one row, and null studentId or academyId values are stored as NULL.
        await conn.ExecuteAsync(
            @"INSERT INTO LEARNED_KOR_ANSWER (course_id, unit_id, sentence_id, chunk_idx, kor_input, score, list_type, source, student_id, academy_id)
              VALUES (@courseId, @unitId, @sentenceId, @chunkIdx, @korInput, @score, @listType, @source, @studentId, @academyId)",
            new { courseId, unitId, sentenceId, chunkIdx, korInput, score, listType, source, studentId, academyId });
    }

    public async Task<List<LearnedWritingEntry>> GetCachedWritingAnswersAsync(int courseId, int unitId, int sentenceId)
    {
        await using var conn = await OpenAsync();
        // Keyed by course, unit and sentence only. There is no chunk or list type here.
        var rows = await conn.QueryAsync<LearnedWritingEntry>(
            @"SELECT eng_input AS EngInput, score AS Score FROM LEARNED_WRITING_ANSWER
              WHERE course_id = @courseId AND unit_id = @unitId AND sentence_id = @sentenceId
              ORDER BY learned_id",
            new { courseId, unitId, sentenceId });
        return rows.ToList();
    }

    public async Task InsertWritingLearnedAsync(int courseId, int unitId, int sentenceId,
        string engInput, int score, string source, int? studentId, int? academyId)
    {
        await using var conn = await OpenAsync();
        await conn.ExecuteAsync(
            @"INSERT INTO LEARNED_WRITING_ANSWER (course_id, unit_id, sentence_id, eng_input, score, source, student_id, academy_id)
              VALUES (@courseId, @unitId, @sentenceId, @engInput, @score, @source, @studentId, @academyId)",
            new { courseId, unitId, sentenceId, engInput, score, source, studentId, academyId });
    }

    /// <summary>
    /// itemId identifies the grammar question, and all stored directions and examples for it are
    /// returned.
    /// </summary>
    public async Task<List<LearnedGrammarEntry>> GetCachedGrammarAnswersAsync(int courseId, int unitId, int itemId)
    {
        await using var conn = await OpenAsync();
        var rows = await conn.QueryAsync<LearnedGrammarEntry>(
            @"SELECT direction AS Direction, example AS Example, answer_input AS AnswerInput, score AS Score
              FROM LEARNED_GRAMMAR_ANSWER
              WHERE course_id = @courseId AND unit_id = @unitId AND item_id = @itemId
              ORDER BY learned_id",
            new { courseId, unitId, itemId });
        return rows.ToList();
    }

    public async Task InsertGrammarLearnedAsync(int courseId, int unitId, int itemId, string direction, string example,
        string answerInput, int score, string source, int? studentId, int? academyId)
    {
        await using var conn = await OpenAsync();
        await conn.ExecuteAsync(
            @"INSERT INTO LEARNED_GRAMMAR_ANSWER (course_id, unit_id, item_id, direction, example, answer_input, score, source, student_id, academy_id)
              VALUES (@courseId, @unitId, @itemId, @direction, @example, @answerInput, @score, @source, @studentId, @academyId)",
            new { courseId, unitId, itemId, direction, example, answerInput, score, source, studentId, academyId });
    }

    public async Task<List<LearnedWordSynonym>> GetCachedWordSynonymsAsync(int wordId, string mainMeaning)
    {
        await using var conn = await OpenAsync();
        // The meaning must match main_meaning exactly, since the text is compared as stored.
        var rows = await conn.QueryAsync<LearnedWordSynonym>(
            @"SELECT syn_meaning AS SynMeaning FROM LEARNED_WORD_SYNONYM
              WHERE word_id = @wordId AND main_meaning = @mainMeaning ORDER BY learned_id",
            new { wordId, mainMeaning });
        return rows.ToList();
    }

    public async Task InsertWordSynonymAsync(int wordId, string mainMeaning, string synMeaning, string source)
    {
        await using var conn = await OpenAsync();
        // The synonym is stored against the word id and the exact main-meaning text used for
        // lookup.
        await conn.ExecuteAsync(
            @"INSERT INTO LEARNED_WORD_SYNONYM (word_id, main_meaning, syn_meaning, source)
              VALUES (@wordId, @mainMeaning, @synMeaning, @source)",
            new { wordId, mainMeaning, synMeaning, source });
    }
}
