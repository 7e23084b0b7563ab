namespace Selmelin.Learning.Scenes;

/// <summary>
/// One scene and when it may show, decided by the date and nothing else.
///
/// A festival carries its own span, a seasonal scene its season, and a scene with
/// neither is open every day.
/// </summary>
public sealed record SceneInfo(string Key, string Name, string Source, SceneKind Kind,
                               SceneSeason? Season = null,         // null = every season
                               (int M, int D)? From = null,         // festivals only
                               (int M, int D)? Until = null)
{
    public bool IsSeasonal => Kind != SceneKind.Event && Season is not null;

    public bool IsOpen(DateTime day)
    {
        if (Kind == SceneKind.Event)                              // festivals open by their own span
        {
            // A festival without both ends is never open.
            if (From is null || Until is null) return false;
            // Month and day fold into one number, so 20 December becomes 1220 and 5 January
            // becomes 105.
            var today = day.Month * 100 + day.Day;
            var start = From.Value.M * 100 + From.Value.D;
            var end = Until.Value.M * 100 + Until.Value.D;
            // a span such as 12/20–1/5 crosses the new year
            return start > end ? today >= start || today <= end
                               : today >= start && today <= end;
        }
        // A seasonal scene is open for every day of its season's months.
        if (Season is not null) return Season == SceneCalendar.SeasonOf(day.Month);
        return true;
    }
}
