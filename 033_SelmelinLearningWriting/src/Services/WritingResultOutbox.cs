/*
 * Builds outgoing result letters for writing results that have not been sent yet, and records the
 * server's answer back into the local database. TakeAsync reads up to round.Limit pending results.
 * For each one it gathers the writing logs, speaking logs and learning steps, makes sure the
 * result has a UID, and packs everything into a ResultLetter whose Tag holds the pending row.
 * AcceptedAsync and RejectedAsync later receive those letters and cast Tag back to read the result
 * id, so they only work on letters this class produced.
 */
using Selmelin.Learning.Contract;
using Selmelin.WPF.Common.Models.Log;
using Selmelin.WPF.Common.Models.Result;
using Selmelin.WPF.Common.Services.Database;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace Selmelin.Learning.Writing.Services
{
    public sealed class WritingResultOutbox : IResultOutbox
    {
        /// <summary>
        /// Internal so WritingResultStore can request UIDs against the same table, which keeps the
        /// UID a store hands out equal to the key of the letter sent here.
        /// </summary>
        internal const string Table = "DATA_WRITING_RESULT";
        private const string Route = "/api/writingresult";
        private readonly DataDatabaseService _dataDb;

        public WritingResultOutbox(DataDatabaseService dataDb)
        {
            _dataDb = dataDb;
        }

        public string Module => "WRITING";

        public async Task<IReadOnlyList<ResultLetter>> TakeAsync(SyncRound round)
        {
            // Each pending result then costs five awaited database calls, run one after another.
            var pending = await _dataDb.GetPendingWritingResultsAsync(round.Limit);
            var letters = new List<ResultLetter>(pending.Count);
            foreach (WritingResultPending item in pending)
            {
                var logs = await _dataDb.GetWritingLogsForSyncAsync(item.ResultId);
                var speakLogs = await _dataDb.GetWritingLogSpeakingsForSyncAsync(item.ResultId);
                var steps = await _dataDb.GetLearningStepsForSyncAsync(Module, item.ResultId);
                // The UID is ensured before the extra-study check because that check is looked up
                // by UID, not by result id.
                string resultUid = await _dataDb.EnsureResultUidAsync(Table, item.ResultId);
                bool isExtraStudy = await _dataDb.IsExtraStudyResultAsync(resultUid);

                var body = new
                {
                    ResultUid = resultUid,
                    IsExtraStudy = isExtraStudy,
                    item.StudentId,
                    item.UnitNo,
                    item.Step1Passed,
                    item.Step2Passed,
                    item.Step3Passed,
                    item.WriteScoreFirst,
                    item.WriteScoreFinal,
                    item.WriteTotalCount,
                    item.WriteCorrectCount,
                    item.SpeakScoreFirst,
                    item.SpeakScoreFinal,
                    item.SpeakTotalCount,
                    item.SpeakCorrectCount,
                    item.StartedAt,
                    item.CompletedAt,
                    item.JourneyNo,
                    item.Inning,
                    item.IsCompleted,
                    item.DurationSec,
                    Steps = steps.Select(st => new { st.StepCode, st.StartedAt, st.EndedAt, st.DurationSec }).ToList(),
                    Logs = logs.Select(l => new { l.StudentId, l.SentenceId, l.ExamStep, l.IsCorrect, l.Score,
                        l.GradingSource, l.StudentAnswer, l.AnsweredAt }).ToList(),
                    SpeakingLogs = speakLogs.Select(l => new { l.StudentId, l.SentenceId, l.ExamStep, l.IsCorrect,
                        l.Score, l.RecognizedText, l.MatchRate, l.AnsweredAt }).ToList()
                };

                // Key and Head.ResultUid both carry the UID. The head summary takes its score and
                // counts from the writing figures only, while the speaking figures travel only in
                // Body.
                letters.Add(new ResultLetter
                {
                    Module = Module,
                    Key = resultUid,
                    Head = new ResultLetterHead
                    {
                        StudentId = item.StudentId,
                        ResultUid = resultUid,
                        Module = Module,
                        UnitNo = item.UnitNo,
                        CompletedAt = item.CompletedAt,
                        Inning = item.Inning,
                        JourneyNo = item.JourneyNo,
                        IsCompleted = item.IsCompleted == 1,
                        Score = item.WriteScoreFinal,
                        CorrectCount = item.WriteCorrectCount,
                        SentenceCount = item.WriteTotalCount
                    },
                    StudentId = item.StudentId,
                    Route = Route,
                    Body = body,
                    Table = Table,
                    Tag = item,
                    Note = $"unit={item.UnitNo} inning={item.Inning} passed={item.Step1Passed}{item.Step2Passed}{item.Step3Passed}" +
                           (item.IsCompleted == 1 ? "" : " 진행 중") +
                           $" writeLogs={logs.Count} speakLogs={speakLogs.Count}"
                });
            }

            return letters;
        }

        public async Task AcceptedAsync(ResultLetter letter, JsonElement reply)
        {
            // The step flags and completion marked as sent come from the row as it was when the
            // letter was taken, not from a fresh read of the database.
            var item = (WritingResultPending)letter.Tag!;
            await _dataDb.MarkWritingResultSentAsync(item.ResultId, item.Step1Passed, item.Step2Passed, item.Step3Passed, item.IsCompleted);
            // Steps are marked after the result itself, using the same module name they were read
            // with.
            await _dataDb.MarkLearningStepsSentAsync(Module, item.ResultId);
        }

        /// <summary>
        /// Sets the sync state of this result's row to 2 through the generic setter, keyed by the
        /// result_id column of the shared table name.
        /// </summary>
        public Task RejectedAsync(ResultLetter letter)
            => _dataDb.SetSyncStateAsync(Table, "result_id", ((WritingResultPending)letter.Tag!).ResultId, 2);
    }
}
