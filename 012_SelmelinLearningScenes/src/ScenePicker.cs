using System;
using System.Collections.Generic;
using System.Linq;

namespace Selmelin.Learning.Scenes;

public static class ScenePicker
{
    public const int RecentToSkip = 3;
    public const int SeasonTurn = 3;

    public static SceneInfo Pick(IReadOnlyList<SceneInfo> all, DateTime now,
        IReadOnlyList<string> recent, Random rng)
    {
        // Still is never picked here; it is reached only through the ladder.
        List<SceneInfo> open = all.Where(s => s.Kind != SceneKind.Still && s.IsOpen(now)).ToList();

        // 이벤트가 열리면 거기서만 고른다. 이벤트 기간이 아니면 계절 장면과 그 밖의 장면이 번갈아 나온다.
        List<SceneInfo> events = open.Where(s => s.Kind == SceneKind.Event).ToList();
        if (events.Count == 0)
        {
            List<SceneInfo> seasonal = open.Where(s => s.IsSeasonal).ToList();
            List<SceneInfo> other = open.Where(s => s.Kind != SceneKind.Event && !s.IsSeasonal).ToList();   // 계절 장면이 아닌 것
            // 최근 기록에 계절 장면이 없으면 계절 차례, 있으면 그 밖의 장면. 그 밖의 장면이 없으면 계절 장면.
            HashSet<string> seasonKeys = all.Where(s => s.IsSeasonal).Select(s => s.Key).ToHashSet();
            // SeasonTurn - 1 = 2 recent entries are checked, so a seasonal scene comes at most
            // once in three picks.
            bool seasonNext = seasonal.Count > 0
                           && !recent.Take(SeasonTurn - 1).Any(seasonKeys.Contains);   // 지난번이 계절이면 이번엔 다른 장면
            open = seasonNext || other.Count == 0 ? seasonal : other;
        }
        else open = events;
        // The ! assumes the catalogue holds a Basic scene.
        if (open.Count == 0) { return all.FirstOrDefault(s => s.Kind == SceneKind.Basic)!; }

        // Avoidance is relaxed step by step from three recent keys down to none. With skip 0 the
        // pool is all of open, which is non-empty here.
        for (int skip = Math.Min(RecentToSkip, recent.Count); skip >= 0; skip--)
        {
            HashSet<string> avoid = recent.Take(skip).ToHashSet();
            List<SceneInfo> pool = open.Where(s => !avoid.Contains(s.Key)).ToList();
            if (pool.Count > 0) { return pool[rng.Next(pool.Count)]; }
        }
        return open[0];
    }
}
