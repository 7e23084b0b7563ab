using System.Text.RegularExpressions;

namespace Selmelin.Shared.Scoring;

/// <summary>
/// 정답 문자열 정규화 유틸.
/// 공백·구두점 제거, 소문자 변환.
/// </summary>
public static class AnswerNormalizer
{
    /// <summary>
    /// Only Hangul syllables, ASCII letters and digits are kept. Loose jamo and other scripts are
    /// removed.
    /// </summary>
    private static readonly Regex NonAlphanumericKorean = new(
        @"[^\uAC00-\uD7A3a-zA-Z0-9]", RegexOptions.Compiled);

    public static string NormalizeKorean(string input)
    {
        if (string.IsNullOrWhiteSpace(input)) return string.Empty;
        // 한글·영숫자만 남기고 모두 제거, 소문자화
        return NonAlphanumericKorean.Replace(input.Trim(), string.Empty).ToLowerInvariant();
    }
}
