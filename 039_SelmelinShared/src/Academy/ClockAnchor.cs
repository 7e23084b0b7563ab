namespace Selmelin.Shared.Academy;

/// <summary>미니서버와의 시계 차이(OffsetTicks)와 그것을 잰 순간의 이 PC 시각·단조 틱.</summary>
public sealed record ClockAnchor(long OffsetTicks, long WallTicks, long MonoTicks)
{
    /// <summary>
    /// 잰 뒤 흐른 PC 시각과 단조 틱이 어긋나면 PC 시계가 옮겨진 것으로 보고, 앱 시각이 이어지도록
    /// 차이를 옮긴 만큼 되돌린 새 닻을 낸다.
    /// </summary>
    public bool TryReanchor(DateTime nowLocal, long monoTicks, out ClockAnchor updated, out TimeSpan jump)
    {
        var wallElapsed = TimeSpan.FromTicks(nowLocal.Ticks - WallTicks);
        var monoElapsed = TimeSpan.FromMilliseconds(monoTicks - MonoTicks);
        jump = wallElapsed - monoElapsed;
        if (ClockPolicy.IsNegligible(jump))
        {
            updated = this;
            return false;
        }
        updated = new ClockAnchor(OffsetTicks - jump.Ticks, nowLocal.Ticks, monoTicks);
        return true;
    }
}
