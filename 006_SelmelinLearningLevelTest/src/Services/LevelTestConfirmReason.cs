namespace Selmelin.Learning.LevelTest.Services;

/// <summary>
/// Reason a level test finished with a confirmed CEFR band.
/// </summary>
public enum LevelTestConfirmReason
{
    /// <summary>Test has not confirmed a level.</summary>
    None,

    /// <summary>Upward movement stopped at the highest level.</summary>
    MaxLevelCeiling,

    /// <summary>Downward movement stopped at the lowest level.</summary>
    MinLevelFloor,

    /// <summary>Two passes at the current level.</summary>
    SecondBatchPass,

    /// <summary>Pass at the lowest level after confirmation was forced.</summary>
    MinLevelSecondBatch,

    /// <summary>Returned from an upper attempt to the lower band.</summary>
    ReturnedFromUpper,

    /// <summary>Passed the first attempt at the upper level after descending.</summary>
    PassedAfterDescent
}
