namespace Selmelin.Learning.LevelTest.Services;

/// <summary>
/// Progression decision after a question batch.
/// </summary>
public enum LevelTestDecision
{
    /// <summary>Pass: move to the next upper CEFR level.</summary>
    MoveUp,

    /// <summary>Borderline pass: sample more at the current level.</summary>
    AddTen,

    /// <summary>Fail: move to the next lower CEFR level.</summary>
    MoveDown,

    /// <summary>Confirm the current level pending boundary rules.</summary>
    Confirm
}
