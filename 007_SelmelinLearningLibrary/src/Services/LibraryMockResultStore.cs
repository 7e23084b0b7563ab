/*
 * Keeps the local rows for mock test attempts, keyed by student, unit and the Level property, and
 * starts, resumes, advances and completes them through the data database. Level and ResumeUid are
 * set by the caller, and they must be set before the find, max-inning and start calls, because
 * those calls read them.
 */
using System.Threading.Tasks;
using Selmelin.Learning.Contract;
using Selmelin.WPF.Common.Services.Database;

namespace Selmelin.Learning.Library.Services
{
    public sealed class LibraryMockResultStore : IResultStore
    {
        private readonly DataDatabaseService _dataDb;
        public LibraryMockResultStore(DataDatabaseService dataDb) { _dataDb = dataDb; }

        public string Module => "READING2";

        /// <summary>
        /// Defaults to 0, so queries made before a caller sets it look at level 0.
        /// </summary>
        public int Level { get; set; }
        /// <summary>
        /// When set, it is passed to the database when a new row is started.
        /// </summary>
        public string? ResumeUid { get; set; }

        public async Task<IncompleteRow?> FindIncompleteAsync(int studentId, int unitNo)
        {
            var r = await _dataDb.GetIncompleteMocktestResultAsync(studentId, Level, unitNo);
            // The database returns a nullable struct, and only its id, inning and last step are
            // carried over.
            return r == null ? null : new IncompleteRow(r.Value.ResultId, r.Value.Inning, r.Value.LastStepNo);
        }

        public Task<int> MaxCompletedInningAsync(int studentId, int unitNo)
            => _dataDb.GetMocktestMaxInningAsync(studentId, Level, unitNo);

        public Task<long> StartRowAsync(int studentId, int unitNo, int inning)
            => _dataDb.StartMocktestResultAsync(studentId, Level, unitNo, inning, ResumeUid);

        public async Task<(int inning, int journeyNo)> ReadInningAsync(long resultId, int studentId)
        {
            var inning = await _dataDb.GetMocktestInningAsync(resultId);
            // The journey number is looked up by student and module, not taken from the result
            // row.
            var journeyNo = await _dataDb.GetJourneyNoAsync(studentId, Module);
            return (inning, journeyNo);
        }

        /// <summary>
        /// Nothing needs preparing before a resume, so this completes at once.
        /// </summary>
        public Task PrepareResumeAsync(long resultId, int lastStepNo) => Task.CompletedTask;

        public Task MarkStepAsync(long resultId, int stepNo) => _dataDb.MarkMocktestStepAsync(resultId, stepNo);

        /// <summary>
        /// Only the duration is stored, and the body argument is not used.
        /// </summary>
        public Task CompleteAsync(long resultId, int durationSec, ResultBody body)
            => _dataDb.CompleteMocktestDayAsync(resultId, durationSec);

        public Task<string> ResultUidAsync(long resultId)
            => _dataDb.EnsureResultUidAsync(LibraryMockResultOutbox.Table, resultId);
    }
}
