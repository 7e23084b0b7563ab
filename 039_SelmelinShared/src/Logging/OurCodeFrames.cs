using System.Diagnostics;

namespace Selmelin.Shared.Logging;

/// <summary>보고에 실을 짧은 글 — 긴 글은 자르고, 호출 더미에서는 우리 코드(Selmelin.*)의 줄만 앞에서 몇 개 고른다.</summary>
public static class OurCodeFrames
{
    private const int FrameCount = 3;

    public static string Clip(string? text, int maxChars)
    {
        var t = text ?? "";
        return t.Length <= maxChars ? t : t[..maxChars];
    }

    /// <summary>예: "ApiService.GetAsync &lt; LoginViewModel.LoginAsync".</summary>
    public static string Describe(Exception ex)
    {
        var frames = new StackTrace(ex, false).GetFrames()
            .Select(f => f.GetMethod())
            .Where(m => m?.DeclaringType?.FullName?.StartsWith("Selmelin.", StringComparison.Ordinal) == true)
            .Take(FrameCount)
            .Select(m => $"{m!.DeclaringType!.Name}.{m.Name}");
        return string.Join(" < ", frames);
    }
}
