/*
 * Wraps the library, mock-test and translation-scoring endpoints of IApiService as typed calls
 * that never throw. Every read goes through GetAsync and every grading post goes through
 * PostGradeAsync. Both turn an error status or a caught exception into null after writing a
 * warning to AppLog, and grading also returns null when the reply lacks Success. A caller sees the
 * same null for "unreachable" and "refused", so it must check before use.
 */
using System.Net.Http;
using System.Text.Json;
using Selmelin.WPF.Common.Models.Content.Library;
using Selmelin.WPF.Common.Models.Content.Mocktest;
using Selmelin.WPF.Common.Services.System;

namespace Selmelin.WPF.Common.Services.Network.ApiClients;

/// <summary>도서관 서고 API.</summary>
public sealed class LibraryShelfClient
{
    readonly IApiService _api;
    /// <summary>
    /// Shared by every call in this class; matching ignores case, so JSON names that differ from
    /// the properties only in letter case still bind.
    /// </summary>
    static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };

    public LibraryShelfClient(IApiService api) => _api = api;

    public Task<LibraryShelfList?> GetShelfAsync() =>
        GetAsync<LibraryShelfList>("api/library/shelf");

    public Task<LibraryBookPackage?> GetBookAsync(int bookId) =>
        GetAsync<LibraryBookPackage>($"api/library/book/{bookId}");

    /// <summary>학생 한 명이 도서관에서 친 것.</summary>
    public Task<LibraryStudentRecords?> GetLibraryRecordsAsync(int studentId) =>
        GetAsync<LibraryStudentRecords>($"api/libraryresult/records/{studentId}");

    /// <summary>
    /// levelNo goes in the query string, not the path, and the list comes back whole or as null.
    /// </summary>
    public Task<List<MocktestDayRecord>?> GetMockRecordsAsync(int studentId, int levelNo) =>
        GetAsync<List<MocktestDayRecord>>($"api/mocktestresult/records/{studentId}?levelNo={levelNo}");

    /// <summary>
    /// The three grading methods differ only in the endpoint; body, checks and null-on-failure come
    /// from PostGradeAsync.
    /// </summary>
    public Task<LibraryTranslationGrade?> GradeTranslationAsync(
        long sentenceId, IReadOnlyList<int> cuts, IReadOnlyList<string> answers) =>
        PostGradeAsync("api/scoring/library-translation", sentenceId, cuts, answers);

    /// <summary>모의테스트의 해석 확인 체크.</summary>
    public Task<LibraryTranslationGrade?> GradeMockTranslationAsync(
        long sentenceId, IReadOnlyList<int> cuts, IReadOnlyList<string> answers) =>
        PostGradeAsync("api/scoring/mocktest-translation", sentenceId, cuts, answers);

    /// <summary>독해의 해석 확인 체크.</summary>
    public Task<LibraryTranslationGrade?> GradeReadingTranslationAsync(
        long sentenceId, IReadOnlyList<int> cuts, IReadOnlyList<string> answers) =>
        PostGradeAsync("api/scoring/reading-translation", sentenceId, cuts, answers);

    async Task<LibraryTranslationGrade?> PostGradeAsync(
        string endpoint, long sentenceId, IReadOnlyList<int> cuts, IReadOnlyList<string> answers)
    {
        try
        {
            // The anonymous object's member names become the request's field names, so renaming
            // sentence_id, cuts or answers changes what the server receives.
            using var res = await _api.PostRawAsync(endpoint,
                new { sentence_id = sentenceId, cuts, answers });
            if (!res.IsSuccessStatusCode)
            {
                AppLog.Warn($"[Library] POST {endpoint} — HTTP {(int)res.StatusCode}");
                return null;
            }
            var got = JsonSerializer.Deserialize<LibraryTranslationGrade>(
                await res.Content.ReadAsStringAsync(), JsonOpts);
            // A body of literal JSON null also lands here; then got?.Error is null and the log
            // shows empty parentheses.
            if (got is null || !got.Success)
            {
                AppLog.Warn($"[Library] POST {endpoint} — 채점 못 함 ({got?.Error})");
                return null;
            }
            return got;
        }
        catch (Exception ex)
        {
            AppLog.Warn($"[Library] POST {endpoint} 실패", ex);
            return null;
        }
    }

    /// <summary>
    /// The class constraint lets null stand for every failure, whether status, transport or
    /// parsing.
    /// </summary>
    async Task<T?> GetAsync<T>(string endpoint) where T : class
    {
        try
        {
            using var res = await _api.GetRawAsync(endpoint);
            if (!res.IsSuccessStatusCode)
            {
                AppLog.Warn($"[Library] GET {endpoint} — HTTP {(int)res.StatusCode}");
                return null;
            }
            // Malformed JSON throws JsonException, which the catch below turns into a warning and
            // null.
            return JsonSerializer.Deserialize<T>(await res.Content.ReadAsStringAsync(), JsonOpts);
        }
        catch (Exception ex)
        {
            AppLog.Warn($"[Library] GET {endpoint} 실패", ex);
            return null;
        }
    }
}

/// <summary>해석 채점 응답.</summary>
/// <remarks>요청이 받아들여졌는지는 Success가, 답이 맞았는지는 SentenceScore·Groups가 말한다.</remarks>
public sealed class LibraryTranslationGrade
{
    public bool Success { get; set; }
    /// <summary>
    /// Starts empty, so a reply that omits the field leaves an empty string rather than null.
    /// </summary>
    public string Error { get; set; } = "";
    public int SentenceScore { get; set; }
    public bool SameCuts { get; set; }
    public List<LibraryTranslationGroup> Groups { get; set; } = new();
}

public sealed class LibraryTranslationGroup
{
    public int ChunkFrom { get; set; }
    public int ChunkTo { get; set; }
    public int Score { get; set; }
    public string Eng { get; set; } = "";
    public string Mine { get; set; } = "";
    public string Answer { get; set; } = "";
    public string Source { get; set; } = "";
}
