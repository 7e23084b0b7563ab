namespace Selmelin.Learning.LevelTest.Services;

/// <summary>
/// Result of applying one answered band to grammar progress.
/// </summary>
/// <param name="Progress">Updated progress record.</param>
/// <param name="NextBand">Band to present next, when continuing.</param>
/// <param name="FinalLevel">CEFR level when confirmed.</param>
/// <param name="ArrivalForNext">Arrival mode for the next presentation.</param>
/// <param name="ConfirmReason">Confirm reason when finishing the test.</param>
public sealed record LevelTestGrammarBandDecision(
    LevelTestGrammarProgress Progress,
    int NextBand,
    int FinalLevel,
    LevelTestArrival ArrivalForNext,
    LevelTestGrammarConfirmReason ConfirmReason);
