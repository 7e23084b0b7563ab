namespace Selmelin.Shared.Academy;

/// <summary>하루 학습 목록의 순서 규칙 — 아래 단원은 위 단원을 모두 해야 열린다.</summary>
public static class InningRule
{
    public static bool IsOrderLocked(IReadOnlyList<bool> done, int index)
    {
        for (int i = 0; i < index && i < done.Count; i++)
            if (!done[i]) return true;
        return false;
    }

    /// <summary>한 유닛의 마친 회차 — 서버 기록과 이 PC 기록 중 큰 값. 서버 기록이 없으면(null) 이 PC 것만.</summary>
    public static int Done(int? server, int local) => server is { } s ? Math.Max(s, local) : local;
}
