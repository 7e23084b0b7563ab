/*
 * Gathers unsent mock test results from the local data database and turns each into a ResultLetter
 * whose body nests the result's answer logs, its steps and, under each step, that step's item logs
 * with their chunks. The sender gets the letters from TakeAsync and later reports each back
 * through AcceptedAsync or RejectedAsync. Each letter carries the database row id in Tag, and both
 * callbacks cast it back to long to update that row.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Selmelin.Learning.Contract;
using Selmelin.WPF.Common.Services.Database;

namespace Selmelin.Learning.Library.Services
{
    public sealed class LibraryMockResultOutbox : IResultOutbox
    {
        /// <summary>
        /// Shared with LibraryMockResultStore.ResultUidAsync, so the uid lookup and the sync-state
        /// update work on the same table.
        /// </summary>
        internal const string Table = "DATA_MOCKTEST_RESULT";
        private const string Route = "/api/mocktestresult";

        private readonly DataDatabaseService _dataDb;
        public LibraryMockResultOutbox(DataDatabaseService dataDb) { _dataDb = dataDb; }

        public string Module => "READING2";

        public async Task<IReadOnlyList<ResultLetter>> TakeAsync(SyncRound round)
        {
            // round.Limit caps how many results one round takes.
            var pending = await _dataDb.GetPendingMocktestResultsAsync(round.Limit);
            var list = new List<ResultLetter>(pending.Count);
            foreach (var r in pending)
            {
                // Each result needs three more queries, so a round with Limit results makes three
                // times that many calls after the first.
                var logs = await _dataDb.GetMocktestLogsAsync(r.ResultId);
                var steps = await _dataDb.GetMocktestStepsAsync(r.ResultId);
                var stepLogs = await _dataDb.GetMocktestStepLogsAsync(r.ResultId);

                // Step logs are not nested in storage: each step keeps only those whose PassageId
                // and StepCode both match it. The stored integer IsCorrect becomes a nullable
                // bool, so 1 gives true, 0 or 2 give false, and null stays null.
                var body = new
                {
                    result_uid = r.ResultUid,
                    student_id = r.StudentId,
                    level_no = r.LevelNo,
                    day_no = r.DayNo,
                    journey_no = r.JourneyNo,
                    inning = r.Inning,
                    test_score = r.TestScore,
                    test_total = r.TestTotal,
                    test_correct = r.TestCorrect,
                    test_sec = r.TestSec,
                    last_step_no = r.LastStepNo,
                    is_completed = r.IsCompleted,
                    duration_sec = r.DurationSec,
                    started_at = r.StartedAt,
                    completed_at = r.CompletedAt,
                    logs = logs.ConvertAll(l => new
                    {
                        question_id = l.QuestionId, passage_id = l.PassageId,
                        my_answer = l.MyAnswer, is_correct = l.IsCorrect,
                        solve_sec = l.SolveSec, answered_at = l.AnsweredAt
                    }),
                    steps = steps.ConvertAll(s => new
                    {
                        passage_id = s.PassageId, step_code = s.StepCode,
                        best_score = s.BestScore, read_sec = s.ReadSec, wpm = s.Wpm,
                        tries = s.Tries, done_at = s.DoneAt,
                        step_logs = stepLogs.FindAll(l => l.PassageId == s.PassageId
                                                          && l.StepCode == s.StepCode)
                            .ConvertAll(l => new
                            {
                                item_no = l.ItemNo, item_text = l.ItemText,
                                my_answer = l.MyAnswer, answer = l.Answer,
                                is_correct = l.IsCorrect == null ? (bool?)null : l.IsCorrect == 1,
                                score = l.Score, answered_at = l.AnsweredAt,
                                chunks = l.Chunks.ConvertAll(c => new
                                {
                                    chunk_no = c.ChunkNo, eng_text = c.EngText,
                                    my_answer = c.MyAnswer, answer = c.Answer, score = c.Score
                                })
                            })
                    })
                };
                // A readable summary of level, day, test score ("-" when the score is null) and
                // the number of steps, with a completion word added only when the result is
                // completed.
                var note = $"모의고사 레벨 {r.LevelNo} 제 {r.DayNo} 회 시험={r.TestScore?.ToString() ?? "-"} 활동={steps.Count}"
                           + (r.IsCompleted ? " 끝" : "");
                // Tag must hold a boxed long, because both callbacks unbox it with a direct (long)
                // cast.
                list.Add(new ResultLetter
                {
                    Module = Module,
                    Key = r.ResultUid,
                    StudentId = r.StudentId,
                    Route = Route, Body = body,
                    Table = Table, Tag = r.ResultId, Note = note
                });
            }
            return list;
        }

        /// <summary>
        /// The reply body is ignored, and success only marks the row as sent.
        /// </summary>
        public Task AcceptedAsync(ResultLetter letter, System.Text.Json.JsonElement reply)
            => _dataDb.MarkMocktestSentAsync((long)letter.Tag!);

        /// <summary>
        /// A rejected letter has its row's sync state set by result_id instead of being marked
        /// sent.
        /// </summary>
        public Task RejectedAsync(ResultLetter letter)
            => _dataDb.SetSyncStateAsync(Table, "result_id", (long)letter.Tag!, SyncState.Rejected);
    }
}
