using System.Windows;
using Selmelin.Learning.Contract;
using Selmelin.Learning.Scenes.Engine;
using Selmelin.WPF.Common.Services.System;

namespace Selmelin.Learning.Scenes;

/// <summary>
/// Puts today's scene behind the login page.
///
/// Two things it decides — which scene wears the day, and whether the machine can wear
/// it. The first is the picker's, from the day and what was shown recently. The second is
/// the ladder, which steps down a rung when a scene breaks or the machine is too slow.
/// Both let go quietly, because a village that drops its sky is still a village, and every
/// line it logs says which scene stands and why it stepped.
///
/// It lives as a resource dictionary swapped in the application's merged resources; the
/// new one is loaded whole before the old one is taken away.
/// </summary>
public sealed class LoginScene : ILoginScene
{
    readonly SceneHistory _history;
    readonly string? _devScene;
    readonly Func<int> _tier;                   // hardware RenderCapability tier
    readonly bool _slowFallback;               // tests hold this false — an empty sea has nothing to measure
    readonly bool _tour;                       // cycle every scene to find the ones that crash
    readonly Random _rng = new();
    readonly HashSet<string> _broken = new(); // kept to this visit — tomorrow tries again
    readonly List<double> _measured = new();
    ResourceDictionary? _current;
    ResourceDictionary? _baseSea;              // the everyday positions one layer is drawn above
    SceneInfo? _scene;
    int _floor;
    System.Windows.Threading.DispatcherTimer? _tourTimer;
    int _tourAt = -1;

    public LoginScene(SceneHistory history, string? devScene, Func<int>? tier = null, bool? slowFallback = null, bool tour = false)
    {
        _history = history;
        _devScene = devScene;
        // RenderCapability.Tier keeps the rendering tier in its high word, so shifting by 16
        // leaves 0, 1 or 2.
        _tier = tier ?? (() => System.Windows.Media.RenderCapability.Tier >> 16);
        _slowFallback = slowFallback ?? true;
        _tour = tour;
        SceneGuard.Faulted = OnFault;
        SceneClock.Slow = OnSlow;
        SceneClock.Measured = fps => _measured.Add(fps);
    }

    /// <summary>
    /// Puts today's scene up and returns its key — or null when nothing took, which the
    /// login does without complaint: a village that drops its sky is still a village.
    /// </summary>
    public string? Change(DateTime now)
    {
        try
        {
            if (_tour) StartTour();

            // The tier check runs only while nothing has stepped the floor down yet; once a slow
            // machine has been marked, it is never unmarked in this visit.
            if (_floor == 0 && _tier() <= 0)
            {
                _floor = 2;                                       // firmware says no chip — don't waste a load
                AppLog.Warn("[장면] 느린 PC — 그래픽 칩 도움 없음, 움직임 없는 화면으로");
            }
            // Only at floor zero is the scene chosen by day or switch; any higher floor takes the
            // ladder's fixed scene for that rung.
            var forced = _floor == 0;
            var first = forced
                ? SceneCalendar.Find(_devScene) ?? ScenePicker.Pick(SceneCalendar.All.Where(s => !_broken.Contains(s.Key)).ToList(), now, _history.Recent(), _rng)
                : SceneLadder.SceneAt(SceneCalendar.All, _floor);
            var took = Show(first);
            if (took is null) return null;
            // History records only a picked scene that stood as chosen, so a fallback never counts
            // as today's showing.
            if (forced && _devScene is null && took == first) _history.Remember(took.Key);  // slow / last-resort fill the slot with a different miss each visit; tomorrow should try again
            AppLog.Info($"[장면] 오늘 장면 = {took.Key} ({took.Name})"
                + (forced && _devScene is not null ? " — 개발 스위치" : ""));
            return took.Key;
        }
        catch (Exception ex)
        {
            AppLog.Warn("[장면] 장면을 못 바꿈 — 앞 장면 그대로", ex);
            return null;
        }
    }

    /// <summary>Walks down the ladder from a scene that may not survive — until one does.</summary>
    SceneInfo? Show(SceneInfo first)
    {
        // The list is copied first because a failing rung adds its key to the same set the ladder
        // reads.
        foreach (var w in SceneLadder.From(SceneCalendar.All, first, _broken).ToList())
        {
            if (Apply(w)) return w;
            // A scene that fails to load is crossed out for the rest of this visit, so later picks
            // skip it.
            _broken.Add(w.Key);
        }
        if (_scene is not null && _broken.Contains(_scene.Key)) Take();   // every rung rejected, so nothing replaces it — don't whitelist the scene that just faulted
        return null;
    }

    /// <summary>Assembles the new part away from the screen and only adds it once whole.</summary>
    bool Apply(SceneInfo scene)
    {
        try
        {
            var app = System.Windows.Application.Current;
            if (app is null) return false;

            LogMeasured();                                        // what the last scene drew, before this one takes the floor
            // Source is set before the dictionary joins the merged list, so a failing load throws
            // here and the old scene stays up.
            var next = new ResourceDictionary { Source = new Uri(scene.Source) };   // loads every part, or throws — only then is it touched
            var merged = app.Resources.MergedDictionaries;
            if (_baseSea is null)                                 // one base for every scene to leave itself out of
            {
                // The base is added once and kept under every scene, so swapping scenes never
                // removes it.
                _baseSea = new ResourceDictionary { Source = new Uri(SceneCalendar.VoyageSeaBase) };
                merged.Add(_baseSea);
            }
            if (_current is not null)
                merged.Remove(_current);
            merged.Add(next);

            _current = next;
            _scene = scene;
            // The guard and clock restart per scene, so faults and frame readings belong only to
            // the scene now standing.
            SceneGuard.Reset();
            SceneClock.Restart();
            return true;
        }
        catch (Exception ex)
        {
            AppLog.Warn("[장면] 장면을 못 실음 — " + scene.Key, ex);
            return false;                                         // the merge above never ran, so nothing to unwind
        }
    }

    /// <summary>Lets go of whatever stands now, so a different scene can take its place.</summary>
    void Take()
    {
        if (_current is not null)
            System.Windows.Application.Current?.Resources.MergedDictionaries.Remove(_current);
        _current = null;
        _scene = null;
        SceneGuard.Reset();
    }

    /// <summary>
    /// The scene that faulted is crossed out for this visit and replaced from under its own
    /// feet. The replacement is merged on the dispatcher, outside the callback, so taking
    /// the broken part away never happens while it is still running.
    /// </summary>
    void OnFault(string where, Exception ex)
    {
        var broken = _scene;
        AppLog.Warn($"[장면] 장면 고장 — {broken?.Key ?? "?"} ({where})", ex);
        // Crossing it out before the deferred call keeps the ladder from choosing the faulting
        // scene again.
        if (broken is not null) _broken.Add(broken.Key);
        Later(() =>
        {
            // When nothing stood, the null passes to the ladder as the starting scene.
            var next = Show(broken!);
            AppLog.Info("[장면] 고장 뒤 장면 = " + (next?.Key ?? "없음"));
        });
    }

    /// <summary>Writes what the outgoing scene managed before its sky goes.</summary>
    void LogMeasured()
    {
        if (_scene is not null && _measured.Count > 0)
            AppLog.Info($"[장면] 재기 — {_scene.Key} · 초당 {_measured.Average():0}판"
                + $"(낮을 때 {_measured.Min():0} · 높을 때 {_measured.Max():0} · {_measured.Count}번 잼)");
        // Cleared even when nothing was logged, so readings never carry over to the next scene.
        _measured.Clear();
    }

    /// <summary>
    /// Walks every scene in the pool in turn, so a scene that crashes — or a load that
    /// crashes — shows up in the log instead of waiting for a holiday. It runs alongside
    /// the login, on its own timer; each scene then holds long enough to be measured.
    /// </summary>
    void StartTour()
    {
        if (_tourTimer is not null) return;
        AppLog.Info($"[장면] 한 바퀴 재기 시작 — 그래픽 등급 {_tier()} · {SceneCalendar.All.Count}장면 × {15d:0}초");
        // The first tick waits 20 seconds, and every later tick resets the gap to 15.
        _tourTimer = new() { Interval = TimeSpan.FromSeconds(20) };   // the first scene needs the warm-up before it can be read
        _tourTimer.Tick += (_, _) =>
        {
            _tourTimer.Interval = TimeSpan.FromSeconds(15);
            // The index starts at -1, so the first tick shows scene 0; once past the last scene
            // the timer stops and the final readings are logged.
            _tourAt++;
            if (_tourAt < SceneCalendar.All.Count)
            {
                if (!Apply(SceneCalendar.All[_tourAt]))
                    AppLog.Warn("[장면] 한 바퀴 — 못 실음: " + SceneCalendar.All[_tourAt].Key);
            }
            else
            {
                _tourTimer.Stop();
                LogMeasured();
                AppLog.Info("[장면] 한 바퀴 재기 끝");
            }
        };
        _tourTimer.Start();
    }

    /// <summary>
    /// A machine too slow to keep up — steps down a rung in place and keeps stepping while
    /// it stays slow. It stops at the still rung: a still sea has no frame to have missed,
    /// so its reading says nothing. Never moves up again until the app is restarted.
    /// </summary>
    void OnSlow(double fps)
    {
        // Tests turn this off, so a scene with nothing moving cannot be pushed down the ladder.
        if (!_slowFallback) return;
        var broken = _scene;
        if (broken is null) return;
        var rung = SceneLadder.RungOf(broken);
        if (rung >= 2) return;                                // already at the floor, nothing below to drop to
        // Max keeps the floor from rising back when a slower reading arrives from a scene already
        // below it.
        _floor = Math.Max(_floor, rung + 1);
        AppLog.Warn($"[장면] 느린 PC — {broken.Key} · 초당 {fps:0}판, 한 칸 아래로");
        Later(() =>
        {
            var next = Show(SceneLadder.SceneAt(SceneCalendar.All, _floor));
            AppLog.Info("[장면] 느린 PC 장면 = " + (next?.Key ?? "없음"));
        });
    }

    /// <summary>Runs on the dispatcher, after the current callback has returned.</summary>
    void Later(Action work)
    {
        var dispatcher = (System.Windows.Application.Current as System.Windows.Threading.DispatcherObject)?.Dispatcher;
        // Without a running application there is no dispatcher, and the work is dropped.
        if (dispatcher is null) return;
        dispatcher.BeginInvoke(() =>
        {
            try { work(); }
            catch (Exception ex) { AppLog.Warn("[장면] 장면을 못 바꿈 — 앞 장면 그대로", ex); }
        });
    }
}
