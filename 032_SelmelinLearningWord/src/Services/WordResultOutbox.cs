/*
 * Turns pending word-study result rows into outgoing result letters and writes the server's
 * verdict back to the data database. TakeAsync reads up to round.Limit pending rows. For each row
 * it gathers the answer logs, word statuses and learning steps, makes sure the row has a result
 * uid, and checks whether it is extra study. It then packs all of this into a ResultLetter whose
 * Tag keeps the original pending row. AcceptedAsync and RejectedAsync cast that Tag back, so they
 * only work on letters built by TakeAsync: acceptance marks the row and its WORD steps as sent,
 * and rejection sets the row's sync state to 2.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

using Selmelin.Learning.Contract;
using Selmelin.WPF.Common.Services.Database;

namespace Selmelin.Learning.Word.Services;

/// <summary>
/// WordResultOutbox — 학습 결과 Letter 묶음 조립 → /api/wordresult 전송.
///
/// TakeAsync : DataDatabaseService.GetPendingWordResultsAsync 로 미전송 행을 모아
///             ResultLetter{Module:"WORD", Key:resultUid} 로 감싸 돌려준다(drainer 가 전송).
///             Body 는 각 행의 logs·statuses·steps 를 조회해 조립한다.
/// AcceptedAsync : DataDatabaseService.MarkWordResultSentAsync / MarkLearningStepsSentAsync 로 전송 완료 마킹.
/// RejectedAsync : 서버 거부 — 해당 행의 sync_state=2 로 설정.
/// </summary>
public sealed class WordResultOutbox : IResultOutbox
{
    /// <summary>
    /// One table name is used for the uid lookup, for the letter's Table field and for the
    /// sync-state update on rejection, so changing it moves all three together.
    /// </summary>
    internal const string Table = "DATA_WORD_RESULT";
    private const string Route = "/api/wordresult";

    private readonly DataDatabaseService _dataDb;

    public WordResultOutbox(DataDatabaseService dataDb)
    {
        _dataDb = dataDb;
    }

    public string Module => "WORD";

    public async Task<IReadOnlyList<ResultLetter>> TakeAsync(SyncRound round)
    {
        // The row count is bounded by round.Limit, and when nothing is pending the method returns
        // an empty list.
        var rows = await _dataDb.GetPendingWordResultsAsync(round.Limit);
        var letters = new List<ResultLetter>(rows.Count);

        foreach (var row in rows)
        {
            // 문항로그·상태·단계 데이터를 Body로 조립
            var logs = await _dataDb.GetWordLogsByResultIdAsync(row.ResultId);
            // The log, status, step, uid and extra-study lookups are awaited one after another for
            // each row, so a batch of N rows costs about 5N database calls.
            var statuses = await _dataDb.GetWordStatusesByResultIdAsync(row.ResultId);
            var steps = await _dataDb.GetLearningStepsForSyncAsync("WORD", row.ResultId);

            // The uid must be ensured before the extra-study check, because that check looks the
            // result up by uid rather than by the numeric ResultId; the uid also becomes the
            // letter Key and the body's result_id.
            var resultUid = await _dataDb.EnsureResultUidAsync(Table, row.ResultId);

            // Extra 학습 여부
            var isExtra = await _dataDb.IsExtraStudyResultAsync(resultUid);

            // The anonymous object's snake_case property names are the field names of the posted
            // body. In logs, the booleans is_correct and is_new_word are sent as 1 or 0 rather
            // than true or false.
            var wordBody = new
            {
                result_id = resultUid,
                is_extra = isExtra,
                student_id = row.StudentId,
                started_at = row.StartedAt,
                level = row.Level,
                unit_no = row.UnitNo,
                journey_no = row.JourneyNo,
                total_count = row.TotalCount,
                correct_count = row.CorrectCount,
                score_final = row.ScoreFinal,
                score_first = row.ScoreFirst,
                session_type = row.SessionType,
                completed_at = row.CompletedAt,
                inning = row.Inning,
                duration_sec = row.DurationSec,
                is_completed = row.IsCompleted,
                step1_1_passed = row.Step1_1Passed,
                step1_2_passed = row.Step1_2Passed,
                step1_3_passed = row.Step1_3Passed,
                steps = steps.Select(st => new
                {
                    step_code = st.StepCode,
                    started_at = st.StartedAt,
                    ended_at = st.EndedAt,
                    duration_sec = st.DurationSec
                }).ToList(),
                logs = logs.Select(l => new
                {
                    student_id = l.StudentId,
                    word_id = l.WordId,
                    question_type = l.QuestionType,
                    correct_answer = l.CorrectAnswer,
                    student_answer = l.StudentAnswer,
                    is_correct = l.IsCorrect ? 1 : 0,
                    score = l.Score,
                    is_new_word = l.IsNewWord ? 1 : 0,
                    exam_step = l.ExamStep,
                    answered_at = l.AnsweredAt
                }).ToList(),
                statuses = statuses.Select(s => new
                {
                    student_id = s.StudentId,
                    word_id = s.WordId,
                    mastery_level = s.MasteryLevel,
                    next_review_date = s.NextReviewDate,
                    wrong_count = s.WrongCount,
                    correct_streak = s.CorrectStreak,
                    first_seen_date = s.FirstSeenDate,
                    last_seen_date = s.LastSeenDate,
                    total_exposed_count = s.TotalExposedCount,
                    in_error_pool = s.InErrorPool,
                    error_weight = s.ErrorWeight,
                    test_mastery = s.TestMastery,
                    final_exposed = s.FinalExposed
                }).ToList()
            };

            // In the head, IsCompleted is true only when row.IsCompleted equals 1, and
            // SentenceCount carries TotalCount. For example, unit 3, inning 2, not completed, with
            // 10 logs and 8 statuses gives the Note "unit=3 inning=2 진행 중 logs=10 statuses=8".
            letters.Add(new ResultLetter
            {
                Module = Module,
                Key = resultUid,
                Tag = row,
                StudentId = row.StudentId,
                Head = new ResultLetterHead
                {
                    StudentId = row.StudentId,
                    ResultUid = resultUid,
                    Module = Module,
                    Level = row.Level,
                    UnitNo = row.UnitNo,
                    Inning = row.Inning,
                    JourneyNo = row.JourneyNo,
                    IsCompleted = row.IsCompleted == 1,
                    CompletedAt = row.CompletedAt,
                    Score = row.ScoreFinal,
                    CorrectCount = row.CorrectCount,
                    SentenceCount = row.TotalCount
                },
                Route = Route,
                Body = wordBody,
                Table = Table,
                Note = $"unit={row.UnitNo} inning={row.Inning}" +
                       $"{(row.IsCompleted == 1 ? "" : " 진행 중")} logs={logs.Count} statuses={statuses.Count}"
            });
        }

        return letters;
    }

    public async Task AcceptedAsync(ResultLetter letter, JsonElement reply)
    {
        // Tag holds the pending row that TakeAsync stored, and the step flags and IsCompleted are
        // replayed from that snapshot, not re-read from the database.
        var item = (Selmelin.WPF.Common.Models.Result.WordResultPending)letter.Tag!;

        // 회차 종결 여부는 행의 item.IsCompleted 를 그대로 전달한다
        await _dataDb.MarkWordResultSentAsync(item.ResultId,
            item.Step1_1Passed, item.Step1_2Passed, item.Step1_3Passed,
            item.IsCompleted);

        // 전송한 학습단계도 전송 완료 마킹 (다음 전송 시 중복 방지)
        await _dataDb.MarkLearningStepsSentAsync("WORD", item.ResultId);
    }

    public Task RejectedAsync(ResultLetter letter)
    {
        var item = (Selmelin.WPF.Common.Models.Result.WordResultPending)letter.Tag!;
        // Only the result row's sync state changes here, keyed by its result_id column; its
        // learning steps are left untouched.
        return _dataDb.SetSyncStateAsync(Table, "result_id", item.ResultId, 2);
    }
}
