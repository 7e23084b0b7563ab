/*
 * Sends level-test answers for word, grammar and reading items to the server for grading and
 * returns the parsed score. Each method builds a JSON body from its arguments, posts it through
 * IApiService, and deserializes the reply with the shared case-insensitive JsonOpts. No failure
 * reaches the caller as an exception: a non-success status or any thrown error is logged as a
 * warning and returned as null, so null means "not graded".
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Selmelin.WPF.Common.Services.Network;

namespace Selmelin.WPF.Academy.Services.Network.ApiClients;

/// <summary>
/// 레벨테스트 단어뜻 채점 API 클라이언트.
/// 서버: POST /api/level-test/grade-word
/// </summary>
public class LevelTestApiClient
{
    private readonly IApiService _api;
    /// <summary>
    /// Optional: when null, the null-conditional calls skip all logging, and failures still return
    /// null.
    /// </summary>
    private readonly ILogger<LevelTestApiClient>? _logger;

    public LevelTestApiClient(IApiService api, ILogger<LevelTestApiClient>? logger = null)
    {
        _api = api;
        _logger = logger;
    }

    public async Task<GradeWordResponse?> GradeWordAsync(
        int wordId,
        string englishWord,
        string primaryMeaning,
        string studentAnswer)
    {
        try
        {
            // The anonymous object's property names become the body's field names, so renaming a
            // parameter changes the request the server receives.
            var body = new
            {
                wordId,
                englishWord,
                primaryMeaning,
                studentAnswer
            };

            using var response = await _api.PostRawAsync("/api/level-test/grade-word", body);
            // A non-2xx status does not throw, so it is checked here and reported as null, the
            // same as a network error.
            if (!response.IsSuccessStatusCode)
            {
                _logger?.LogWarning("[LevelTestApiClient] grade-word HTTP {Status} wordId={WordId} answer={Answer}",
                    (int)response.StatusCode, wordId, studentAnswer);
                return null;
            }

            var json = await response.Content.ReadAsStringAsync();
            // Fields missing from the JSON keep their defaults (false, 0, empty Error), so a reply
            // of {"score":80} yields Success=false and Score=80; the JSON literal null returns
            // null.
            return JsonSerializer.Deserialize<GradeWordResponse>(json, JsonOpts);
        }
        catch (Exception ex)
        {
            // Network errors, timeouts and malformed JSON all end here, so callers cannot tell
            // them apart; only the log records the cause.
            _logger?.LogWarning(ex, "[LevelTestApiClient] grade-word error wordId={WordId} answer={Answer}",
                wordId, studentAnswer);
            return null;
        }
    }

    /// <summary>
    /// 레벨테스트 문법 채점.
    /// </summary>
    public async Task<GradeGrammarResponse?> GradeGrammarAsync(
        int grammarId,
        string questionType,
        string direction,
        string questionText,
        string primaryAnswer,
        string studentAnswer)
    {
        try
        {
            var body = new
            {
                grammarId,
                questionType,
                direction,
                questionText,
                primaryAnswer,
                studentAnswer
            };

            // Same request and response pattern as GradeWordAsync.
            using var response = await _api.PostRawAsync("/api/level-test/grade-grammar", body);
            if (!response.IsSuccessStatusCode)
            {
                _logger?.LogWarning("[LevelTestApiClient] grade-grammar HTTP {Status} grammarId={GrammarId} type={Type} answer={Answer}",
                    (int)response.StatusCode, grammarId, questionType, studentAnswer);
                return null;
            }

            var json = await response.Content.ReadAsStringAsync();
            return JsonSerializer.Deserialize<GradeGrammarResponse>(json, JsonOpts);
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "[LevelTestApiClient] grade-grammar error grammarId={GrammarId} type={Type} answer={Answer}",
                grammarId, questionType, studentAnswer);
            return null;
        }
    }

    /// <summary>
    /// 레벨테스트 리딩(해석형) 채점.
    /// </summary>
    public async Task<GradeReadingResponse?> GradeReadingAsync(
        int readingId,
        string sentence,
        string primaryTranslation,
        string studentAnswer)
    {
        try
        {
            var body = new
            {
                readingId,
                sentence,
                primaryTranslation,
                studentAnswer
            };

            using var response = await _api.PostRawAsync("/api/level-test/grade-reading", body);
            if (!response.IsSuccessStatusCode)
            {
                _logger?.LogWarning("[LevelTestApiClient] grade-reading HTTP {Status} readingId={ReadingId} answer={Answer}",
                    (int)response.StatusCode, readingId, studentAnswer);
                return null;
            }

            var json = await response.Content.ReadAsStringAsync();
            return JsonSerializer.Deserialize<GradeReadingResponse>(json, JsonOpts);
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "[LevelTestApiClient] grade-reading error readingId={ReadingId} answer={Answer}",
                readingId, studentAnswer);
            return null;
        }
    }

    /// <summary>
    /// Case-insensitive matching lets camelCase fields such as "success" bind to these PascalCase
    /// properties.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// The three response types have the same shape but are separate types.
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
