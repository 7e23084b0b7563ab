using Selmelin.Learning.Kit.Audio.Scoring;
using Selmelin.Learning.Kit.Scoring;
using Selmelin.WPF.Common.Constants.Learning;

namespace Selmelin.Learning.VocaPhonics.Services;

/// <summary>
/// 음소 모델 없이 도는 그림자 채점기 — 올릴 모델이 없다. 음성 인식 글을 단어(별칭 포함)의 철자 점수로 매겨
/// 기록에 남기고, 맞음·틀림 판정은 바꾸지 않는다.
/// </summary>
public sealed class VocaPhonicsShadowScorer : IVocaPhonicsShadowScorer
{
    public const string RecognizerVersion = "whisper-text";

    public Task PreloadAsync() => Task.CompletedTask;

    public void Release() { }

    /// <summary>들린 글이 없으면 NO_ATTEMPT, 점수가 통과 점수 이상이면 PASS, 아니면 FAIL.</summary>
    public static ShadowVerdict Score(string? recognized, string word, IReadOnlyList<string> aliases)
    {
        if (string.IsNullOrWhiteSpace(recognized)) return new ShadowVerdict(0, "NO_ATTEMPT", RecognizerVersion, "");
        var score = WordSpellingScorer.ScoreBest(recognized, aliases.Prepend(word));
        var verdict = score >= SpeakingJudgeConstants.VocaPhonicsShadowPassScore ? "PASS" : "FAIL";
        return new ShadowVerdict(score, verdict, RecognizerVersion, "");
    }
}
