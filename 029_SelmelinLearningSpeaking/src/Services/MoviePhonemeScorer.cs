using Selmelin.Learning.Kit.Audio.Scoring;

namespace Selmelin.Learning.Speaking.Services;

/// <summary>
/// 음소 모델 없이 도는 채점 보조 — 올릴 모델이 없고, 문장마다 덧붙일 정답 후보·발음 변형도 없다.
/// 판정은 문장 글 하나로만 한다.
/// </summary>
public sealed class MoviePhonemeScorer : IMoviePhonemeScorer
{
    public Task PreloadAsync() => Task.CompletedTask;

    public Task<IReadOnlyList<string>> GetCandidatesAsync(int sentenceId, CancellationToken ct = default)
        => Task.FromResult<IReadOnlyList<string>>([]);

    public Task<IReadOnlyList<string>> GetVariantsAsync(int sentenceId, CancellationToken ct = default)
        => Task.FromResult<IReadOnlyList<string>>([]);
}
