/*
 * Sends grading requests to the mini server's scoring endpoints and turns each reply into a result
 * with a status. Every Grade method builds a JSON body, resolves the base URL afresh, adds auth
 * and device headers, and sends under a 3-second timeout linked to the caller's token. HTTP
 * failures, null or malformed bodies, success=false replies and transport errors become Error
 * results; a server TIMEOUT error and the local timeout become Timeout results; other
 * cancellations, such as the caller's token, are rethrown.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Selmelin.WPF.Common.Services.Interfaces;
using Selmelin.WPF.Common.Services.Network;
using Selmelin.WPF.Common.Services.Security;
using Selmelin.Learning.Kit.Network;
using Selmelin.WPF.AppHost.Services.Network;
using Selmelin.WPF.CentralClient.Services.Security;

namespace Selmelin.WPF.Academy.Services.Network.Gpt
{
    // MiniServer 경유 GPT 호출 클라이언트
    public class MiniServerGptClient : IGptClient
    {
        // TCP 레벨 hang 방지용 클라이언트 타임아웃
        private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(3);

        /// <summary>
        /// Each request carries its own absolute URI, so this client's BaseAddress plays no part.
        /// </summary>
        private readonly HttpClient _http;
        /// <summary>
        /// Used only to read the current login token for each request.
        /// </summary>
        private readonly IApiService _apiService;
        /// <summary>
        /// Fallback source of the base URL when no stored mini server address exists.
        /// </summary>
        private readonly IConfiguration _config;

        public MiniServerGptClient(HttpClient http, IConfiguration config, IApiService apiService)
        {
            _http = http;
            _config = config;
            _apiService = apiService;
        }

        // MiniServerAddressStore를 매 호출마다 조회
        private Uri BuildRequestUri(string path)
        {
            // The stored address wins over the appsettings value; if both are null this throws
            // InvalidOperationException, which each Grade method's general catch turns into an
            // Error result carrying this message.
            var baseUrl = MiniServerAddressStore.Load()
                       ?? _config["MiniServerBaseUrl"]
                       ?? throw new InvalidOperationException("appsettings.json 에 'MiniServerBaseUrl' 키가 없습니다.");
            // Trailing slashes are trimmed, so a base ending in '/' joined with a path starting
            // '/' gives one slash, not two.
            return new Uri(baseUrl.TrimEnd('/') + path);
        }

        /// <summary>
        /// Grades several English-Korean chunk pairs in one call and expects exactly one score back
        /// per chunk.
        /// </summary>
        public async Task<GptGradeResult> GradeKoreanAsync(
            int? senno,
            IReadOnlyList<GptChunkInput> chunks,
            CancellationToken ct = default)
        {
            // Serialize is called without options, so the anonymous property names become the JSON
            // keys as written: senno, chunks, eng, kor.
            var payload = new
            {
                senno,
                chunks = chunks.Select(c => new { eng = c.Eng, kor = c.Kor }).ToArray()
            };
            using var content = new StringContent(
                JsonSerializer.Serialize(payload),
                Encoding.UTF8,
                "application/json");

            // The timeout starts counting here, so building the body is excluded but connecting,
            // sending and reading the reply all share the 3 seconds.
            using var timeoutCts = new CancellationTokenSource(RequestTimeout);
            // The linked token cancels on either the caller's token or the timeout; the catch
            // filters below tell which fired by checking timeoutCts.
            using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(ct, timeoutCts.Token);

            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Post, BuildRequestUri("/api/scoring/grade-korean"));
                request.Content = content;
                AttachAuthHeader(request);
                // Disposing the response when the try block exits releases it on every return
                // path.
                using var response = await _http.SendAsync(request, linkedCts.Token);

                // Non-2xx replies are reported by status code only and the body is not read, e.g.
                // a 503 gives ErrorMessage 'HTTP 503'.
                if (!response.IsSuccessStatusCode)
                {
                    return new GptGradeResult
                    {
                        Status = GptResultStatus.Error,
                        ErrorMessage = $"HTTP {(int)response.StatusCode}"
                    };
                }

                var body = await response.Content.ReadAsStringAsync(linkedCts.Token);
                // JsonOpts matches keys case-insensitively, so success, scores and error fill the
                // nested class; malformed JSON throws and lands in the general catch.
                var parsed = JsonSerializer.Deserialize<ApiResponse>(body, JsonOpts);

                // A body of literal JSON null deserializes to null.
                if (parsed is null)
                    return new GptGradeResult { Status = GptResultStatus.Error, ErrorMessage = "Null response" };

                // success 플래그 먼저 확인 — wnt-server가 HTTP 200 + 에러로 응답하기도 함
                if (!parsed.Success)
                {
                    // An error string of 'TIMEOUT' in any letter case maps to Timeout; any other
                    // error, including a missing one, maps to Error with an empty message when
                    // null.
                    var errorCode = string.Equals(parsed.Error, "TIMEOUT", StringComparison.OrdinalIgnoreCase)
                        ? GptResultStatus.Timeout
                        : GptResultStatus.Error;
                    return new GptGradeResult { Status = errorCode, ErrorMessage = parsed.Error ?? "" };
                }

                // A success reply without scores counts as zero scores, which fails the length
                // check unless no chunks were sent, in which case it is a Success with no scores.
                var scores = parsed.Scores ?? Array.Empty<int>();

                // E.g. three chunks sent and two scores back gives 'Length mismatch: expected 3,
                // got 2'.
                if (scores.Length != chunks.Count)
                    return new GptGradeResult
                    {
                        Status = GptResultStatus.Error,
                        ErrorMessage = $"Length mismatch: expected {chunks.Count}, got {scores.Length}"
                    };

                // Scores are passed through as received, with no range check.
                return new GptGradeResult { Status = GptResultStatus.Success, Scores = scores };
            }
            catch (OperationCanceledException) when (timeoutCts.IsCancellationRequested)
            {
                // Reached when the local timeout fired; if the caller's token was also cancelled,
                // this filter still matches first and the result is Timeout.
                return new GptGradeResult { Status = GptResultStatus.Timeout, ErrorMessage = "Client timeout" };
            }
            catch (OperationCanceledException)
            {
                // Any cancellation not caused by the local timeout propagates, so the caller sees
                // it as cancellation rather than as a result.
                throw;
            }
            catch (Exception ex)
            {
                // Any other failure, including network errors, malformed JSON and a missing base
                // URL, becomes an Error result with the exception's message.
                return new GptGradeResult { Status = GptResultStatus.Error, ErrorMessage = ex.Message };
            }
        }

        // ─── 영작 채점 ───────────────────────────────────────────────────

        public async Task<GptWritingGradeResult> GradeWritingAsync(
            int? sentenceId, GptWritingInput input, CancellationToken ct = default)
        {
            // C# PascalCase → 서버 WntGradingRequest 기대 필드명(snake_case)로 매핑
            var payload = new
            {
                sentenceId,
                eng_text = input.EngText,
                eng_text2 = input.EngText2,
                kor_text = input.KorText,
                student_answer = input.StudentAnswer
            };
            // Keys go out as written: sentenceId stays camelCase while the other fields are
            // snake_case.
            using var content = new StringContent(
                JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");

            // Each call builds its own timeout and linked source, so concurrent grading calls
            // never share a deadline.
            using var timeoutCts = new CancellationTokenSource(RequestTimeout);
            using var linkedCts  = CancellationTokenSource.CreateLinkedTokenSource(ct, timeoutCts.Token);

            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Post, BuildRequestUri("/api/scoring/grade-writing"));
                request.Content = content;
                AttachAuthHeader(request);
                using var response = await _http.SendAsync(request, linkedCts.Token);

                if (!response.IsSuccessStatusCode)
                    return new GptWritingGradeResult { Status = GptResultStatus.Error, ErrorMessage = $"HTTP {(int)response.StatusCode}" };

                var body   = await response.Content.ReadAsStringAsync(linkedCts.Token);
                // Success and error handling match the Korean path; only the single Score field is
                // read.
                var parsed = JsonSerializer.Deserialize<WritingApiResponse>(body, JsonOpts);

                if (parsed is null)
                    return new GptWritingGradeResult { Status = GptResultStatus.Error, ErrorMessage = "Null response" };

                if (!parsed.Success)
                {
                    var errorCode = string.Equals(parsed.Error, "TIMEOUT", StringComparison.OrdinalIgnoreCase)
                        ? GptResultStatus.Timeout : GptResultStatus.Error;
                    return new GptWritingGradeResult { Status = errorCode, ErrorMessage = parsed.Error ?? "" };
                }

                var score = parsed.Score;
                // Only 100 and 50 survive, so callers see only 0, 50 or 100; e.g. 75 or -1 becomes
                // 0.
                if (score != 100 && score != 50) score = 0;

                return new GptWritingGradeResult { Status = GptResultStatus.Success, Score = score };
            }
            catch (OperationCanceledException) when (timeoutCts.IsCancellationRequested)
            {
                return new GptWritingGradeResult { Status = GptResultStatus.Timeout, ErrorMessage = "Client timeout" };
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                return new GptWritingGradeResult { Status = GptResultStatus.Error, ErrorMessage = ex.Message };
            }
        }

        // ─── 문법 채점 ───────────────────────────────────────────────────

        public async Task<GptGrammarGradeResult> GradeGrammarAsync(
            int? itemId, GptGrammarInput input, CancellationToken ct = default)
        {
            // extra_answers is sent as an empty list rather than null when no extra answers are
            // given.
            var payload = new
            {
                item_id = itemId,
                direction = input.Direction,
                example = input.Example,
                main_answer = input.MainAnswer,
                extra_answers = input.ExtraAnswers ?? new List<string>(),
                student_answer = input.StudentAnswer
            };
            using var content = new StringContent(
                JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");

            using var timeoutCts = new CancellationTokenSource(RequestTimeout);
            using var linkedCts  = CancellationTokenSource.CreateLinkedTokenSource(ct, timeoutCts.Token);

            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Post, BuildRequestUri("/api/scoring/grade-grammar"));
                request.Content = content;
                AttachAuthHeader(request);
                using var response = await _http.SendAsync(request, linkedCts.Token);

                if (!response.IsSuccessStatusCode)
                    return new GptGrammarGradeResult { Status = GptResultStatus.Error, ErrorMessage = $"HTTP {(int)response.StatusCode}" };

                var body   = await response.Content.ReadAsStringAsync(linkedCts.Token);
                // The grammar reply has the same shape as the writing one; only how its Score is
                // judged differs.
                var parsed = JsonSerializer.Deserialize<GrammarApiResponse>(body, JsonOpts);

                if (parsed is null)
                    return new GptGrammarGradeResult { Status = GptResultStatus.Error, ErrorMessage = "Null response" };

                if (!parsed.Success)
                {
                    var errorCode = string.Equals(parsed.Error, "TIMEOUT", StringComparison.OrdinalIgnoreCase)
                        ? GptResultStatus.Timeout : GptResultStatus.Error;
                    return new GptGrammarGradeResult { Status = errorCode, ErrorMessage = parsed.Error ?? "" };
                }

                // Anything but exactly 100 counts as wrong, e.g. a reply of 50 becomes 0.
                var score = parsed.Score == 100 ? 100 : 0;
                return new GptGrammarGradeResult { Status = GptResultStatus.Success, Score = score };
            }
            catch (OperationCanceledException) when (timeoutCts.IsCancellationRequested)
            {
                return new GptGrammarGradeResult { Status = GptResultStatus.Timeout, ErrorMessage = "Client timeout" };
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                return new GptGrammarGradeResult { Status = GptResultStatus.Error, ErrorMessage = ex.Message };
            }
        }

        // ─── 단어뜻 채점 ─────────────────────────────────────────────────

        public async Task<GptWordMeaningGradeResult> GradeWordMeaningAsync(
            int? wordId, GptWordMeaningInput input, CancellationToken ct = default)
        {
            var payload = new
            {
                word_id = wordId,
                word = input.Word,
                answer_meaning = input.AnswerMeaning,
                student_answer = input.StudentAnswer
            };
            using var content = new StringContent(
                JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");

            using var timeoutCts = new CancellationTokenSource(RequestTimeout);
            using var linkedCts  = CancellationTokenSource.CreateLinkedTokenSource(ct, timeoutCts.Token);

            try
            {
                // The endpoint path is appended to the base URL resolved at call time, so a
                // changed stored address applies from the next request.
                using var request = new HttpRequestMessage(HttpMethod.Post, BuildRequestUri("/api/scoring/grade-word-meaning"));
                request.Content = content;
                AttachAuthHeader(request);
                using var response = await _http.SendAsync(request, linkedCts.Token);

                if (!response.IsSuccessStatusCode)
                    return new GptWordMeaningGradeResult { Status = GptResultStatus.Error, ErrorMessage = $"HTTP {(int)response.StatusCode}" };

                var body   = await response.Content.ReadAsStringAsync(linkedCts.Token);
                var parsed = JsonSerializer.Deserialize<WordMeaningApiResponse>(body, JsonOpts);

                if (parsed is null)
                    return new GptWordMeaningGradeResult { Status = GptResultStatus.Error, ErrorMessage = "Null response" };

                if (!parsed.Success)
                {
                    var errorCode = string.Equals(parsed.Error, "TIMEOUT", StringComparison.OrdinalIgnoreCase)
                        ? GptResultStatus.Timeout : GptResultStatus.Error;
                    return new GptWordMeaningGradeResult { Status = errorCode, ErrorMessage = parsed.Error ?? "" };
                }

                // Same all-or-nothing rule as grammar: only a score of 100 passes.
                var score = parsed.Score == 100 ? 100 : 0;
                return new GptWordMeaningGradeResult { Status = GptResultStatus.Success, Score = score };
            }
            catch (OperationCanceledException) when (timeoutCts.IsCancellationRequested)
            {
                return new GptWordMeaningGradeResult { Status = GptResultStatus.Timeout, ErrorMessage = "Client timeout" };
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                return new GptWordMeaningGradeResult { Status = GptResultStatus.Error, ErrorMessage = ex.Message };
            }
        }

        // ─── 영단어 철자 채점 ───────────────────────────────────────────

        public async Task<GptEnglishWordGradeResult> GradeEnglishWordAsync(
            long? wordId, string answer, string studentAnswer, CancellationToken ct = default)
        {
            // wordId is a long here, unlike the int ids of the other methods; the answer key is
            // sent as written.
            var payload = new
            {
                word_id = wordId,
                answer,
                student_answer = studentAnswer
            };
            using var content = new StringContent(
                JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");

            using var timeoutCts = new CancellationTokenSource(RequestTimeout);
            using var linkedCts  = CancellationTokenSource.CreateLinkedTokenSource(ct, timeoutCts.Token);

            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Post, BuildRequestUri("/api/scoring/grade-english-word"));
                request.Content = content;
                AttachAuthHeader(request);
                using var response = await _http.SendAsync(request, linkedCts.Token);

                if (!response.IsSuccessStatusCode)
                    return new GptEnglishWordGradeResult { Status = GptResultStatus.Error, ErrorMessage = $"HTTP {(int)response.StatusCode}" };

                var body   = await response.Content.ReadAsStringAsync(linkedCts.Token);
                // The reply is read with the word-meaning shape: success, one score and error.
                var parsed = JsonSerializer.Deserialize<WordMeaningApiResponse>(body, JsonOpts);

                if (parsed is null)
                    return new GptEnglishWordGradeResult { Status = GptResultStatus.Error, ErrorMessage = "Null response" };

                if (!parsed.Success)
                {
                    var errorCode = string.Equals(parsed.Error, "TIMEOUT", StringComparison.OrdinalIgnoreCase)
                        ? GptResultStatus.Timeout : GptResultStatus.Error;
                    return new GptEnglishWordGradeResult { Status = errorCode, ErrorMessage = parsed.Error ?? "" };
                }

                // Unlike the other single-score paths, partial scores are kept and only clamped,
                // e.g. 130 becomes 100 and -5 becomes 0.
                return new GptEnglishWordGradeResult { Status = GptResultStatus.Success, Score = Math.Clamp(parsed.Score, 0, 100) };
            }
            catch (OperationCanceledException) when (timeoutCts.IsCancellationRequested)
            {
                return new GptEnglishWordGradeResult { Status = GptResultStatus.Timeout, ErrorMessage = "Client timeout" };
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                return new GptEnglishWordGradeResult { Status = GptResultStatus.Error, ErrorMessage = ex.Message };
            }
        }

        // JWT 인증 헤더 + 코드 헤더 + 핑거프린트 헤더 부착
        private void AttachAuthHeader(HttpRequestMessage request)
        {
            // The token is read per request, so a login or logout between calls takes effect on
            // the next one; a blank token sends no Authorization header.
            var token = _apiService.GetAuthToken();
            if (!string.IsNullOrWhiteSpace(token))
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            // App type and device fingerprint headers go on every request; the code header is
            // added only when a non-blank code is saved for 'academy'.
            request.Headers.Add("X-Selmelin-AppType", "academy");
            request.Headers.Add("X-Selmelin-Fp", DeviceFingerprint.Get());
            // The saved activation is loaded on each request; a missing record or code skips the
            // header.
            var savedCode = ActivationStore.Load("academy")?.Code;
            if (!string.IsNullOrWhiteSpace(savedCode))
                request.Headers.Add("X-Selmelin-Code", savedCode);
        }

        /// <summary>
        /// Used only for reading replies; outgoing bodies are serialized without options.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOpts = new()
        {
            PropertyNameCaseInsensitive = true,
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase
        };

        /// <summary>
        /// Korean reply shape; a missing field keeps its default, so a reply without success reads
        /// as a failure.
        /// </summary>
        private class ApiResponse
        {
            public bool Success { get; set; }
            public int[]? Scores { get; set; }
            public string? Error { get; set; }
        }

        /// <summary>
        /// Like the grammar and word-meaning shapes below, a missing score deserializes to 0, and
        /// each single-score path then reports 0.
        /// </summary>
        private class WritingApiResponse
        {
            public bool Success { get; set; }
            public int Score { get; set; }
            public string? Error { get; set; }
        }

        private class GrammarApiResponse
        {
            public bool Success { get; set; }
            public int Score { get; set; }
            public string? Error { get; set; }
        }

        private class WordMeaningApiResponse
        {
            public bool Success { get; set; }
            public int Score { get; set; }
            public string? Error { get; set; }
        }
    }
}
