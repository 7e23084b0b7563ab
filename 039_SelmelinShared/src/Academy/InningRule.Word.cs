namespace Selmelin.Shared.Academy;

public static partial class InningRule
{
    /// <summary>마친 회차 — 서버 기록(있으면)과 이 PC의 기록 중 큰 쪽.</summary>
    public static int Done(int? serverLast, int local) => Math.Max(serverLast ?? 0, local);
}
