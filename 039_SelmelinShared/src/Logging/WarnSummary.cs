/*
 * Turns a count table into sorted text lines and a short hash of those lines.
 */
using System.Security.Cryptography;
using System.Text;

namespace Selmelin.Shared.Logging;

/// <summary>오늘의 경고 개수 표 — "3× [Tag] 내용" 줄들(많은 것 먼저)과 그 묶음의 지문.</summary>
public static class WarnSummary
{
    /// <summary>
    /// Counts of zero or less are dropped, and ties sort by key. For example, {"A":2,"B":5} gives
    /// "5× B", then "2× A".
    /// </summary>
    public static List<string> BuildLines(IReadOnlyDictionary<string, int> counts)
        => counts.Where(kv => kv.Value > 0)
            .OrderByDescending(kv => kv.Value).ThenBy(kv => kv.Key, StringComparer.Ordinal)
            .Select(kv => $"{kv.Value}× {kv.Key}")
            .ToList();

    /// <summary>
    /// The first 16 hex characters of SHA-256 over the lines joined by newlines. The same lines in
    /// the same order give the same fingerprint.
    /// </summary>
    public static string Fingerprint(IReadOnlyList<string> lines)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join("\n", lines))))[..16];
}
