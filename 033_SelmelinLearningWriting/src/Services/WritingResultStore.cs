/*
 * Manages the local lifecycle of a writing result row: finding an unfinished one, starting a new
 * one, marking steps 1 to 3 and completing it. The current inning is held in the _inning field.
 * FindIncompleteAsync or StartRowAsync sets it, and ReadInningAsync later returns it. One of those
 * two calls must run first, or the default of 1 is reported.
 */
using Selmelin.Learning.Contract;
using Selmelin.WPF.Common.Services.Database;
using System;
using System.Threading.Tasks;

namespace Selmelin.Learning.Writing.Services
{
    public sealed class WritingResultStore : IResultStore
    {
        private readonly DataDatabaseService _dataDb;
        private int _inning = 1;

        public WritingResultStore(DataDatabaseService dataDb)
        {
            _dataDb = dataDb;
        }

        public string Module => "WRITING";

        public async Task<IncompleteRow?> FindIncompleteAsync(int studentId, int unitNo)
        {
            var row = await _dataDb.GetIncompleteWritingResultAsync(studentId, unitNo);
            if (row == null)
            {
                return null;
            }

            _inning = row.Value.inning;
            // The last step is clamped into 0..3, so a stored 5 resumes as 3 and -1 resumes as 0.
            return new IncompleteRow(row.Value.resultId, row.Value.inning, Math.Clamp(row.Value.lastStep, 0, 3));
        }

        public Task<int> MaxCompletedInningAsync(int studentId, int unitNo)
            => _dataDb.GetWritingUnitMaxInningAsync(studentId, unitNo);

        public async Task<long> StartRowAsync(int studentId, int unitNo, int inning)
        {
            var result = await _dataDb.StartWritingResultAsync(studentId, unitNo, inning);
            _inning = inning;
            return result.resultId;
        }

        public async Task<(int inning, int journeyNo)> ReadInningAsync(long resultId, int studentId)
        {
            // The inning comes from the cached field, not from resultId, so it reflects the most
            // recent find or start call.
            int inning = _inning;
            int journeyNo = await _dataDb.GetJourneyNoAsync(studentId, Module);
            return (inning, journeyNo);
        }

        public Task PrepareResumeAsync(long resultId, int lastStepNo) => Task.CompletedTask;

        public Task MarkStepAsync(long resultId, int stepNo)
        {
            // Step numbers outside 1..3 are ignored without touching the database.
            if (stepNo < 1 || stepNo > 3)
            {
                return Task.CompletedTask;
            }

            return _dataDb.MarkWritingStepAsync(resultId, stepNo);
        }

        /// <summary>
        /// Only the duration is saved; body is not used here.
        /// </summary>
        public Task CompleteAsync(long resultId, int durationSec, ResultBody body)
            => _dataDb.CompleteWritingResultAsync(resultId, durationSec);

        /// <summary>
        /// Uses the outbox's table name, so the UID matches the key of the letter later sent for
        /// this row.
        /// </summary>
        public Task<string> ResultUidAsync(long resultId)
            => _dataDb.EnsureResultUidAsync(WritingResultOutbox.Table, resultId);
    }
}
