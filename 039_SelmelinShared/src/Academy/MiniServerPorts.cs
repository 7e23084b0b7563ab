namespace Selmelin.Shared.Academy;

/// <summary>
/// 학원 미니서버의 포트. API 는 인증서 핀을 건 https, 음원·그림과 앱 파일은
/// (미디어 재생기가 핀을 걸 수 없어) http 로 연다 — 앱 파일은 받은 뒤 SHA-256 으로 확인한다.
/// </summary>
public static class MiniServerPorts
{
    public const int Api = 5443;
    public const int Files = 5080;

    public static string BaseUrl(string host) => $"https://{host}:{Api}";

    public static string MediaBaseUrl(string host) => $"http://{host}:{Files}";

    public static string AppFilesBaseUrl(string host) => $"http://{host}:{Files}/apps";

    /// <summary>이 주소가 그 미니서버의 앱 파일 자리인가. 호스트를 모르면 false.</summary>
    public static bool IsAppFilesUrl(string? url, string? host)
        => !string.IsNullOrWhiteSpace(url) && !string.IsNullOrWhiteSpace(host)
           && url.StartsWith(AppFilesBaseUrl(host) + "/", StringComparison.OrdinalIgnoreCase);
}
