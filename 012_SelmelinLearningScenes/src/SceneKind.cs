namespace Selmelin.Learning.Scenes;

/// <summary>
/// RungOf places any kind other than Basic or Still at rung 0.
/// </summary>
public enum SceneKind
{
    Basic,      // 맑은 날 — 기본 장면
    Season,     // spring·summer — 철에 묶인 것
    Weather,    // rain·snow 등 날씨
    TimeOfDay,  // sunset·sunrise·starry — 하루 중 때
    Event,      // halloween·christmas·newyear — 기간이 된 날짜에만
    Still,      // 움직임 없는 화면 — 일상 순환에서는 떨어져 있다
}

/// <summary>
/// Each value needs an entry in SceneCalendar.SeasonMonths.
/// </summary>
public enum SceneSeason { Spring, Summer, Autumn, Winter }
