namespace Selmelin.Learning.Reading.Views.Phases;

/// <summary>길잡이 말풍선 꼬리의 방향.</summary>
public enum ReadingSyntaxGuideTail
{
    /// <summary>아래쪽 꼬리 — 말풍선이 대상 위에 있다.</summary>
    Down,
    /// <summary>위쪽 꼬리 — 말풍선이 대상 아래에 있다.</summary>
    Up,
}
