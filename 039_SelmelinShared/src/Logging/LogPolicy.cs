namespace Selmelin.Shared.Logging;

/// <summary>로그 글의 모양 — 같은 일은 같은 머리말로 적는다.</summary>
public static class LogPolicy
{
    /// <summary>음원이 없어 소리 없이 넘어간 자리.</summary>
    public static string NoAudio(string what, string detail) => $"[NoAudio] {what} — {detail}";
}
