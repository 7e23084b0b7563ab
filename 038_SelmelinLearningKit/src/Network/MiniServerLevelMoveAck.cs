using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Selmelin.WPF.Common.Services.Interfaces;
using Selmelin.WPF.Common.Services.Network;
using Selmelin.WPF.Common.Services.System;

namespace Selmelin.Learning.Kit.Network;

/// <summary>미니서버의 /api/level-move/ack 로 레벨 이동 반영을 알린다.</summary>
public sealed class MiniServerLevelMoveAck : ILevelMoveAck
{
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(5);

    private readonly HttpClient _http;
    private readonly IConfiguration _config;
    private readonly IApiService _apiService;

    public MiniServerLevelMoveAck(HttpClient http, IConfiguration config, IApiService apiService)
    {
        _http = http;
        _config = config;
        _apiService = apiService;
    }

    public async Task AckAsync(long studentId, string area)
    {
        try
        {
            var baseUrl = MiniServerAddressStore.Load() ?? _config["MiniServerBaseUrl"];
            if (string.IsNullOrWhiteSpace(baseUrl))
            {
                AppLog.Warn($"[LevelMoveAck] 미니서버 주소가 없어 알리지 못함 — {area}");
                return;
            }
            using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(baseUrl.TrimEnd('/') + "/api/level-move/ack"));
            request.Content = new StringContent(
                JsonSerializer.Serialize(new { student_id = studentId, area }), Encoding.UTF8, "application/json");
            var token = _apiService.GetAuthToken();
            if (!string.IsNullOrWhiteSpace(token))
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using var cts = new CancellationTokenSource(RequestTimeout);
            using var response = await _http.SendAsync(request, cts.Token);
            if (!response.IsSuccessStatusCode)
                AppLog.Warn($"[LevelMoveAck] HTTP {(int)response.StatusCode} — {area}");
        }
        catch (Exception ex)
        {
            AppLog.Warn($"[LevelMoveAck] 알리기 실패 — {area}", ex);
        }
    }
}
