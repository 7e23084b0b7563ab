namespace Selmelin.Learning.LevelTest.Services;

/// <summary>
/// Reason a Grammar level test finished with a confirmed CEFR band.
/// </summary>
public enum LevelTestGrammarConfirmReason
{
    /// <summary>Test has not confirmed a level.</summary>
    None,

    /// <summary>Ascent reached the top band fully mastered.</summary>
    TopBandMastered,

    /// <summary>Descent reached the lowest band without full mastery.</summary>
    FloorNotMastered,

    /// <summary>Failed the first attempt at a band above origin.</summary>
    FailedAfterAscent,

    /// <summary>Fully mastered the first attempt at the band below origin.</summary>
    MasteredAfterDescent
}
