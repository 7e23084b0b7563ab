/*
 * Counts down whole seconds, raising Tick with the remaining count once per second and Elapsed at
 * zero unless stopped first; Start, Stop and Dispose share one cancellation source.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Selmelin.Learning.Kit.Timers;

/// <summary>
/// 레벨테스트 제한 시간 타이머.
/// 카운트다운 표시 + 시간 만료 이벤트.
/// </summary>
public sealed class ExamCountdownTimer : IDisposable
{
    private CancellationTokenSource? _cts;

    public event Action<int>? Tick;    // 남은 초
    public event Action? Elapsed;      // 만료

    public void Start(int seconds)
    {
        Stop();

        var cts = new CancellationTokenSource();
        _cts = cts;
        // Not awaited. The first Tick fires before Start returns, so Start(3) raises Tick 3, 2, 1,
        // 0 and then Elapsed.
        RunAsync(seconds, cts.Token);
    }

    public void Stop()
    {
        var cts = _cts;
        _cts = null;
        if (cts is null) return;
        cts.Cancel();
        cts.Dispose();
    }

    private async Task RunAsync(int seconds, CancellationToken ct)
    {
        int remaining = seconds;
        Tick?.Invoke(remaining);

        try
        {
            using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1));
            while (remaining > 0)
            {
                await timer.WaitForNextTickAsync(ct);
                remaining--;
                Tick?.Invoke(remaining);
            }
        }
        catch (OperationCanceledException)
        {
            return;
        }

        // A Stop call from a handler of the final Tick(0) cancels without throwing, so this check
        // suppresses Elapsed.
        if (!ct.IsCancellationRequested)
        {
            Elapsed?.Invoke();
        }
    }

    public void Dispose() => Stop();
}
