namespace Selmelin.WPF.CentralClient.Services.Network;

/// <summary>
/// 연결 차단기 — 연결 실패가 threshold 번 이어지면 pause 동안 본사를 부르지 않는다(IsPaused).
/// 응답을 하나라도 받으면 셈을 비운다.
/// </summary>
public sealed class CentralBreaker(int threshold, TimeSpan pause, Func<DateTime>? clock)
{
    private readonly Func<DateTime> _now = clock ?? (() => DateTime.UtcNow);
    private readonly object _gate = new();
    private int _failures;
    private DateTime _pausedUntil = DateTime.MinValue;

    public bool IsPaused
    {
        get { lock (_gate) return _now() < _pausedUntil; }
    }

    public void Succeeded()
    {
        lock (_gate)
        {
            _failures = 0;
            _pausedUntil = DateTime.MinValue;
        }
    }

    /// <summary>연결 실패 하나를 센다. 이번 실패로 쉬기 시작했으면 true.</summary>
    public bool Failed()
    {
        lock (_gate)
        {
            if (++_failures < threshold) return false;
            _failures = 0;
            _pausedUntil = _now() + pause;
            return true;
        }
    }
}
