namespace Selmelin.Learning.Kit.Controls;

/// <summary>도입 화면에서 한 유닛이 놓인 상태.</summary>
public enum IntroUnitState
{
    NotStarted,
    InProgress,
    /// <summary>예전에 마친 유닛 — 오늘은 아직 하지 않았다.</summary>
    Skimming,
    /// <summary>오늘 마쳤다 — 다시 하려면 재학습.</summary>
    Completed,
    /// <summary>오늘 할 것을 모두 마쳤다 — 더 열리지 않는다.</summary>
    Mastered,

    Open = NotStarted,
    Done = Completed,
    Complete = Mastered,
}
