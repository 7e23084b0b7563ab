using Selmelin.Learning.Kit.Audio.Scoring;
using Selmelin.WPF.Common.Constants.Learning;

namespace Selmelin.Learning.VocaPhonics.Services;

/// <summary>
/// 음소 모델 없이 도는 그림자 채점기 — 올릴 모델이 없다. 음성 인식 글과 단어(별칭 포함)의 글자 일치율을
/// 점수로 남기고, 맞음·틀림 판정은 바꾸지 않는다.
/// </summary>
public sealed class VocaPhonicsShadowScorer : IVocaPhonicsShadowScorer
{
    public const string RecognizerVersion = "whisper-text";

    public Task PreloadAsync() => Task.CompletedTask;

    public void Release() { }

    /// <summary>들린 글이 없으면 NO_ATTEMPT, 일치율이 통과 점수 이상이면 PASS, 아니면 FAIL.</summary>
    public static ShadowVerdict Score(string? recognized, string word, IReadOnlyList<string> aliases)
    {
        var heard = Letters(recognized);
        if (heard.Length == 0) return new ShadowVerdict(0, "NO_ATTEMPT", RecognizerVersion, "");
        var score = aliases.Prepend(word).Select(Letters).Where(a => a.Length > 0)
            .Select(a => Similarity(a, heard)).DefaultIfEmpty(0).Max();
        var verdict = score >= SpeakingJudgeConstants.VocaPhonicsShadowPassScore ? "PASS" : "FAIL";
        return new ShadowVerdict(score, verdict, RecognizerVersion, "");
    }

    private static string Letters(string? text)
        => new((text ?? "").ToLowerInvariant().Where(char.IsLetter).ToArray());

    /// <summary>편집 거리로 센 글자 일치율(0~100).</summary>
    private static int Similarity(string a, string b)
    {
        var d = new int[a.Length + 1, b.Length + 1];
        for (int i = 0; i <= a.Length; i++) d[i, 0] = i;
        for (int j = 0; j <= b.Length; j++) d[0, j] = j;
        for (int i = 1; i <= a.Length; i++)
            for (int j = 1; j <= b.Length; j++)
                d[i, j] = Math.Min(Math.Min(d[i - 1, j] + 1, d[i, j - 1] + 1),
                    d[i - 1, j - 1] + (a[i - 1] == b[j - 1] ? 0 : 1));
        return (int)Math.Round(100.0 * (1 - (double)d[a.Length, b.Length] / Math.Max(a.Length, b.Length)));
    }
}
