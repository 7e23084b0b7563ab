namespace Selmelin.Learning.Kit.Controls;

/// <summary>도입 화면의 유닛 상태·순서 규칙 — 모든 학습 모듈이 함께 쓴다.</summary>
public static class IntroUnitRule
{
    /// <summary>
    /// A half-done result wins over everything, then today's finish, then any earlier finished
    /// inning.
    /// </summary>
    public static IntroUnitState StateOf(int doneInnings, bool hasIncomplete, bool doneToday)
    {
        if (hasIncomplete) return IntroUnitState.InProgress;
        if (doneToday) return IntroUnitState.Completed;
        return doneInnings > 0 ? IntroUnitState.Skimming : IntroUnitState.NotStarted;
    }

    public static bool IsFinished(IntroUnitState state)
        => state is IntroUnitState.Completed or IntroUnitState.Mastered;

    public static string ButtonText(IntroUnitState state) => state switch
    {
        IntroUnitState.InProgress => "이어하기",
        IntroUnitState.Skimming => "복습하기",
        IntroUnitState.Completed => "재학습",
        IntroUnitState.Mastered => "마침",
        _ => "시작하기",
    };

    /// <summary>빈 제목이면 대신 쓸 이름.</summary>
    public static string TitleOf(string fallback, string? title)
        => string.IsNullOrWhiteSpace(title) ? fallback : title;

    /// <summary>차례가 된 첫 유닛 — 모두 마쳤으면 -1.</summary>
    public static int TurnIndex(IReadOnlyList<IntroUnitState> states)
    {
        for (var i = 0; i < states.Count; i++)
            if (!IsFinished(states[i])) return i;
        return -1;
    }

    /// <summary>앞 유닛을 마치지 않았는데 이 유닛도 마치지 않았으면 순서에 막힌다.</summary>
    public static bool IsOrderLocked(IReadOnlyList<IntroUnitState> states, int index)
    {
        var turn = TurnIndex(states);
        return turn >= 0 && turn < index && !IsFinished(states[index]);
    }

    public static bool CanStart(IReadOnlyList<IntroUnitState> states, int index)
        => index >= 0 && index < states.Count && !IsOrderLocked(states, index);

    /// <summary>장면에 그릴 유닛 — 차례가 된 유닛, 모두 마쳤으면 마지막 유닛, 없으면 -1.</summary>
    public static int SceneIndex(IReadOnlyList<IntroUnitState> states)
    {
        var turn = TurnIndex(states);
        return turn >= 0 ? turn : states.Count - 1;
    }
}
