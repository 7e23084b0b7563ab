/*
 * Holds the fixed scene catalog: a string key for each scene, pack URIs to each scene's XAML
 * inside its own assembly, the months of each season, and the SceneInfo list that lookups and
 * pickers read.
 */
using System.Collections.Generic;
using System.Linq;

namespace Selmelin.Learning.Scenes;

public static class SceneCalendar
{
    /// <summary>
    /// These lowercase keys are the values Find compares with each entry's Key, and every entry in
    /// All is built from one of them.
    /// </summary>
    public const string Clear = "clear", Rainy = "rainy", Snowy = "snowy",
        Sunset = "sunset", Sunrise = "sunrise", Starry = "starry", Mist = "mist",
        Sunshower = "sunshower", Halloween = "halloween", Christmas = "christmas",
        NewYear = "newyear", Spring = "spring", Summer = "summer",
        FlyingFish = "flyingfish", Doldrums = "doldrums", Waterspout = "waterspout",
        Ogygia = "ogygia", Rainbow = "rainbow",
        Still = "still";

    // 각 장면은 자기 폴더 이름의 어셈블리 안에 {폴더}Scene.xaml로 들어 있다.
    public static string Bundle(string folder) =>
        $"pack://application:,,,/Selmelin.Learning.Scenes.{folder};component/{folder}Scene.xaml";

    // 항해 화면 배경 — '맑은 날' 어셈블리 안에 들어 있는 바다.
    public static string VoyageSeaBase => "pack://application:,,,/Selmelin.Learning.Scenes.Clear;component/DashboardSea.xaml";

    /// <summary>
    /// Each month from 1 to 12 falls in exactly one season, and Winter wraps the year end with 12,
    /// 1 and 2.
    /// </summary>
    public static IReadOnlyDictionary<SceneSeason, int[]> SeasonMonths { get; } =
        new Dictionary<SceneSeason, int[]>
        {
            [SceneSeason.Spring] = [3, 4, 5],
            [SceneSeason.Summer] = [6, 7, 8],
            [SceneSeason.Autumn] = [9, 10, 11],
            [SceneSeason.Winter] = [12, 1, 2],
        };

    /// <summary>
    /// A month outside 1 to 12 matches no season, so First throws InvalidOperationException; month
    /// 1 gives Winter.
    /// </summary>
    public static SceneSeason SeasonOf(int month) =>
        SeasonMonths.First(p => p.Value.Contains(month)).Key;

    /// <summary>
    /// Order matters wherever callers take the first entry of a kind. NewYear runs from (12, 26) to
    /// (01, 05), so its range crosses the year end.
    /// </summary>
    public static IReadOnlyList<SceneInfo> All { get; } =
    [
        new(Clear, "맑은 날", Bundle("Clear"), SceneKind.Basic),
        new(Rainy, "비 오는 날", Bundle("Rainy"), SceneKind.Weather),
        new(Snowy, "눈 오는 날", Bundle("Snowy"), SceneKind.Weather, Season: SceneSeason.Winter),
        new(Sunset, "황혼", Bundle("Sunset"), SceneKind.TimeOfDay),
        new(Sunrise, "해 뜰 녘", Bundle("Sunrise"), SceneKind.TimeOfDay),
        new(Starry, "별밤", Bundle("Starry"), SceneKind.TimeOfDay),
        new(Mist, "안개", Bundle("Mist"), SceneKind.Weather),
        new(Spring, "봄", Bundle("Spring"), SceneKind.Season, Season: SceneSeason.Spring),
        new(Summer, "여름", Bundle("Summer"), SceneKind.Season, Season: SceneSeason.Summer),
        new(Sunshower, "여우비", Bundle("Sunshower"), SceneKind.Weather),
        new(FlyingFish, "날치", Bundle("FlyingFish"), SceneKind.Weather),
        new(Doldrums, "무풍", Bundle("Doldrums"), SceneKind.Weather),
        new(Waterspout, "물기둥", Bundle("Waterspout"), SceneKind.Weather),
        new(Ogygia, "오기기아", Bundle("Ogygia"), SceneKind.Weather),
        new(Rainbow, "무지개", Bundle("Rainbow"), SceneKind.Weather),
        new(Halloween, "할로윈", Bundle("Halloween"), SceneKind.Event, From: (10, 25), Until: (10, 31)),
        new(Christmas, "크리스마스", Bundle("Christmas"), SceneKind.Event, From: (12, 15), Until: (12, 25)),
        new(NewYear, "새해", Bundle("NewYear"), SceneKind.Event, From: (12, 26), Until: (01, 05)),
        new(Still, "움직임 없는 화면", Bundle("Still"), SceneKind.Still),
    ];

    /// <summary>
    /// Returns null when no key matches. String equality is ordinal and case-sensitive, so "Clear"
    /// does not find "clear".
    /// </summary>
    public static SceneInfo? Find(string key) => All.FirstOrDefault(s => s.Key == key);
}
