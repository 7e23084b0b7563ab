namespace Selmelin.Shared.Academy;

/// <summary>하루 학습 목록의 순서 규칙 — 아래 단원은 위 단원을 모두 해야 열린다.</summary>
public static partial class InningRule
{
    public static bool IsOrderLocked(IReadOnlyList<bool> done, int index)
    {
        for (int i = 0; i < index && i < done.Count; i++)
            if (!done[i]) return true;
        return false;
    }

    /// <summary>유닛별 마친 회차 — 서버 기록과 이 PC 기록 중 큰 값. 서버 기록이 없으면 이 PC 것만.</summary>
    public static Dictionary<long, int> DoneByUnit(IReadOnlyDictionary<long, int>? server, IReadOnlyDictionary<long, int> local)
    {
        var done = new Dictionary<long, int>(local);
        if (server is null) return done;
        foreach (var (unit, inning) in server)
            done[unit] = Math.Max(inning, done.GetValueOrDefault(unit));
        return done;
    }

    /// <summary>마친 회차 수 — 서버와 이 PC 중 더 많이 마친 쪽(서버 기록이 없으면 이 PC).</summary>
    public static int Done(int? serverInning, int localInning) => Math.Max(serverInning ?? 0, localInning);
}
