/*
 * Tests how ScenePicker chooses a scene from SceneCalendar.All for a given day, a list of recent
 * keys and a seeded Random. It also checks how SceneHistory keeps recent keys in a text file and
 * how SceneLadder lists fallback scenes. Festival spans win over recency, a seasonal scene takes
 * its turn unless it is recent, and still is never picked but ends the ladder.
 */
using Selmelin.Learning.Scenes;

namespace Selmelin.Tests.Scenes;

public sealed class ScenePickerTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("selmelin-scenes-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    /// <summary>
    /// A fixed seed of 7 makes each pick repeatable, so a theory row always gets the same scene for
    /// the same inputs.
    /// </summary>
    private static string Pick(DateTime day, params string[] recent) =>
        ScenePicker.Pick(SceneCalendar.All, day, recent, new Random(7)).Key;

    [Fact]
    public void Picked_scene_is_remembered_and_kept_off_the_next_days()
    {
        var history = new SceneHistory(Path.Combine(_root, "login_scenes.txt"));
        var seen = new List<string>();
        for (var d = 0; d < 3; d++)
        {
            // Each day uses its own seed and the history's current recent list, so a scene picked
            // once is kept off the following two days.
            var key = ScenePicker.Pick(SceneCalendar.All, new DateTime(2025, 4, 14).AddDays(d), history.Recent(), new Random(d)).Key;
            Assert.DoesNotContain(key, seen);
            history.Remember(key);
            seen.Insert(0, key);
        }
        // Recent returns newest first, which is the reverse of pick order.
        Assert.Equal(seen, history.Recent());
    }

    [Theory]
    [InlineData(2025, 10, 25, SceneCalendar.Halloween)]
    [InlineData(2025, 10, 31, SceneCalendar.Halloween)]
    [InlineData(2025, 12, 15, SceneCalendar.Christmas)]
    [InlineData(2025, 12, 25, SceneCalendar.Christmas)]
    [InlineData(2025, 12, 26, SceneCalendar.NewYear)]
    [InlineData(2026, 1, 5, SceneCalendar.NewYear)]
    public void A_festival_day_wears_its_festival_even_when_just_shown(int y, int m, int d, string key)
    {
        Assert.Equal(key, Pick(new DateTime(y, m, d)));
        // A festival scene is picked even when it is the most recent one.
        Assert.Equal(key, Pick(new DateTime(y, m, d), key));
    }

    [Theory]
    [InlineData(2025, 10, 24)]
    [InlineData(2025, 11, 1)]
    [InlineData(2026, 1, 6)]
    public void Outside_a_festival_span_no_event_is_picked(int y, int m, int d)
    {
        var key = Pick(new DateTime(y, m, d));
        // Days just outside each span never get an Event scene.
        Assert.NotEqual(SceneKind.Event, SceneCalendar.Find(key)!.Kind);
    }

    [Theory]
    [InlineData(7, SceneCalendar.Summer)]
    [InlineData(4, SceneCalendar.Spring)]
    [InlineData(2, SceneCalendar.Snowy)]
    public void Seasonal_scene_takes_its_turn_then_gives_way(int month, string seasonal)
    {
        var day = new DateTime(2025, month, 10);
        // With only Rainy recent, the month's seasonal scene is picked.
        Assert.Equal(seasonal, Pick(day, SceneCalendar.Rainy));
        // Once the seasonal scene is recent too, a non-seasonal scene other than Rainy comes next.
        var next = Pick(day, seasonal, SceneCalendar.Rainy);
        Assert.False(SceneCalendar.Find(next)!.IsSeasonal);
        Assert.NotEqual(SceneCalendar.Rainy, next);
    }

    [Fact]
    public void Still_is_never_picked_and_recent_scenes_are_skipped()
    {
        var recent = new[] { SceneCalendar.Summer, SceneCalendar.Clear, SceneCalendar.Rainy };
        // Forty seeds on the same summer day check that the rule holds whatever the random draw.
        for (var seed = 0; seed < 40; seed++)
        {
            var key = ScenePicker.Pick(SceneCalendar.All, new DateTime(2025, 7, 10), recent, new Random(seed)).Key;
            Assert.DoesNotContain(key, recent);
            Assert.NotEqual(SceneCalendar.Still, key);
        }
    }

    [Fact]
    public void History_keeps_three_newest_first_without_repeats()
    {
        // The file's folder does not exist yet, and Recent with no file is empty.
        var history = new SceneHistory(Path.Combine(_root, "sub", "h.txt"));
        Assert.Empty(history.Recent());
        // Trace: c; b c; a b c; b a c; then d b a, because a repeat moves to the front and only
        // three are kept.
        foreach (var k in new[] { "c", "b", "a", "b", "d" }) history.Remember(k);
        Assert.Equal(new[] { "d", "b", "a" }, history.Recent());
    }

    [Fact]
    public void Ladder_steps_down_from_a_fault_to_clear_then_still()
    {
        var all = SceneCalendar.All;
        var rainy = SceneCalendar.Find(SceneCalendar.Rainy)!;
        // The ladder starts at the given scene and steps to clear, then still, skipping any key in
        // the set.
        Assert.Equal(new[] { "rainy", "clear", "still" }, SceneLadder.From(all, rainy, new HashSet<string>()).Select(s => s.Key));
        Assert.Equal(new[] { "clear", "still" }, SceneLadder.From(all, rainy, new HashSet<string> { "rainy" }).Select(s => s.Key));
        Assert.Equal(new[] { "still" }, SceneLadder.From(all, rainy, new HashSet<string> { "rainy", "clear" }).Select(s => s.Key));
        Assert.Equal(new[] { "still" }, SceneLadder.From(all, SceneCalendar.Find(SceneCalendar.Clear)!, new HashSet<string> { "clear" }).Select(s => s.Key));
        // When still itself is in the set, nothing is left.
        Assert.Empty(SceneLadder.From(all, SceneCalendar.Find(SceneCalendar.Still)!, new HashSet<string> { "still" }));
    }
}
