namespace Selmelin.Shared.Logging;

/// <summary>경고 줄의 모양.</summary>
public static class LogPolicy
{
    /// <summary>소리 없이 넘어간 곳 — "[음원 없음] 어디 · 까닭".</summary>
    public static string NoAudio(string where, string detail) => $"[음원 없음] {where} · {detail}";
}
