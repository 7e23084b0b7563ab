namespace Selmelin.Shared.Scoring;

/// <summary>덩어리 해석 대조용 정규화 — 공백을 모두 지우고 끝 구두점을 뗀다.</summary>
public static class ChunkNormalizer
{
    public static string Normalize(string s)
    {
        if (string.IsNullOrEmpty(s)) return "";
        return s
            .Replace(" ", "").Replace("\t", "")
            .Replace("\n", "").Replace("\r", "")
            .TrimEnd('.', ',', '!', '?', '。', '~');
    }
}
