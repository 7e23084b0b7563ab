using System.Reflection;

namespace Selmelin.WPF.Common.Constants;

public static partial class AppConfig
{
    /// <summary>이 앱의 판 — 실행 파일의 어셈블리 판 세 자리(예: 1.0.7).</summary>
    public static string AppVersion { get; } =
        ((Assembly.GetEntryAssembly() ?? typeof(AppConfig).Assembly).GetName().Version ?? new Version(0, 0, 0)).ToString(3);

    /// <summary>내려받기를 믿는 창고(CDN)의 호스트.</summary>
    private static readonly string[] TrustedDownloadHosts = { "cdn.example" };

    /// <summary>https 이고 우리 창고의 주소인가.</summary>
    public static bool IsTrustedDownloadUrl(string? url)
        => Uri.TryCreate(url, UriKind.Absolute, out var uri)
           && uri.Scheme == Uri.UriSchemeHttps
           && TrustedDownloadHosts.Any(h => uri.Host.Equals(h, StringComparison.OrdinalIgnoreCase)
                                            || uri.Host.EndsWith("." + h, StringComparison.OrdinalIgnoreCase));

    /// <summary>점으로 나눈 판을 자리마다 수로 견준다 — 빈 자리와 수가 아닌 자리는 0. a&lt;b 면 음수.</summary>
    public static int CompareVersions(string? a, string? b)
    {
        var x = Parts(a);
        var y = Parts(b);
        for (var i = 0; i < Math.Max(x.Length, y.Length); i++)
        {
            var c = (i < x.Length ? x[i] : 0).CompareTo(i < y.Length ? y[i] : 0);
            if (c != 0) return c;
        }
        return 0;
    }

    private static int[] Parts(string? v)
        => (v ?? "").Trim().Split('.').Select(p => int.TryParse(p, out var n) ? n : 0).ToArray();
}
