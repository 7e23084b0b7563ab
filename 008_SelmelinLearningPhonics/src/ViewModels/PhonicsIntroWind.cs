using Selmelin.Learning.Kit.Controls;

namespace Selmelin.Learning.Phonics.ViewModels;

/// <summary>
/// Phonics course-map 인카운터의 윈드 값(pip 개수·템포).
/// </summary>
public static class PhonicsIntroWind
{
    /// <summary>윈드 pip 최대 개수.</summary>
    public const int MaxStreams = 6;

    /// <summary>
    /// Maps a unit state to its pip count and tempo. Open gives 4 pips at full tempo, Skimming
    /// gives 1 pip at 0.75, and every other state falls back to 3 pips at 0.95, all within
    /// MaxStreams.
    /// </summary>
    public static (int Streams, double Tempo) ForUnit(IntroUnitState state) => state switch
    {
        IntroUnitState.Open => (4, 1.0),
        IntroUnitState.Skimming => (1, 0.75),
        _ => (3, 0.95),
    };

    /// <summary>Final 테스트의 윈드 값.</summary>
    public static readonly (int Streams, double Tempo) FinalTest = (6, 1.0);

    /// <summary>대기 상태의 윈드 값.</summary>
    public static readonly (int Streams, double Tempo) Waiting = (1, 0.75);
}
