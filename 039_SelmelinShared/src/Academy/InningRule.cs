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
}
