using Selmelin.WPF.Common.Constants;
using Selmelin.WPF.Common.Services.Network;
using Selmelin.WPF.Common.Services.System;

namespace Selmelin.WPF.AppHost.Services.Network;

/// <summary>
/// 음원·배경 그림 재생 주소 — 미니서버의 /api/media/ 로 향하는 주소를 돌려준다.
/// 로그인 토큰이 있으면 주소에 ?access_token= 을 붙인다 — 미디어 재생은 토큰 헤더를
/// 실을 수 없어 이 방식으로 검사한다.
/// </summary>
public class CdnService : ICdnService
{
    private readonly IApiService _api;
    private readonly LogService _log;
    private const string MediaRoute = "api/media";

    public CdnService(IApiService api, LogService log)
    {
        _api = api;
        _log = log;
    }

    /// <summary>
    /// Returns an empty string, never null, when no address can be built, which happens for a blank
    /// path or an unknown server host.
    /// </summary>
    public Task<string> GetSignedUrlAsync(string s3RelativePath)
    {
        if (string.IsNullOrWhiteSpace(s3RelativePath))
            return Task.FromResult(string.Empty);

        // 이미 완전한 주소(과거의 S3 주소 등)면 그대로 쓴다.
        if (s3RelativePath.StartsWith("http"))
            return Task.FromResult(s3RelativePath);

        // Only the host of the API base address is used. The media scheme and port come from
        // MiniServerPorts.MediaBaseUrl.
        var host = _api.BaseAddress?.Host;
        if (string.IsNullOrEmpty(host))
        {
            _log.Info("[CdnService] 미니서버 주소를 아직 몰라 음원·그림 주소를 못 만듦");
            return Task.FromResult(string.Empty);
        }

        // Leading slashes are trimmed, so "/a/b.mp3" and "a/b.mp3" give the same address with one
        // slash after the route.
        var url = $"{Shared.Academy.MiniServerPorts.MediaBaseUrl(host)}/{MediaRoute}/{s3RelativePath.TrimStart('/')}";

        // 이미 로그인했다면 토큰이 실린 주소를 돌려준다.
        // 미디어 재생(MediaElement)은 요청 헤더를 넣을 수 없어 주소에 담아 보낸다.
        var token = _api.GetAuthToken();
        // The token is escaped so characters such as '+', '/' or '=' survive inside the query
        // string.
        if (!string.IsNullOrEmpty(token))
            url += $"?access_token={Uri.EscapeDataString(token)}";

        return Task.FromResult(url);
    }

    /// <summary>
    /// 그림 바이트를 직접 받아온다. 실패하면 null — 호출부가 내려받지 못한 줄로 놓고 넘어간다.
    /// </summary>
    public async Task<byte[]?> GetImageBytesAsync(string s3RelativePath)
    {
        // Any exception, including a network failure, ends as null and never reaches the caller.
        try
        {
            if (string.IsNullOrWhiteSpace(s3RelativePath)) return null;
            // This request goes through the API client, so no access_token is added to the address
            // here.
            using var res = await _api.GetRawAsync("/api/media/" + s3RelativePath.TrimStart('/'));
            if (!res.IsSuccessStatusCode)
            {
                _log.Info($"[CdnService] 그림 내려받기 {(int)res.StatusCode} — {s3RelativePath}");
                return null;
            }
            return await res.Content.ReadAsByteArrayAsync();
        }
        catch (Exception ex)
        {
            AppLog.Warn($"[CdnService] 그림 내려받기 실패 — {s3RelativePath}", ex);
            return null;
        }
    }
}
