namespace Selmelin.Shared.Update;

/// <summary>
/// 갈아끼운 뒤 감시 기간 동안 답을 가리는 자리.
/// 순수 판정만 두고, 입출력은 사용하는 쪽이 맡는다.
/// </summary>
public static class StartWatch
{
    /// <summary>
    /// 프로그램 창이 그려졌으면(painted) 유지한다.
    /// 그려지지 않았는데 켜졌다는 표(marked)가 있으면 되돌리고, 둘 다 없으면 더 기다린다.
    /// </summary>
    public static StartVerdict Judge(bool painted, bool marked)
    {
        if (painted) return StartVerdict.Keep;
        // With no paint and no mark, more waiting is the only choice; the painted check here is
        // always true by this point.
        if (!painted && !marked) return StartVerdict.Wait;
        return StartVerdict.Rollback;
    }
}
