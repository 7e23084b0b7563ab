namespace Selmelin.Shared.Logging;

/// <summary>여러 화면이 같은 꼴로 남기는 로그 문구.</summary>
public static class LogPolicy
{
    public static string NoAudio(string step, string detail) => $"[음원 없음] {step} — {detail}";
}
