/*
 * Sends one student answer at a time to the server for grading of word, grammar or reading items,
 * and turns the reply into a small result object. Each of the three methods builds an anonymous
 * request body and posts it through the shared IApiService. On a success status, it reads the
 * reply as a string and deserializes it with case-insensitive property matching. A non-success
 * status or any exception is logged as a warning with the item id and the answer, and is reported
 * to the caller as null. Callers must therefore treat null as "not graded" rather than as a wrong
 * answer.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Selmelin.WPF.Common.Services.Network;

namespace Selmelin.Learning.LevelTest.Services;

/// <summary>
/// 레벨테스트 전용 채점 API 호출 — 단어·문법·독해.
/// </summary>
public class LevelTestApiClient
{
    /// <summary>
    /// Case-insensitive matching lets server fields such as success or score fill the Success and
    /// Score properties regardless of letter case; all three response types share these options.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };

    private readonly IApiService _api;
    /// <summary>
    /// The logger is optional; every log call uses ?. so the client works without a logger and
    /// simply stays silent.
    /// </summary>
    private readonly ILogger<LevelTestApiClient>? _logger;

    public LevelTestApiClient(IApiService api, ILogger<LevelTestApiClient>? logger = null)
    {
        _api = api;
        _logger = logger;
    }

    /// <summary>단어 — 서버 채점. 실패 시 null.</summary>
    public async Task<GradeWordResponse?> GradeWordAsync(
        int wordId,
        string englishWord,
        string primaryMeaning,
        string studentAnswer,
        IReadOnlyList<string>? allowedMeanings = null)
    {
        try
        {
            // This body mixes snake_case names with the bare member name wordId, and its names
            // differ from the grammar and reading bodies, so each body must keep the field names
            // its own endpoint expects. A null list of allowed meanings is sent as an empty array,
            // so the field is never null.
            var body = new
            {
                wordId,
                english_word = englishWord,
                primary_meaning = primaryMeaning,
                student_answer = studentAnswer,
                allowed_meanings = allowedMeanings ?? Array.Empty<string>(),
            };

            using HttpResponseMessage response = await _api.PostRawAsync(
                "/api/level-test/grade-word",
                body);

            // Any non-2xx status, for example 500, ends here with null and without reading the
            // body; the using declaration still disposes the response.
            if (!response.IsSuccessStatusCode)
            {
                _logger?.LogWarning(
                    "[LevelTestApiClient] grade-word HTTP {Status} wordId={WordId} answer={Answer}",
                    (int)response.StatusCode,
                    wordId,
                    studentAnswer);
                return null;
            }

            string json = await response.Content.ReadAsStringAsync();
            // Deserialize returns null if the reply is the JSON literal null, and malformed JSON
            // throws and is turned into null by the catch below.
            return JsonSerializer.Deserialize<GradeWordResponse>(json, JsonOpts);
        }
        catch (Exception ex)
        {
            // The catch covers anything thrown by the post, the read or the parse, so a grading
            // failure surfaces only as a null result.
            _logger?.LogWarning(
                ex,
                "[LevelTestApiClient] grade-word error wordId={WordId} answer={Answer}",
                wordId,
                studentAnswer);
            return null;
        }
    }

    /// <summary>문법 — 서버 채점. 실패 시 null.</summary>
    public async Task<GradeGrammarResponse?> GradeGrammarAsync(
        int grammarId,
        string questionType,
        string direction,
        string questionText,
        string primaryAnswer,
        string studentAnswer,
        IReadOnlyList<string>? allowedAnswers = null)
    {
        try
        {
            // Unlike the word body, these fields use the C# member names as written;
            // allowedAnswers falls back to an empty array in the same way.
            var body = new
            {
                grammarId,
                questionType,
                direction,
                questionText,
                primaryAnswer,
                studentAnswer,
                allowedAnswers = allowedAnswers ?? Array.Empty<string>(),
            };

            using HttpResponseMessage response = await _api.PostRawAsync(
                "/api/level-test/grade-grammar",
                body);

            if (!response.IsSuccessStatusCode)
            {
                _logger?.LogWarning(
                    "[LevelTestApiClient] grade-grammar HTTP {Status} grammarId={GrammarId} type={Type} answer={Answer}",
                    (int)response.StatusCode,
                    grammarId,
                    questionType,
                    studentAnswer);
                return null;
            }

            string json = await response.Content.ReadAsStringAsync();
            return JsonSerializer.Deserialize<GradeGrammarResponse>(json, JsonOpts);
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(
                ex,
                "[LevelTestApiClient] grade-grammar error grammarId={GrammarId} type={Type} answer={Answer}",
                grammarId,
                questionType,
                studentAnswer);
            return null;
        }
    }

    /// <summary>독해 — 한글 해석을 서버 채점. 실패 시 null.</summary>
    public async Task<GradeReadingResponse?> GradeReadingAsync(
        int readingId,
        string sentence,
        string primaryTranslation,
        string studentAnswer)
    {
        try
        {
            // Reading grading has no list of alternative answers; only the primary translation is
            // sent alongside the student's text.
            var body = new
            {
                readingId,
                sentence,
                primaryTranslation,
                studentAnswer,
            };

            using HttpResponseMessage response = await _api.PostRawAsync(
                "/api/level-test/grade-reading",
                body);

            if (!response.IsSuccessStatusCode)
            {
                _logger?.LogWarning(
                    "[LevelTestApiClient] grade-reading HTTP {Status} readingId={ReadingId} answer={Answer}",
                    (int)response.StatusCode,
                    readingId,
                    studentAnswer);
                return null;
            }

            string json = await response.Content.ReadAsStringAsync();
            return JsonSerializer.Deserialize<GradeReadingResponse>(json, JsonOpts);
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(
                ex,
                "[LevelTestApiClient] grade-reading error readingId={ReadingId} answer={Answer}",
                readingId,
                studentAnswer);
            return null;
        }
    }

    /// <summary>
    /// The three response types have the same shape; a field missing from the reply leaves Success
    /// false, Score 0 and Error empty.
    /// </summary>
    public class GradeWordResponse
    {
        public bool Success { get; set; }
        public int Score { get; set; }
        public string Error { get; set; } = string.Empty;
    }

    public class GradeGrammarResponse
    {
        public bool Success { get; set; }
        public int Score { get; set; }
        public string Error { get; set; } = string.Empty;
    }

    public class GradeReadingResponse
    {
        public bool Success { get; set; }
        public int Score { get; set; }
        public string Error { get; set; } = string.Empty;
    }

}
