namespace Selmelin.Shared.Update;

/// <summary>목록표의 창고 주소를 실제로 받을 주소로 바꾸는 길.</summary>
public sealed class FileLocator
{
    private readonly Func<string, string> _resolve;

    private FileLocator(Func<string, string> resolve) => _resolve = resolve;

    public static FileLocator None { get; } = new(url => url);

    /// <summary>본사가 준 통행표(query)를 주소 끝에 붙인다.</summary>
    public static FileLocator WithPass(string query) =>
        new(url => $"{url}{(url.Contains('?') ? '&' : '?')}{query.TrimStart('?', '&')}");

    /// <summary>창고 주소의 경로를 미니서버 앞에 그대로 이어 받는다. 미니서버 주소가 없으면 맨주소.</summary>
    public static FileLocator ViaMiniServer(string? baseUrl) =>
        string.IsNullOrWhiteSpace(baseUrl) ? None : new(url => baseUrl.TrimEnd('/') + new Uri(url).PathAndQuery);

    public string Resolve(string url) => _resolve(url);
}
