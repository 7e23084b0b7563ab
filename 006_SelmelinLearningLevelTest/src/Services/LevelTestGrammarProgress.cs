namespace Selmelin.Learning.LevelTest.Services;

/// <summary>
/// Next presentation kind after applying a grammar band result.
/// </summary>
public enum LevelTestGrammarProgress
{
    /// <summary>Present another band at the same progression phase.</summary>
    Continue,

    /// <summary>Move to the next higher CEFR grammar band.</summary>
    MoveUp,

    /// <summary>Move to the next lower CEFR grammar band.</summary>
    MoveDown,

    /// <summary>Confirm the current level.</summary>
    Confirm
}
