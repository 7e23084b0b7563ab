using System.Collections.Generic;
using System.Linq;

namespace Selmelin.Learning.Scenes;

public static class SceneLadder
{
    // 계층 → 층. Basic은 1층, Still은 2층, 나머지는 0층.
    public static int RungOf(SceneInfo scene) => scene.Kind switch
    {
        SceneKind.Basic => 1,
        SceneKind.Still => 2,
        _ => 0,
    };

    // 층(1..2) → 그 계층의 첫 장면. 그 밖의 층에는 장면이 없다.
    public static SceneInfo? SceneAt(IReadOnlyList<SceneInfo> all, int rung) => rung switch
    {
        1 => all.FirstOrDefault(s => s.Kind == SceneKind.Basic),
        2 => all.FirstOrDefault(s => s.Kind == SceneKind.Still),
        _ => null,
    };

    // 시작 장면, 그 다음 그보다 높은 층의 장면(Basic, Still) 순으로. 깨진 장면은 건너뛴다.
    public static IEnumerable<SceneInfo> From(
        IReadOnlyList<SceneInfo> all, SceneInfo first, IReadOnlySet<string> broken)
    {
        // A null first starts at rung 0, so both Basic and Still are tried.
        int rung = 0;
        if (first is not null)
        {
            rung = RungOf(first);
            // A broken first still sets the rung, so only higher rungs follow. A broken Weather
            // scene yields Clear, then Still.
            if (!broken.Contains(first.Key)) { yield return first; }
        }
        for (int r = rung + 1; r <= 2; r++)
        {
            if (SceneAt(all, r) is { } s && !broken.Contains(s.Key)) { yield return s; }
        }
    }
}
