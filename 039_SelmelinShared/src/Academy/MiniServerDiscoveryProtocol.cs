namespace Selmelin.Shared.Academy;

/// <summary>
/// 미니서버 찾기 방송의 글. 묻는 쪽은 "SELMELIN?{학원코드}" 를 보내고,
/// 미니서버는 "SELMELIN!{제 학원코드}" 로 답한다.
/// </summary>
public static class MiniServerDiscoveryProtocol
{
    private const string RequestPrefix = "SELMELIN?";
    private const string ReplyPrefix = "SELMELIN!";

    public static string Request(string academyCode) => RequestPrefix + academyCode.Trim();

    /// <summary>답 글에서 학원 코드를 꺼낸다 — 답 모양이 아니면 null.</summary>
    public static string? ParseReply(string reply)
    {
        var t = (reply ?? "").Trim();
        return t.StartsWith(ReplyPrefix, StringComparison.Ordinal) ? t[ReplyPrefix.Length..].Trim() : null;
    }
}
