/*
 * Holds process-wide state: the current screen name and per-screen entry counts for the local day.
 * Setting Current counts the entry under Gate. CountsToday returns a copy, which BuildLines and
 * Fingerprint then format through WarnSummary.
 */
namespace Selmelin.Shared.Logging;

/// <summary>화면 발자취 — 지금 보이는 화면과, 오늘 화면마다 들어간 횟수.</summary>
public static class ScreenFootprint
{
    private static readonly object Gate = new();
    private static readonly Dictionary<string, int> Counts = new();
    private static DateTime _day;
    private static string? _current;

    /// <summary>지금 화면. 새 화면을 넣으면 오늘의 횟수에도 하나 더한다.</summary>
    public static string? Current
    {
        get => _current;
        set
        {
            // Only the counts are guarded by the lock. A blank name still changes Current but is
            // not counted.
            _current = value;
            if (string.IsNullOrWhiteSpace(value)) return;
            lock (Gate)
            {
                RollDay();
                Counts[value] = Counts.GetValueOrDefault(value) + 1;
            }
        }
    }

    public static IReadOnlyDictionary<string, int> CountsToday
    {
        get { lock (Gate) { RollDay(); return new Dictionary<string, int>(Counts); } }
    }

    public static List<string> BuildLines(IReadOnlyDictionary<string, int> counts) => WarnSummary.BuildLines(counts);

    public static string Fingerprint(IReadOnlyList<string> lines) => WarnSummary.Fingerprint(lines);

    /// <summary>
    /// Callers hold Gate. On the first call after midnight, counts from the previous day are
    /// cleared.
    /// </summary>
    private static void RollDay()
    {
        if (_day == DateTime.Today) return;
        Counts.Clear();
        _day = DateTime.Today;
    }
}
