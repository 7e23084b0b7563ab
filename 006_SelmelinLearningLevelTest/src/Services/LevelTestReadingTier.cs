namespace Selmelin.Learning.LevelTest.Services;

/// <summary>
/// Reading vocabulary tier relative to the drawn CEFR level.
/// </summary>
public enum LevelTestReadingTier
{
    /// <summary>One level below the target CEFR band.</summary>
    Below = 1,

    /// <summary>The target CEFR band.</summary>
    Center = 2,

    /// <summary>One level above the target CEFR band.</summary>
    Above = 3
}
