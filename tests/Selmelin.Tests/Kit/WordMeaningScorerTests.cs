/*
 * Scores a word's meaning answer with WordMeaningScorer over a real learned-words database in a
 * temporary folder and a fake grading client. The fake counts its calls and returns whatever
 * result the test set. This lets each test show whether the scorer asked the server, which grading
 * source it reports, and whether a server pass was stored and answered from cache later. xUnit
 * builds a new instance per test, so the database and the call count start fresh each time.
 */
using Selmelin.Learning.Kit.Network;
using Selmelin.Learning.Kit.Scoring;
using Selmelin.WPF.Common.Services.Database;

namespace Selmelin.Tests.Kit;

public class WordMeaningScorerTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "kit-meaning-" + Guid.NewGuid().ToString("N"));
    private readonly LearnedDatabaseService _learned;
    private readonly GradingServer _gpt = new();
    private readonly WordMeaningScorer _scorer;

    public WordMeaningScorerTests()
    {
        // A constructor cannot await, so initialization is waited on synchronously before the
        // scorer is built over the database.
        _learned = new LearnedDatabaseService(Path.Combine(_dir, "learned.db"));
        _learned.InitializeAsync().GetAwaiter().GetResult();
        _scorer = new WordMeaningScorer(_learned, _gpt);
    }

    [Fact]
    public async Task Main_meaning_is_right_without_asking_the_server()
    {
        // The answer equals the main meaning once spaces and the period are dropped, so it scores
        // 100 from ADMIN without a server call.
        var r = await _scorer.ScoreMeaningAsync(1, "apple", "사과", " 사과. ", null, null);
        Assert.Equal((100, "ADMIN", true), (r.Score, r.GradingSource, r.IsCorrect));
        Assert.Equal(0, _gpt.Calls);
    }

    [Fact]
    public async Task Server_pass_is_learned_and_answered_from_cache_next_time()
    {
        _gpt.Next = new GptWordMeaningGradeResult { Status = GptResultStatus.Success, Score = 100 };
        var first = await _scorer.ScoreMeaningAsync(2, "run", "달리다", "뛰다", 7, 3);
        // The second answer differs only by punctuation and is served from the stored pass, so the
        // server sees a single call.
        var second = await _scorer.ScoreMeaningAsync(2, "run", "달리다", "뛰다!", 7, 3);
        Assert.Equal((100, "GPT"), (first.Score, first.GradingSource));
        Assert.Equal((100, "CACHE", true), (second.Score, second.GradingSource, second.IsCorrect));
        Assert.Equal(1, _gpt.Calls);
    }

    [Fact]
    public async Task Wrong_answer_scores_zero_and_is_not_learned()
    {
        _gpt.Next = new GptWordMeaningGradeResult { Status = GptResultStatus.Success, Score = 0 };
        var r = await _scorer.ScoreMeaningAsync(3, "run", "달리다", "먹다", null, null);
        Assert.Equal((0, false), (r.Score, r.IsCorrect));
        // A server score of 0 leaves no cached synonym for the same first argument and meaning.
        Assert.Empty(await _learned.GetCachedWordSynonymsAsync(3, "달리다"));
    }

    [Theory]
    [InlineData(GptResultStatus.Timeout, "GPT_TIMEOUT")]
    [InlineData(GptResultStatus.Error, "GPT_ERROR")]
    public async Task Server_failure_scores_zero_with_its_source(GptResultStatus status, string source)
    {
        // Score is left unset; the status alone is expected to give 0 with the GPT_TIMEOUT or
        // GPT_ERROR source.
        _gpt.Next = new GptWordMeaningGradeResult { Status = status };
        var r = await _scorer.ScoreMeaningAsync(4, "run", "달리다", "뛰다", null, null);
        Assert.Equal((0, source, false), (r.Score, r.GradingSource, r.IsCorrect));
    }

    [Fact]
    public async Task Empty_answer_scores_zero_without_asking_the_server()
    {
        // Whitespace alone counts as empty: the answer scores 0 with source EMPTY and no server
        // call.
        var r = await _scorer.ScoreMeaningAsync(5, "run", "달리다", "  ", null, null);
        Assert.Equal((0, "EMPTY"), (r.Score, r.GradingSource));
        Assert.Equal(0, _gpt.Calls);
    }

    public void Dispose()
    {
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        // Deletion failures from files still held are swallowed, so cleanup never fails a test.
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }

    private sealed class GradingServer : IGptClient
    {
        /// <summary>
        /// The default is an Error result, so a call that a test did not prepare for is graded as a
        /// server error.
        /// </summary>
        public GptWordMeaningGradeResult Next { get; set; } = new() { Status = GptResultStatus.Error };
        public int Calls { get; private set; }

        public Task<GptWordMeaningGradeResult> GradeWordMeaningAsync(int? wordId, GptWordMeaningInput input, CancellationToken ct = default)
        {
            Calls++;
            return Task.FromResult(Next);
        }

        /// <summary>
        /// The other grading calls throw, so a scorer that reaches any of them fails the test.
        /// </summary>
        public Task<GptGradeResult> GradeKoreanAsync(int? senno, IReadOnlyList<GptChunkInput> chunks, CancellationToken ct = default) => throw new NotSupportedException();
        public Task<GptWritingGradeResult> GradeWritingAsync(int? sentenceId, GptWritingInput input, CancellationToken ct = default) => throw new NotSupportedException();
        public Task<GptGrammarGradeResult> GradeGrammarAsync(int? itemId, GptGrammarInput input, CancellationToken ct = default) => throw new NotSupportedException();
        public Task<GptEnglishWordGradeResult> GradeEnglishWordAsync(long? wordId, string answer, string studentAnswer, CancellationToken ct = default) => throw new NotSupportedException();
    }
}
