using Selmelin.Shared.Academy;
using System.Globalization;
using System.Threading;

namespace Selmelin.WPF.Common.Services.System;

/// <summary>
/// 앱이 달력 날짜·오늘을 정하는 단일 시계. 미니서버 응답의 시각으로 이 PC 시계와의 차이를 흡수한다.
/// </summary>
public static class AppClock
{
    /// <summary>닻. 미니서버와의 차이와 그것을 잰 순간의 이 PC 시각·틱을 한 쌍으로 모음.</summary>
    static ClockAnchor? _anchor;

    /// <summary>마지막 <see cref="SyncFromServer"/> 성공 순간(UTC ticks). 0 = 아직 동기화 못 함.</summary>
    static long _lastSyncTicks;

    /// <summary>미니서버와의 시계 차이가 달라졌음.</summary>
    public static event Action? DriftChanged;

    /// <summary>로컬 시각 + 오프셋.</summary>
    public static DateTime Now => DateTime.Now.AddTicks(CurrentOffsetTicks());

    /// <summary>
    /// Fixed format with the current culture; callers get a date such as 2024-03-05.
    /// </summary>
    public static string Today => Now.ToString("yyyy-MM-dd");

    /// <summary>오늘의 날짜. 달력의 기준일 자리에 넣는다.</summary>
    public static DateTime TodayDate => Now.Date;

    /// <summary>앱 시각 − 이 PC 시각.</summary>
    public static TimeSpan Offset => TimeSpan.FromTicks(CurrentOffsetTicks());

    /// <summary>
    /// Zero means never synced, because a successful sync always stores the current UTC ticks,
    /// which are never zero.
    /// </summary>
    public static bool IsSynced => Interlocked.Read(ref _lastSyncTicks) != 0;

    public static bool IsDrifted => IsSynced && !ClockPolicy.IsNegligible(Offset);

    /// <summary>"시계가 N 틀어짐"—동기화 전에는 null.</summary>
    public static string? DriftText => IsSynced ? ClockPolicy.Describe(Offset) : null;

    /// <summary>미니서버 응답의 <c>Date</c> 값으로 이 PC 시계와의 차이를 잰다.</summary>
    public static void SyncFromServer(string? headerValue)
    {
        if (string.IsNullOrWhiteSpace(headerValue))
            return;
        // Any unparsable value is ignored and leaves the previous anchor and sync state as they
        // were.
        if (!DateTimeOffset.TryParse(headerValue, null, DateTimeStyles.RoundtripKind, out var serverNow))
            return; // 파싱 실패는 넘어가고 추측하지 않는다.
        var nowLocal = DateTime.Now;
        // The offset is server local time minus PC local time, so a server five minutes ahead
        // gives +5 min.
        var offset = serverNow.ToLocalTime().DateTime - nowLocal;
        var fresh = new ClockAnchor(offset.Ticks, nowLocal.Ticks, Environment.TickCount64);
        // The anchor is swapped atomically, so readers see either the old pair or the new one,
        // never a mixture.
        var previous = Interlocked.Exchange(ref _anchor, fresh);
        var first = Interlocked.Exchange(ref _lastSyncTicks, DateTime.UtcNow.Ticks) == 0;
        // On the first sync any non-negligible offset counts as a change; after that only a
        // non-negligible move from the previous offset does.
        var changed = !first && previous is not null
            ? !ClockPolicy.IsNegligible(offset - TimeSpan.FromTicks(previous.OffsetTicks))
            : !ClockPolicy.IsNegligible(offset);
        if (changed)
            try
            {
                // A throwing subscriber is logged and swallowed so it cannot break the request
                // that carried the header.
                DriftChanged?.Invoke();
            }
            catch (Exception ex)
            {
                AppLog.Warn("[AppClock] SyncFromServer 실패 — 넘어감", ex);
            }
    }

    /// <summary>관측할 때마다 닻을 다시 잴지 보고, 다시 쟀으면 한 번에 CAS로 건다.</summary>
    static long CurrentOffsetTicks()
    {
        var a = Volatile.Read(ref _anchor);
        if (a is null)
            return 0;
        ClockAnchor updated;
        TimeSpan jump;
        // TryReanchor compares wall clock against the monotonic tick count to decide whether the
        // PC clock itself was moved.
        if (!a.TryReanchor(DateTime.Now, Environment.TickCount64, out updated, out jump))
            return a.OffsetTicks; // 다시 잴 일 없음.
        // Only the caller whose compare-exchange wins logs and raises the event; losers still
        // return the recomputed offset.
        if (Interlocked.CompareExchange(ref _anchor, updated, a) == a)
        {
            AppLog.Warn($"[AppClock] 이 PC 시계가 {ClockPolicy.DescribeJump(jump)} 옮겨졌습니다 — 미니서버와의 차이를 다시 쟀습니다 (지금 {ClockPolicy.Describe(TimeSpan.FromTicks(updated.OffsetTicks))})");
            try
            {
                DriftChanged?.Invoke();
            }
            catch (Exception ex)
            {
                AppLog.Warn("[AppClock] 닻 알림 실패 — 넘어감", ex);
            }
        }
        return updated.OffsetTicks;
    }
}
