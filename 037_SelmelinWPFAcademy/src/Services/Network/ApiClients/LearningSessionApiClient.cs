using System.Text.Json;
using Microsoft.Extensions.Logging;
using Selmelin.WPF.Common.Services.Network;

namespace Selmelin.WPF.Academy.Services.Network.ApiClients;

/// <summary>
/// Academy(학생용 앱)에서 호출하는 학습 세션 API 클라이언트.
/// 서버 엔드포인트: /api/learning-session/start, /api/learning-session/{id}/end
/// 
/// 실패해도 학습 흐름은 막지 않음 (best-effort, WARN 로그).
/// </summary>
public class LearningSessionApiClient
{
    private readonly IApiService _api;
    private readonly ILogger<LearningSessionApiClient>? _logger;

    public LearningSessionApiClient(IApiService api, ILogger<LearningSessionApiClient>? logger = null)
    {
        _api = api;
        _logger = logger;
    }

    /// <summary>
    /// 단위프로그램 진입 시 세션 생성.
    /// 성공 시 sessionId 반환, 실패 시 0 반환.
    /// </summary>
    public async Task<long> StartAsync(
        string academyCode,
        int studentId,
        string moduleName)
    {
        // Every failure path returns 0 rather than throwing, so starting a session never
        // interrupts learning.
        try
        {
            var body = new
            {
                academyCode,
                studentId,
                moduleName
            };

            using var response = await _api.PostRawAsync("/api/learning-session/start", body);
            if (!response.IsSuccessStatusCode)
            {
                _logger?.LogWarning(
                    "[LearningSessionClient] start failed — HTTP {Status} student={StudentId} module={Module}",
                    (int)response.StatusCode, studentId, moduleName);
                return 0;
            }

            var json = await response.Content.ReadAsStringAsync();
            var parsed = JsonSerializer.Deserialize<StartResponseDto>(json, JsonOpts);
            // A body with no sessionId, or a literal null body, also gives 0, which EndAsync
            // treats as having no session.
            return parsed?.SessionId ?? 0;
        }
        catch (Exception ex)
        {
            // 네트워크 에러/타임아웃/JSON 파싱 실패 무시 — 실제 원인 로그
            _logger?.LogWarning(ex,
                "[LearningSessionClient] start error student={StudentId} module={Module}",
                studentId, moduleName);
            return 0;
        }
    }

    /// <summary>
    /// 단위프로그램 종료 시 세션 마감.
    /// 성공 또는 세션 없음(skip) 시 true, 실패 시 false (반환값 무시해도 무방).
    /// </summary>
    public async Task<bool> EndAsync(long sessionId, string endReason)
    {
        // Any id of 0 or below means StartAsync failed or was never called, so there is nothing to
        // close and the call counts as success.
        if (sessionId <= 0) return true; // 세션 없으면 End 스킵

        try
        {
            var body = new { endReason };
            using var response = await _api.PostRawAsync($"/api/learning-session/{sessionId}/end", body);
            if (!response.IsSuccessStatusCode)
            {
                _logger?.LogWarning(
                    "[LearningSessionClient] end failed — HTTP {Status} sessionId={SessionId} reason={Reason}",
                    (int)response.StatusCode, sessionId, endReason);
                return false;
            }
            return true;
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex,
                "[LearningSessionClient] end error sessionId={SessionId} reason={Reason}",
                sessionId, endReason);
            return false;
        }
    }

    private class StartResponseDto
    {
        public long SessionId { get; set; }
    }

    /// <summary>
    /// Only case-insensitive matching is set, so "sessionId" binds to SessionId.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };
}
