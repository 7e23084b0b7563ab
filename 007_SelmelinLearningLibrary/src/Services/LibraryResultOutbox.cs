/*
 * Turns pending library results from the data database into result letters to send, one letter per
 * result, and writes the server's answer back to the row. TakeAsync loads up to the round's limit
 * of pending results. For each result it loads the steps and answer logs and nests them into one
 * JSON-shaped body. The numeric result id travels in the letter's Tag. AcceptedAsync and
 * RejectedAsync cast Tag back to long to mark the row sent or rejected, so Tag must hold a boxed
 * long.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Selmelin.Learning.Contract;
using Selmelin.WPF.Common.Models.Content.Library;
using Selmelin.WPF.Common.Services.Database;

namespace Selmelin.Learning.Library.Services
{
    public sealed class LibraryResultOutbox : IResultOutbox
    {
        /// <summary>
        /// Also passed to SetSyncStateAsync as the table whose result_id row is updated on
        /// rejection.
        /// </summary>
        internal const string Table = "DATA_LIBRARY_RESULT";
        const string Route = "/api/libraryresult";
        readonly DataDatabaseService _dataDb;

        public LibraryResultOutbox(DataDatabaseService dataDb) => _dataDb = dataDb;

        public string Module => "LIBRARY";

        public async Task<IReadOnlyList<ResultLetter>> TakeAsync(SyncRound round)
        {
            // round.Limit caps how many results one round takes; rows past the cap stay pending
            // for a later round.
            List<LibraryOutboxResult> results = await _dataDb.GetPendingLibraryResultsAsync(round.Limit)
                .ConfigureAwait(false);
            List<ResultLetter> letters = new List<ResultLetter>(results.Count);
            foreach (LibraryOutboxResult r in results)
            {
                // Each result costs two more queries, so a round with N results runs 1 + 2N
                // queries.
                List<LibraryStepLine> steps = await _dataDb.GetLibraryStepsAsync(r.ResultId).ConfigureAwait(false);
                List<LibraryLogRecord> logs = await _dataDb.GetLibraryLogsAsync(r.ResultId).ConfigureAwait(false);
                // Each log is nested under the step with the same StepCode, and the log list is
                // rescanned for every step. A log whose StepCode matches no step is left out of
                // the body.
                var body = new
                {
                    uid = r.ResultUid,
                    studentId = r.StudentId,
                    bookId = r.BookId,
                    bookRev = r.BookRev,
                    bookLevel = r.BookLevel,
                    journeyNo = r.JourneyNo,
                    inning = r.Inning,
                    lastStepNo = r.LastStepNo,
                    isCompleted = r.IsCompleted,
                    durationSec = r.DurationSec,
                    startedAt = r.StartedAt,
                    completedAt = r.CompletedAt,
                    steps = steps.Select(s => new
                    {
                        stepCode = s.StepCode,
                        bestScore = s.BestScore,
                        tries = s.Tries,
                        doneAt = s.DoneAt,
                        logs = logs.Where(l => l.StepCode == s.StepCode).Select(l => new
                        {
                            itemNo = l.ItemNo,
                            itemText = l.ItemText,
                            myAnswer = l.MyAnswer,
                            answer = l.Answer,
                            isCorrect = l.IsCorrect,
                            score = l.Score,
                            answeredAt = l.AnsweredAt,
                            chunks = l.Chunks.Select(c => new
                            {
                                chunkNo = c.ChunkNo,
                                engText = c.EngText,
                                myAnswer = c.MyAnswer,
                                answer = c.Answer,
                                score = c.Score
                            }).ToList()
                        }).ToList()
                    }).ToList()
                };
                // Key carries the result uid, while Tag keeps the numeric row id that the accept
                // and reject callbacks need.
                letters.Add(new ResultLetter
                {
                    Module = Module,
                    Key = r.ResultUid,
                    StudentId = r.StudentId,
                    Route = Route,
                    Body = body,
                    Table = Table,
                    Note = "라이브러리 책 " + r.BookId + " 활동=" + steps.Count + (r.IsCompleted ? " 끝" : ""),
                    Tag = r.ResultId
                });
            }
            // Empty when nothing is pending.
            return letters;
        }

        /// <summary>
        /// The reply content is not read; only the row id in Tag is used.
        /// </summary>
        public Task AcceptedAsync(ResultLetter letter, JsonElement reply)
            => _dataDb.MarkLibrarySentAsync((long)letter.Tag);

        /// <summary>
        /// The table name and the result_id column together locate the row for the generic state
        /// update.
        /// </summary>
        public Task RejectedAsync(ResultLetter letter)
            => _dataDb.SetSyncStateAsync(Table, "result_id", (long)letter.Tag, SyncState.Rejected);
    }
}
