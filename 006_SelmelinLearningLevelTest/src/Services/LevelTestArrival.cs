namespace Selmelin.Learning.LevelTest.Services;

/// <summary>
/// How the test arrived at the current CEFR level.
/// </summary>
public enum LevelTestArrival
{
    /// <summary>Initial band.</summary>
    Start,

    /// <summary>Reached after moving up from a lower level.</summary>
    FromLower,

    /// <summary>Reached after descending from an upper level.</summary>
    FromUpper
}
