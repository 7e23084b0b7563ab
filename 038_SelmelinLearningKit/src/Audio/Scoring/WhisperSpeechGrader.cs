/*
 * Grades one spoken sentence by transcribing the WAV with the injected speech-to-text scorer and
 * comparing the heard words with the sentence, its candidates and its variants. Judge is static
 * and works on a transcript alone. It takes the best in-order match rate, requires every required
 * word, and compares the rate with the threshold for the mode.
 */
using System.Text.RegularExpressions;

namespace Selmelin.Learning.Kit.Audio.Scoring;

/// <summary>
/// Whisper 인식 글로 말하기 문장을 판정한다 — 정답 후보 중 가장 많이 맞은 단어 비율이 일치율이다.
/// </summary>
public sealed class WhisperSpeechGrader : ISpeechGrader
{
    /// <summary>문장 전체 따라 말하기는 80%, 교실 표현은 70% 이상이면 정답.</summary>
    public const int FullSentencePass = 80;
    public const int ClassroomPass = 70;

    /// <summary>
    /// Any character other than lowercase letters, digits, apostrophe and space becomes a space, so
    /// "Don't!" becomes "don't".
    /// </summary>
    private static readonly Regex NonWord = new(@"[^a-z0-9' ]", RegexOptions.Compiled);

    private readonly IWhisperSpeakingScorer _stt;

    public WhisperSpeechGrader(IWhisperSpeakingScorer stt)
    {
        _stt = stt;
    }

    public async Task<SpeechSentenceVerdict> GradeSentenceAsync(
        byte[] wavData,
        string sentence,
        IReadOnlyList<string> candidates,
        IReadOnlyList<string> requiredWords,
        IReadOnlyList<string> variants,
        SpeechGradeMode mode,
        CancellationToken ct = default)
    {
        // A null transcript is treated as empty text, which can never be judged correct.
        var recognized = await _stt.TranscribeAsync(wavData, ct) ?? "";
        // The shown scorer catches cancellation and returns empty text, so this check raises on
        // cancellation instead of returning a verdict.
        ct.ThrowIfCancellationRequested();
        return Judge(recognized, sentence, candidates, requiredWords, variants, mode);
    }

    public static SpeechSentenceVerdict Judge(
        string recognized,
        string sentence,
        IReadOnlyList<string> candidates,
        IReadOnlyList<string> requiredWords,
        IReadOnlyList<string> variants,
        SpeechGradeMode mode)
    {
        var heard = Words(recognized);
        // Answers that contain no words are dropped, so they cannot match.
        var answers = new[] { sentence }.Concat(candidates).Concat(variants)
            .Select(Words).Where(w => w.Length > 0).ToList();
        // With no usable answers, the score is 0.
        int score = answers.Count == 0 ? 0 : answers.Max(a => MatchRate(a, heard));
        // Each required phrase is split into words, and each word must appear somewhere in the
        // transcript, in any order. An empty requiredWords list always passes.
        bool hasRequired = requiredWords.Select(Words).All(r => r.All(heard.Contains));
        int pass = mode == SpeechGradeMode.Classroom ? ClassroomPass : FullSentencePass;
        return new SpeechSentenceVerdict
        {
            IsCorrect = heard.Length > 0 && hasRequired && score >= pass,
            Score = score,
            Recognized = recognized.Trim(),
            Source = SpeechJudgeSource.Whisper,
        };
    }

    /// <summary>정답 단어 중 순서대로 들린 단어의 비율(0~100) — 가장 긴 공통 부분열로 센다.</summary>
    public static int MatchRate(string[] answer, string[] heard)
    {
        if (answer.Length == 0) return 0;
        // The extra row and column stay zero and stand for empty prefixes.
        var lcs = new int[answer.Length + 1, heard.Length + 1];
        for (int i = 1; i <= answer.Length; i++)
            for (int j = 1; j <= heard.Length; j++)
                lcs[i, j] = answer[i - 1] == heard[j - 1]
                    ? lcs[i - 1, j - 1] + 1
                    : Math.Max(lcs[i - 1, j], lcs[i, j - 1]);
        // Divides by the answer length, not the heard length. For "i like red apples" against the
        // heard words "i like apples", the longest common subsequence is 3, so 3 of 4 gives 75.
        return (int)Math.Round(100.0 * lcs[answer.Length, heard.Length] / answer.Length);
    }

    /// <summary>
    /// The curly apostrophe is changed to a plain one before filtering; otherwise the filter would
    /// turn it into a space and split words such as "don't".
    /// </summary>
    private static string[] Words(string? text)
        => NonWord.Replace((text ?? "").ToLowerInvariant().Replace('’', '\''), " ")
            .Split(' ', StringSplitOptions.RemoveEmptyEntries);
}
