/*
 * Typed client for the points endpoints, built on IApiService. Reads go through GetAsync, which
 * logs and yields null on an error status or exception. List readers swap that null for an empty
 * list, so "no entries" and "failed" look alike, while single-object readers pass null on. Writes
 * return an Ok flag with a message taken from the body's "message" field or "HTTP nnn". A thrown
 * exception gives a fixed connection-failure text. With no logger attached, failures go unlogged
 * except in ExtractMessage, which writes to AppLog.
 */
using Microsoft.Extensions.Logging;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using Selmelin.WPF.Common.Models.Points;

namespace Selmelin.WPF.Common.Services.Network.ApiClients;

/// <summary>포인트 API 클라이언트 — IApiService 경유.</summary>
public class PointsApiClient
{
    readonly IApiService _api;
    readonly ILogger<PointsApiClient>? _logger;

    static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };

    public PointsApiClient(IApiService api, ILogger<PointsApiClient>? logger = null)
    {
        _api = api;
        _logger = logger;
    }

    /// <summary>
    /// Private helper behind every typed read; the class constraint lets null mean failure.
    /// </summary>
    async Task<T?> GetAsync<T>(string endpoint) where T : class
    {
        try
        {
            using var res = await _api.GetRawAsync(endpoint);
            if (!res.IsSuccessStatusCode)
            {
                _logger?.LogWarning("[PointsClient] GET {Endpoint} — HTTP {Status}", endpoint, (int)res.StatusCode);
                return null;
            }
            var json = await res.Content.ReadAsStringAsync();
            return JsonSerializer.Deserialize<T>(json, JsonOpts);
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "[PointsClient] GET {Endpoint} error", endpoint);
            return null;
        }
    }

    public Task<PointSummaryDto?> GetSummaryAsync(int studentId) =>
        GetAsync<PointSummaryDto>($"/api/points/summary/{studentId}");

    public async Task<List<PointMonthDto>> GetMonthsAsync(int studentId) =>
        await GetAsync<List<PointMonthDto>>($"/api/points/months/{studentId}") ?? new List<PointMonthDto>();

    /// <summary>
    /// ym is sent exactly as given, including the default 0; what 0 selects is left to the server.
    /// </summary>
    public async Task<List<PointLogDto>> GetLogAsync(int studentId, int ym = 0) =>
        await GetAsync<List<PointLogDto>>($"/api/points/log/{studentId}?ym={ym}") ?? new List<PointLogDto>();

    public Task<PointRankListDto?> GetClassRankAsync(int studentId, int ym = 0) =>
        GetAsync<PointRankListDto>($"/api/points/rank/class/{studentId}?ym={ym}");

    /// <summary>
    /// Unlike the class rank, the student id travels in the query string here.
    /// </summary>
    public Task<PointRankListDto?> GetAcademyRankAsync(int studentId, int ym = 0) =>
        GetAsync<PointRankListDto>($"/api/points/rank/academy?ym={ym}&studentId={studentId}");

    public async Task<List<PointAwardDto>> GetAwardsAsync(int months = 12) =>
        await GetAsync<List<PointAwardDto>>($"/api/points/awards?months={months}") ?? new List<PointAwardDto>();

    public async Task<List<PointPolicyDto>> GetPolicyAsync() =>
        await GetAsync<List<PointPolicyDto>>("/api/points/policy") ?? new List<PointPolicyDto>();

    /// <summary>
    /// Returns raw bytes; a non-success status yields null without any log entry, unlike GetAsync.
    /// </summary>
    public async Task<byte[]?> GetPhotoBytesAsync(int studentId)
    {
        try
        {
            using var res = await _api.GetRawAsync($"/api/points/photo/{studentId}");
            if (!res.IsSuccessStatusCode) return null;
            return await res.Content.ReadAsByteArrayAsync();
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "[PointsClient] photo {Id} error", studentId);
            return null;
        }
    }

    /// <summary>관리자 수동 지급</summary>
    public async Task<(bool Ok, string Msg, PointGrantResultDto? Dto)> GrantAsync(PointGrantRequest req)
    {
        try
        {
            using var res = await _api.PostRawAsync("/api/points/grant", req);
            // The body is read before the status check so an error reply can still give its
            // message.
            var json = await res.Content.ReadAsStringAsync();
            if (res.IsSuccessStatusCode)
            {
                var dto = JsonSerializer.Deserialize<PointGrantResultDto>(json, JsonOpts);
                // A success reply whose body is JSON null gives Ok true with a null Dto.
                return (true, "", dto);
            }
            // Example: a 400 with {"message":"x"} returns (false, "x", null); a 500 with a
            // non-JSON body falls back to "HTTP 500".
            return (false, ExtractMessage(json, $"HTTP {(int)res.StatusCode}"), null);
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "[PointsClient] grant error");
            return (false, "서버 연결에 실패했습니다.", null);
        }
    }

    /// <summary>지급 사유 마스터 조회. all=true면 숨김 포함(관리)</summary>
    public async Task<List<PointReasonDto>> GetReasonsAsync(bool all = false) =>
        await GetAsync<List<PointReasonDto>>("/api/points/reasons?all=" + (all ? "true" : "false"))
        ?? new List<PointReasonDto>();

    public async Task<(bool Ok, string Msg)> AddReasonAsync(PointReasonDto dto) =>
        await SendAsync(() => _api.PostRawAsync("/api/points/reasons", dto));

    /// <summary>
    /// The id goes in the path from dto.ReasonId, and the whole dto is also sent as the body.
    /// </summary>
    public async Task<(bool Ok, string Msg)> UpdateReasonAsync(PointReasonDto dto) =>
        await SendAsync(() => _api.PutRawAsync($"/api/points/reasons/{dto.ReasonId}", dto));

    public async Task<(bool Ok, string Msg)> DeleteReasonAsync(int reasonId) =>
        await SendAsync(() => _api.DeleteRawAsync($"/api/points/reasons/{reasonId}"));

    /// <summary>
    /// Takes a factory rather than a started task, so building and sending the request both happen
    /// inside the try.
    /// </summary>
    async Task<(bool Ok, string Msg)> SendAsync(Func<Task<HttpResponseMessage>> send)
    {
        try
        {
            using var res = await send();
            // On success the body is never read.
            if (res.IsSuccessStatusCode) return (true, "");
            var json = await res.Content.ReadAsStringAsync();
            return (false, ExtractMessage(json, $"HTTP {(int)res.StatusCode}"));
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "[PointsClient] send error");
            return (false, "서버 연결에 실패했습니다.");
        }
    }

    /// <summary>
    /// Parse errors are caught. So are a non-object root, where TryGetProperty throws, and a
    /// non-string "message", where GetString throws. All of them return fallback. A JSON null
    /// message also yields fallback. The property name match is case-sensitive.
    /// </summary>
    static string ExtractMessage(string json, string fallback)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.TryGetProperty("message", out var m))
                return m.GetString() ?? fallback;
        }
        catch (Exception ex)
        {
            Selmelin.WPF.Common.Services.System.AppLog.Warn("[PointsApiClient] ExtractMessage 실패 — 넘어감", ex);
        }
        return fallback;
    }
}
