/*
 * Stores VOCAPHONICS progress in the table shared with the phonics quiz, following the
 * IResultStore lifecycle: find an unfinished row, start one, read its inning and journey number,
 * mark steps passed, then complete it. WordCount must be set before StartRowAsync and Answers
 * before CompleteAsync, because those methods read the properties instead of taking arguments.
 * ResultUidAsync uses the outbox's table constant, so uids match the ones sent.
 */
using Selmelin.Learning.Contract;
using Selmelin.WPF.Common.Services.App;
using Selmelin.WPF.Common.Services.Database;

namespace Selmelin.Learning.VocaPhonics.Services
{
    /// <summary>
    /// VOCAPHONICS 결과 저장. 파닉스 퀴즈 자리(DATA_WORD_PHONICS_RESULT)를 그대로 쓴다.
    /// </summary>
    public sealed class VocaPhonicsResultStore : IResultStore
    {
        private readonly DataDatabaseService _dataDb;
        private readonly SessionService _session;

        /// <summary>
        /// Defaults to empty, so CompleteAsync without assigned answers stores none.
        /// </summary>
        public IReadOnlyList<(long WordId, string Word, bool IsCorrect, string RecognizedText, string? GradingSource)> Answers { get; set; }
            = Array.Empty<(long, string, bool, string, string?)>();

        public VocaPhonicsResultStore(DataDatabaseService dataDb, SessionService session)
        {
            _dataDb = dataDb;
            _session = session;
        }

        public string Module => "VOCAPHONICS";

        public int WordCount { get; set; }

        public async Task<IncompleteRow?> FindIncompleteAsync(int studentId, int unitNo)
        {
            var r = await _dataDb.GetIncompleteVocaPhonicsResultAsync(studentId, unitNo);
            if (r == null) return null;
            // Keeps the step within 0–4, so 7 becomes 4 and -1 becomes 0.
            var step = Math.Clamp(r.Value.lastStepNo, 0, 4); // 1자리 칸 범위를 넘지 않게
            return new IncompleteRow(r.Value.resultId, r.Value.lastAttemptNo, step);
        }

        public async Task<int> MaxCompletedInningAsync(int studentId, int unitNo)
            => (await _dataDb.GetVocaPhonicsUnitInningsAsync(studentId))
                .TryGetValue(unitNo, out var m) ? m : 0;

        public Task<long> StartRowAsync(int studentId, int unitNo, int inning)
            => _dataDb.InsertVocaPhonicsResultStartAsync(studentId, unitNo, WordCount, inning);

        public async Task<(int inning, int journeyNo)> ReadInningAsync(long resultId, int studentId)
        {
            var inning = await _dataDb.GetVocaPhonicsResultInningAsync(resultId);
            var journeyNo = await _dataDb.GetJourneyNoAsync(studentId, Module);
            return (inning, journeyNo);
        }

        /// <summary>
        /// Resuming needs no preparation here, so this finishes at once.
        /// </summary>
        public Task PrepareResumeAsync(long resultId, int lastStepNo)
            => Task.CompletedTask;

        public Task MarkStepAsync(long resultId, int stepNo)
            => _dataDb.MarkVocaPhonicsStepPassedAsync(resultId, stepNo);

        public Task CompleteAsync(long resultId, int durationSec, ResultBody body)
            => _dataDb.FinishVocaPhonicsUnitResultAsync(
                resultId, _session.CurrentStudent?.StudentId ?? 0, body.Score ?? 0, Answers, durationSec);

        public Task<string> ResultUidAsync(long resultId)
            => _dataDb.EnsureResultUidAsync(VocaPhonicsResultOutbox.Table, resultId);
    }
}
