/*
 * Asks the mini server whether a newer build of the app exists by posting the app type, current
 * version, device fingerprint and last update result, then maps the reply onto
 * AppVersionCheckResult. Any failure, an unknown app or a blank latest version yields null. It
 * also builds the app-files base URL from the API client's host and checks URLs against it.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Selmelin.WPF.CentralClient.Services.Network;
using Selmelin.WPF.Common.Services.Network;

namespace Selmelin.WPF.AppHost.Services.Network.ApiClients;

/// <summary>
/// 버전 확인의 미니서버 줄(POST /api/app/version-check).
/// </summary>
public sealed class AppVersionApiClient
{
    private readonly IApiService _api;
    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };

    public AppVersionApiClient(IApiService api) => _api = api;

    public async Task<AppVersionCheckResult?> CheckAsync(
        string appType, string currentVersion, string deviceFingerprint, string? lastUpdateResult)
    {
        // Network and JSON errors are swallowed, so a caller sees null exactly as for an unknown
        // app.
        try
        {
            var req = new
            {
                appType,
                currentVersion,
                deviceFingerprint,
                lastUpdateResult,
                fromMiniServer = true,
            };
            var json = await _api.PostAsync("api/app/version-check", req);
            var answer = JsonSerializer.Deserialize<Answer>(json, JsonOpts);
            // Known false or an empty LatestVersion means the server has no usable answer.
            if (answer is null || !answer.Known || string.IsNullOrWhiteSpace(answer.LatestVersion))
                return null;
            return new AppVersionCheckResult(
                answer.LatestVersion,
                answer.UpdateAvailable,
                answer.ForceUpdate,
                answer.DownloadUrl,
                answer.Sha256,
                answer.ManifestUrl,
                answer.ManifestSha256,
                null);
        }
        catch { return null; }
    }

    public string? AppFilesBaseUrl
    {
        get
        {
            // Only the host is taken; with no base address yet, the property returns null.
            var host = _api.BaseAddress?.Host;
            return host is { Length: > 0 } ? Shared.Academy.MiniServerPorts.AppFilesBaseUrl(host) : null;
        }
    }

    public bool IsAppFilesUrl(string? url) =>
        Shared.Academy.MiniServerPorts.IsAppFilesUrl(url, _api.BaseAddress?.Host);

    /// <summary>미니서버 응답 모양.</summary>
    private sealed record Answer(
        bool Known,
        string? LatestVersion,
        bool UpdateAvailable,
        bool ForceUpdate,
        string? DownloadUrl,
        string? Sha256,
        string? ManifestUrl,
        string? ManifestSha256);
}
