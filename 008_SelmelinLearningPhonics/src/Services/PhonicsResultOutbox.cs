/*
 * Builds outgoing sync letters for phonics results and records how each send ends. TakeAsync reads
 * up to round.Limit pending result rows and, for each, gathers its answer logs and step timings,
 * ensures a result UID, and packs a snake_case body plus a summary head into a ResultLetter. The
 * pending row rides along in Tag, so AcceptedAsync and RejectedAsync can cast it back to update
 * that row. Both callbacks expect letters produced by TakeAsync, since Tag is cast without a
 * check.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Selmelin.Learning.Contract;
using Selmelin.WPF.Common.Models.Result;
using Selmelin.WPF.Common.Services.Database;

namespace Selmelin.Learning.Phonics.Services;

/// <summary>실시간 결과 큐 — 파닉스 결과(모듈+단계+문제) 납품 (DATA_PHONICS_RESULT).</summary>
public sealed class PhonicsResultOutbox : IResultOutbox
{
    /// <summary>
    /// The same table name keys UID creation, the letter's Table and the sync-state update on
    /// rejection.
    /// </summary>
    internal const string Table = "DATA_PHONICS_RESULT";
    private const string Route = "/api/phonicsresult";
    private readonly DataDatabaseService _dataDb;

    public PhonicsResultOutbox(DataDatabaseService dataDb)
    {
        _dataDb = dataDb;
    }

    public string Module => "PHONICS";

    /// <summary>한 회차(헤드 1 + 단계들 + 문제들). Tag에 PhonicsResultPending(지우기·LAST_SENT용) — 같은 객체 유지.</summary>
    public async Task<IReadOnlyList<ResultLetter>> TakeAsync(SyncRound round)
    {
        // Each pending row costs four sequential database calls, so the round's cost grows with
        // round.Limit.
        var pending = await _dataDb.GetPendingPhonicsResultsAsync(round.Limit);
        var letters = new List<ResultLetter>(pending.Count);
        foreach (var item in pending)
        {
            var logs = await _dataDb.GetPhonicsLogsForSyncAsync(item.ResultId);
            var steps = await _dataDb.GetLearningStepsForSyncAsync(Module, item.ResultId);
            // The UID has to exist first because the extra-study check is looked up by UID, not by
            // row id.
            var uid = await _dataDb.EnsureResultUidAsync(Table, item.ResultId);
            var isExtraStudy = await _dataDb.IsExtraStudyResultAsync(uid);
            var body = new
            {
                result_uid = uid,
                is_extra_study = isExtraStudy,
                student_id = item.StudentId,
                started_at = item.StartedAt,
                unit_id = item.UnitId,
                inning = item.Inning,
                journey_no = item.JourneyNo,
                total_count = item.TotalCount,
                correct_count = item.CorrectCount,
                score = item.Score,
                completed_at = item.CompletedAt,
                duration_sec = item.DurationSec,
                last_step_no = item.LastStepNo,
                is_completed = item.IsCompleted,
                steps = steps.Select(st => new { step_code = st.StepCode, started_at = st.StartedAt, ended_at = st.EndedAt, duration_sec = st.DurationSec }).ToList(),
                logs = logs.Select(l => new { student_id = l.StudentId, step_id = l.StepId, study_type = l.StudyType, question = l.Question, student_answer = l.StudentAnswer, is_correct = l.IsCorrect ? 1 : 0, answered_at = l.AnsweredAt }).ToList()
            };
            // IsCompleted is stored as an int, so only 1 counts as complete here and in Note,
            // where anything else appends " 진행 중".
            letters.Add(new ResultLetter
            {
                Module = Module,
                Key = uid,  // 학생 답안 = result_uid(타블릿+서버 전역)
                StudentId = item.StudentId,
                Head = new ResultLetterHead
                {
                    StudentId = item.StudentId,
                    ResultUid = uid,
                    Module = Module,
                    UnitNo = (int)item.UnitId,  // PHONICS는 unit_id를 번호로 씀
                    Inning = item.Inning,
                    JourneyNo = item.JourneyNo,
                    IsCompleted = item.IsCompleted == 1,
                    CompletedAt = item.CompletedAt,
                    Score = item.Score,
                    CorrectCount = item.CorrectCount,
                    SentenceCount = item.TotalCount
                },
                Route = Route,
                Body = body,
                Table = Table,
                Note = $"unit={item.UnitId} inning={item.Inning} step={item.LastStepNo}{(item.IsCompleted == 1 ? "" : " 진행 중")} logs={logs.Count}",
                Tag = item
            });
        }
        return letters;
    }

    public async Task AcceptedAsync(ResultLetter letter, JsonElement reply)
    {
        var item = (PhonicsResultPending)letter.Tag!;
        // Uses the LastStepNo and IsCompleted captured when the letter was built, matching what
        // the body actually carried.
        await _dataDb.MarkPhonicsResultSentAsync(item.ResultId, item.LastStepNo, item.IsCompleted);
        // 스텝별 시간도 보냈으니 보낸 것으로 표시
        await _dataDb.MarkLearningStepsSentAsync(Module, item.ResultId);
    }

    /// <summary>
    /// A rejected send sets the row's sync state to 2 by result_id, and its step rows are left
    /// unmarked.
    /// </summary>
    public Task RejectedAsync(ResultLetter letter) =>
        _dataDb.SetSyncStateAsync(Table, "result_id", ((PhonicsResultPending)letter.Tag!).ResultId, 2);
}
