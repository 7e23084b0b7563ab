/*
 * Turns pending local reading results into outgoing result letters and records what happens to
 * them after sending. The outbox reads up to a batch limit of pending rows. For each row it
 * gathers the row's reading logs, the chunks under each log and its step timings, and nests them
 * in a snake_case body. An accepted reply marks the row as sent, and a rejected one sets its sync
 * state. The store creates or resumes result rows and caches the inning and journey from its
 * latest row lookup. Both classes get uids through the same table name.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Selmelin.Learning.Contract;
using Selmelin.WPF.Common.Services.Database;

namespace Selmelin.Learning.Reading.Services;

public sealed class ReadingResultOutbox : IResultOutbox {

    private readonly DataDatabaseService _dataDb;

    public ReadingResultOutbox(DataDatabaseService dataDb) => _dataDb = dataDb;

    public string Module => "READING";
    internal const string Table = "DATA_READING_RESULT";
    private const string Route = "/api/readingresult";

    /// <summary>
    /// Every query here runs one after another, so the number of database calls grows with the
    /// pending rows and with each row's logs.
    /// </summary>
    public async Task<IReadOnlyList<ResultLetter>> TakeAsync(SyncRound round) {
        var pending = await _dataDb.GetPendingReadingResultsAsync(round.Limit);
        var letters = new List<ResultLetter>(pending.Count);
        foreach (var item in pending) {
            var logs   = await _dataDb.GetReadingLogsByResultIdAsync(item.ResultId);
            var steps  = await _dataDb.GetLearningStepsForSyncAsync(Module, item.ResultId);
            // The uid is fetched before the body is built because it is used as the body's
            // result_uid, as the letter Key and as the key for the extra-study lookup.
            var uid    = await _dataDb.EnsureResultUidAsync(Table, item.ResultId);
            var logDtos = new List<object>();
            // Only feeds the Note text: two logs with 3 and 4 chunks give "chunks=7".
            var totalChunks = 0;
            foreach (var l in logs) {
                var chunks = await _dataDb.GetReadingLogChunksByLogIdAsync(l.LogId);
                totalChunks += chunks.Count;
                logDtos.Add(new {
                    student_id      = l.StudentId,
                    step_type       = l.StepType,
                    item_id         = l.ItemId,
                    student_input   = l.StudentInput,
                    is_correct      = l.IsCorrect,
                    score           = l.Score,
                    answered_at     = l.AnsweredAt,
                    chunks          = chunks.Select(c => new {
                        chunk_idx           = c.ChunkIdx,
                        chunk_code          = c.ChunkCode,
                        student_chunk_words = c.StudentChunkWords,
                        syntax_correct      = c.SyntaxCorrect,
                        student_kor_input   = c.StudentKorInput,
                        kor_correct         = c.KorCorrect,
                        kor_score           = c.KorScore,
                        grade_step          = c.GradeStep,
                        answered_at         = c.AnsweredAt
                    }).ToList()
                });
            }
            // is_extra_study is looked up by uid rather than by result id.
            var bodyAnon = new {
                result_uid       = uid,
                is_extra_study   = await _dataDb.IsExtraStudyResultAsync(uid),
                student_id       = item.StudentId,
                book_id          = item.BookId,
                unit_no          = item.UnitNo,
                step1_score      = item.Step1Score,
                step2_passed     = item.Step2Passed,
                step3_score      = item.Step3Score,
                step4_score      = item.Step4Score,
                step5_score      = item.Step5Score,
                step6_score      = item.Step6Score,
                score_final      = item.ScoreFinal,
                completed_at     = item.CompletedAt,
                started_at       = item.StartedAt,
                created_at       = item.CreatedAt,
                is_completed     = item.IsCompleted,
                inning           = item.Inning,
                journey_no       = item.JourneyNo,
                duration_sec      = item.DurationSec,
                steps = steps.Select(st => new {
                    step_code   = st.StepCode,
                    started_at  = st.StartedAt,
                    ended_at    = st.EndedAt,
                    duration_sec = st.DurationSec
                }).ToList(),
                logs             = logDtos
            };
            // Tag carries the local ResultId, which AcceptedAsync and RejectedAsync cast back.
            // Head.IsCompleted is true only when IsCompleted equals 1, and Level takes BookId.
            letters.Add(new ResultLetter {
                Module    = Module,
                Key       = uid,
                Tag       = item.ResultId,
                StudentId = item.StudentId,
                Head      = new ResultLetterHead {
                    StudentId = item.StudentId,
                    ResultUid = uid,
                    Module    = Module,
                    Level     = item.BookId,
                    UnitNo    = item.UnitNo,
                    Inning    = item.Inning,
                    JourneyNo = item.JourneyNo,
                    IsCompleted = item.IsCompleted == 1,
                    CompletedAt = item.CompletedAt,
                    Score       = item.ScoreFinal
                },
                Route     = Route,
                Body      = bodyAnon,
                Table     = Table,
                Note      = $"unit={item.UnitNo} inning={item.Inning} logs={logs.Count} chunks={totalChunks}"
            });
        }
        return letters;
    }

    public async Task AcceptedAsync(ResultLetter letter, JsonElement reply) {
        // The cast works only if Tag holds a boxed long.
        var resultId = (long)letter.Tag!;
        // A letter without a Head counts as completed, so its step logs are marked sent too.
        var completed = letter.Head?.IsCompleted ?? true;
        await _dataDb.MarkReadingResultSentAsync(resultId, completed);
        // 완료된 결과만 스텝 로그도 보낸 것으로 표시한다.
        if (completed)
            await _dataDb.MarkLearningStepsSentAsync(Module, resultId);
    }

    /// <summary>
    /// Sets the row's sync state to 2, keyed on result_id, and leaves step logs untouched.
    /// </summary>
    public Task RejectedAsync(ResultLetter letter)
        => _dataDb.SetSyncStateAsync(Table, "result_id", (long)letter.Tag!, 2);
}

public sealed class ReadingResultStore : IResultStore {

    private readonly DataDatabaseService _dataDb;

    public ReadingResultStore(DataDatabaseService dataDb) => _dataDb = dataDb;

    public string Module => "READING";

    /// <summary>
    /// Must be set before StartRowAsync, because it is written into the inserted row.
    /// </summary>
    public int BookId { get; set; }

    /// <summary>
    /// Returns null when the student has no incomplete row for the unit. Otherwise it refreshes the
    /// cached inning and journey as a side effect, and the third IncompleteRow argument is always
    /// 0.
    /// </summary>
    public async Task<IncompleteRow?> FindIncompleteAsync(int studentId, int unitNo) {
        var row = await _dataDb.GetLatestIncompleteReadingResultAsync(studentId, unitNo);
        if (row is null) return null;
        var j = await _dataDb.GetReadingResultInningAsync(row.ResultId);
        _inning = j.Item1; _journey = j.Item2;
        return new IncompleteRow(row.ResultId, j.Item1, 0);
    }

    public Task<int> MaxCompletedInningAsync(int studentId, int unitNo)
        => _dataDb.GetReadingUnitMaxInningAsync(studentId, unitNo);

    /// <summary>
    /// Default 1 and 1 until FindIncompleteAsync or StartRowAsync reads a row, after which they
    /// hold that row's values.
    /// </summary>
    private int _inning = 1, _journey = 1;

    public async Task<long> StartRowAsync(int studentId, int unitNo, int inning) {
        var acaId = await _dataDb.GetAcademyIdAsync();
        // The academy id is looked up on every start and stored with the new row.
        var id = await _dataDb.InsertReadingResultStartedAsync(studentId, acaId, BookId, unitNo, inning);
        // Reads back the inning and journey stored with the new row, which can differ from the
        // inning argument, and caches them for ReadInningAsync.
        var j = await _dataDb.GetReadingResultInningAsync(id);
        _inning = j.Item1; _journey = j.Item2;
        return id;
    }

    /// <summary>
    /// Ignores both arguments and returns the cached pair, so it reflects whichever row this
    /// instance touched last, not necessarily resultId.
    /// </summary>
    public Task<(int, int)> ReadInningAsync(long resultId, int studentId) => Task.FromResult((_inning, _journey));

    /// <summary>
    /// Does nothing and completes at once.
    /// </summary>
    public Task PrepareResumeAsync(long resultId, int lastStepNo) => Task.CompletedTask;

    /// <summary>
    /// Does nothing, and no per-step progress is written here.
    /// </summary>
    public Task MarkStepAsync(long resultId, int stepNo) => Task.CompletedTask;

    /// <summary>결과 행을 완료로 표시한다.</summary>
    public Task CompleteAsync(long resultId, int durationSec, ResultBody body)
        => _dataDb.MarkReadingResultCompletedAsync(resultId, durationSec);

    /// <summary>
    /// Uses the outbox's table name, so the store and the outbox ask for a result's uid under the
    /// same table.
    /// </summary>
    public Task<string> ResultUidAsync(long resultId)
        => _dataDb.EnsureResultUidAsync(ReadingResultOutbox.Table, resultId);
}
