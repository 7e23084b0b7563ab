/*
 * Packages finished level-test submissions for the shared result outbox. Each round it first
 * deletes stale rows, then reads pending submissions up to the round's limit and turns each one,
 * together with its answer log rows, into one letter posted to the submit route. The letter key is
 * the submission id as text. The accepted and rejected callbacks parse it back to a long to mark
 * that same row sent or to set its sync state to 2, so the key must stay a plain number.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Selmelin.Learning.Contract;
using Selmelin.WPF.Common.Services.Database;
using Selmelin.WPF.Common.Services.System;

namespace Selmelin.Learning.LevelTest.Services;

/// <summary>
/// 레벨테스트 — 보낼 응시를 꾸리는 배달원.
/// 응시(key=submissionId, POST 한 번) + 딸린 답 줄 = 한 봉투.
/// </summary>
public sealed class LevelTestOutbox : IResultOutbox
{
    private const string Table = "DATA_LEVELTEST_SUBMISSION";
    private const string Route = "/api/level-test/submit";

    private readonly DataDatabaseService _dataDb;
    private readonly LogService _log;

    public LevelTestOutbox(DataDatabaseService dataDb, LogService log)
    {
        _dataDb = dataDb;
        _log = log;
    }

    public string Module => "LEVELTEST";

    public async Task<IReadOnlyList<ResultLetter>> TakeAsync(SyncRound round)
    {
        // Cleanup runs before pending rows are read, so deleted rows are never packaged; it
        // swallows its own errors, so a failed sweep never blocks sending.
        await SweepAsync();

        List<Selmelin.WPF.Common.Models.Result.LevelTestSubmissionPending> pending =
            await _dataDb.GetPendingLevelTestSubmissionsAsync(round.Limit);
        var letters = new List<ResultLetter>(pending.Count);

        foreach (Selmelin.WPF.Common.Models.Result.LevelTestSubmissionPending? item in pending)
        {
            // Logs are fetched with one query per submission; a submission with no log rows still
            // goes out, with an empty logs array.
            List<Selmelin.WPF.Common.Models.Log.LevelTestLogSendItem> logs =
                await _dataDb.GetLevelTestLogsBySubmissionIdAsync(item.SubmissionId);

            var body = new
            {
                academy_code = item.AcademyCode,
                submission_code = item.SubmissionCode,
                student_name = item.StudentName,
                grade = item.Grade,
                study_period = item.StudyPeriod,
                self_level = item.SelfLevel,
                grammar_period = item.GrammarPeriod,
                prev_academy = item.PrevAcademy,
                prev_class  = item.PrevClass,
                friend_name = item.FriendName,
                start_level = item.StartLevel,
                word_final_level = item.WordFinalLevel,
                grammar_final_level = item.GrammarFinalLevel,
                reading_final_level = item.ReadingFinalLevel,
                started_at = item.StartedAt,
                completed_at = item.CompletedAt,
                logs = logs.Select(l => new
                {
                    phase = l.Phase,
                    level = l.Level,
                    batch_no = l.BatchNo,
                    question_id = l.QuestionId,
                    student_answer = l.StudentAnswer,
                    is_correct = l.IsCorrect,
                    time_spent_sec = l.TimeSpentSec,
                    answered_at = l.AnsweredAt,
                }).ToList(),
            };

            // StudentId is always 0 here; the submission is identified by Key and submission_code
            // instead. Note records the code and the log count for diagnostics, for example
            // logs=30 for thirty answer rows.
            letters.Add(new ResultLetter
            {
                Module = Module, Key = item.SubmissionId.ToString(), StudentId = 0,
                Route = Route, Body = body, Table = Table,
                Note = $"code={item.SubmissionCode} logs={logs.Count}",
            });
        }
        return letters;
    }

    public Task AcceptedAsync(ResultLetter letter, JsonElement reply) =>
        _dataDb.MarkLevelTestSubmissionSentAsync(long.Parse(letter.Key));

    /// <summary>
    /// Table and the submission_id column name together pick the row that gets sync state 2; the
    /// same Table constant is also carried on each letter.
    /// </summary>
    public Task RejectedAsync(ResultLetter letter) =>
        _dataDb.SetSyncStateAsync(Table, "submission_id", long.Parse(letter.Key), 2);

    /// <summary>오늘 아닌 응시 줄·보낸 답 줄을 지운다. 실패는 다음 바퀴에.</summary>
    private async Task SweepAsync()
    {
        try
        {
            (int rowsDeleted, int logsDeleted) = await _dataDb.SweepLevelTestSubmissionsAsync(AppClock.Now);
            // Logs only when something was actually removed, so quiet rounds leave no entry.
            if (rowsDeleted + logsDeleted > 0)
                _log.Info($"[레벨테스트 정리] 응시 {rowsDeleted}줄 · 답 {logsDeleted}줄 삭제 (오늘 줄·못 보낸 완료 줄만 남김)");
        }
        catch (Exception ex) { AppLog.Warn("[레벨테스트 정리] 응시 줄 지우기 실패 — 다음 바퀴에 다시", ex); }
    }
}
