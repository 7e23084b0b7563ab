namespace Selmelin.Learning.Kit.Audio.Scoring;

public interface ISpeechGrader
{
    /// <summary>
    /// The transcript is compared with the sentence, its accepted candidates and its variants;
    /// the best match decides. Every required word has to be heard for a correct verdict.
    /// </summary>
    Task<SpeechSentenceVerdict> GradeSentenceAsync(
        byte[] wavData,
        string sentence,
        IReadOnlyList<string> candidates,
        IReadOnlyList<string> requiredWords,
        IReadOnlyList<string> variants,
        SpeechGradeMode mode,
        CancellationToken ct = default);
}

/// <summary>영화 말하기 문장의 정답 후보와 발음 변형 — 음소 모델을 미리 올린다.</summary>
public interface IMoviePhonemeScorer
{
    Task PreloadAsync();

    Task<IReadOnlyList<string>> GetCandidatesAsync(int sentenceId, CancellationToken ct = default);

    Task<IReadOnlyList<string>> GetVariantsAsync(int sentenceId, CancellationToken ct = default);
}

/// <summary>파닉스 단어 그림자 채점기 — 학습 동안 모델을 올려 두고 끝나면 내려놓는다.</summary>
public interface IVocaPhonicsShadowScorer
{
    Task PreloadAsync();

    void Release();
}

/// <summary>파닉스 음소 인식기.</summary>
public interface IPhonemeRecognizer
{
    Task PreloadAsync();
}
