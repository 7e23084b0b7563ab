/*
 * Holds shared thresholds and a version tag for speaking judgement as compile-time constants,
 * which callers embed when built.
 */
namespace Selmelin.WPF.Common.Constants.Learning;

public static class SpeakingJudgeConstants
{
    public const double MinAttemptSeconds      = 0.5;
    public const int    VocaPhonicsShadowPassScore = 65;
    public const int    PhonemeToleranceMax    = 1;
    public const int    PhonemeExactMatchMaxLength = 2;
    public const string RecognizerVersion      = "xlsr53-1";
}
