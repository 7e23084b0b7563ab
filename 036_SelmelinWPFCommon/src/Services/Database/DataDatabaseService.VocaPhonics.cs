/*
 * Records phonics word lessons and keeps the student's VOCAPHONICS location moving. An attempt row
 * is started, its steps are marked passed, and it is finished with one log row per word. If the
 * finished unit is the current one, finishing also moves the location on by one unit and counts
 * that day's advances in DATA_WORD_PHONICS_LOC. Teacher corrections and machine grading can
 * rewrite scores and log columns afterwards. For sync, the sent_* columns record what was last
 * sent: an attempt is pending while its step or completion flags differ from them, and it stops
 * being pending once a completed state has been sent.
 */
using Dapper;
using Selmelin.WPF.Common.Models.Result;
using Selmelin.WPF.Common.Services.System;

namespace Selmelin.WPF.Common.Services.Database;

/// <summary>파닉스 단어 학습 기록(DATA_WORD_PHONICS_*) — 회차, 단어별 기록, 진도 위치(DATA_USER_LOC VOCAPHONICS 행).</summary>
public partial class DataDatabaseService
{
    /// <summary>
    /// One key serves both the journey number lookup and the DATA_USER_LOC rows for this module.
    /// </summary>
    const string VocaPhonicsModule = "VOCAPHONICS";

    #region 파닉스 단어 회차

    /// <summary>
    /// Returns the new result_id. The inning comes from the caller.
    /// </summary>
    public async Task<long> InsertVocaPhonicsResultStartAsync(int studentId, long unitId, int totalCount, int inning)
    {
        var journeyNo = await GetJourneyNoAsync(studentId, VocaPhonicsModule);
        await using var conn = await OpenAsync();
        return await conn.ExecuteScalarAsync<long>(
            @"INSERT INTO DATA_WORD_PHONICS_RESULT (student_id, unit_id, inning, journey_no, total_count, started_at)
              VALUES (@studentId, @unitId, @inning, @journeyNo, @totalCount, @now);
              SELECT last_insert_rowid();",
            new { studentId, unitId, inning, journeyNo, totalCount, now = Stamp() });
    }

    /// <summary>
    /// lastAttemptNo is filled from the inning column of the newest unfinished attempt.
    /// </summary>
    public async Task<(long resultId, int lastAttemptNo, int lastStepNo)?> GetIncompleteVocaPhonicsResultAsync(int studentId, long unitId)
    {
        await using var conn = await OpenAsync();
        return await conn.QueryFirstOrDefaultAsync<(long, int, int)?>(
            @"SELECT result_id, inning, last_step_no FROM DATA_WORD_PHONICS_RESULT
               WHERE student_id = @studentId AND unit_id = @unitId AND is_completed = 0
               ORDER BY result_id DESC LIMIT 1",
            new { studentId, unitId });
    }

    /// <summary>유닛별 마친 회차 중 가장 큰 값.</summary>
    public async Task<Dictionary<long, int>> GetVocaPhonicsUnitInningsAsync(int studentId)
    {
        await using var conn = await OpenAsync();
        var rows = await conn.QueryAsync<(long unitId, int inning)>(
            @"SELECT unit_id, MAX(inning) FROM DATA_WORD_PHONICS_RESULT
               WHERE student_id = @studentId AND is_completed = 1 GROUP BY unit_id",
            new { studentId });
        // A unit with no completed attempt has no key in the map.
        return rows.ToDictionary(r => r.unitId, r => r.inning);
    }

    public async Task<int> GetVocaPhonicsResultInningAsync(long resultId)
    {
        await using var conn = await OpenAsync();
        // Returns 0 when no row has this result_id.
        return await conn.ExecuteScalarAsync<int>(
            "SELECT inning FROM DATA_WORD_PHONICS_RESULT WHERE result_id = @resultId", new { resultId });
    }

    public async Task MarkVocaPhonicsStepPassedAsync(long resultId, int stepNo)
    {
        await using var conn = await OpenAsync();
        // MAX keeps last_step_no from going backwards. For example, passing step 1 after step 3
        // leaves it at 3 but still sets step1_passed. A step number outside 1–3 can only raise
        // last_step_no. sync_state is not touched, because pending rows are found by comparing
        // with the sent_* columns.
        await conn.ExecuteAsync(
            @"UPDATE DATA_WORD_PHONICS_RESULT
                 SET last_step_no = MAX(last_step_no, @stepNo),
                     step1_passed = CASE WHEN @stepNo = 1 THEN 1 ELSE step1_passed END,
                     step2_passed = CASE WHEN @stepNo = 2 THEN 1 ELSE step2_passed END,
                     step3_passed = CASE WHEN @stepNo = 3 THEN 1 ELSE step3_passed END
               WHERE result_id = @resultId",
            new { resultId, stepNo });
    }

    /// <summary>
    /// 회차를 마친다 — 시험 단어별 기록을 남기고, 그 유닛이 지금 진도 위치면 위치를 한 칸 옮긴다.
    /// </summary>
    public async Task FinishVocaPhonicsUnitResultAsync(long resultId, int studentId, int score,
        IReadOnlyList<(long WordId, string Word, bool IsCorrect, string RecognizedText, string? GradingSource)> answers, int durationSec)
    {
        // The per-word logs, the completion time and the location update all share one stamp.
        var now = Stamp();
        await using var conn = await OpenAsync();
        // Deleting first means finishing the same attempt again replaces its word logs instead of
        // adding duplicates. The statements below run without a transaction.
        await conn.ExecuteAsync("DELETE FROM DATA_WORD_PHONICS_LOG WHERE result_id = @resultId", new { resultId });
        // One log row per answer. A null RecognizedText is stored as an empty string.
        foreach (var a in answers)
            await conn.ExecuteAsync(
                @"INSERT INTO DATA_WORD_PHONICS_LOG (result_id, student_id, word_id, word, recognized_text, is_correct, answered_at, grading_source)
                  VALUES (@resultId, @studentId, @wordId, @word, @recognized, @isCorrect, @now, @source)",
                new { resultId, studentId, wordId = a.WordId, word = a.Word, recognized = a.RecognizedText ?? "",
                      isCorrect = a.IsCorrect ? 1 : 0, now, source = a.GradingSource });
        // total_count and correct_count are counted from the answers, while score is taken from
        // the caller. For example, 10 answers with 7 correct store 10 and 7.
        await conn.ExecuteAsync(
            @"UPDATE DATA_WORD_PHONICS_RESULT
                 SET is_completed = 1, completed_at = @now, duration_sec = @durationSec, score = @score,
                     total_count = @total, correct_count = @correct
               WHERE result_id = @resultId",
            new { resultId, durationSec, score, total = answers.Count, correct = answers.Count(a => a.IsCorrect), now });

        var unitId = await conn.ExecuteScalarAsync<long>(
            "SELECT unit_id FROM DATA_WORD_PHONICS_RESULT WHERE result_id = @resultId", new { resultId });
        // The location moves only if its current unit is the unit just finished. For example,
        // current 12 and finished 12 gives 13, while finishing unit 9 again changes nothing.
        var moved = await conn.ExecuteAsync(
            @"UPDATE DATA_USER_LOC SET current_unit = current_unit + 1, updated_at = @now
               WHERE student_id = @studentId AND module_name = @module AND current_unit = @unitId",
            new { studentId, module = VocaPhonicsModule, unitId, now });
        // When the location did not move, the per-day advance count is left as it is.
        if (moved == 0) return;
        // On the same day the count goes up by one; on a new day it restarts at 1. For example,
        // two units advanced today store 2.
        await conn.ExecuteAsync(
            @"INSERT INTO DATA_WORD_PHONICS_LOC (student_id, last_studied, last_advance) VALUES (@studentId, @today, 1)
              ON CONFLICT(student_id) DO UPDATE SET
                  last_advance = CASE WHEN last_studied = @today THEN last_advance + 1 ELSE 1 END,
                  last_studied = @today",
            new { studentId, today = AppClock.Today });
    }

    public async Task<HashSet<long>> GetVocaPhonicsUnitIdsCompletedTodayAsync(int studentId)
    {
        await using var conn = await OpenAsync();
        var rows = await conn.QueryAsync<long>(
            @"SELECT DISTINCT unit_id FROM DATA_WORD_PHONICS_RESULT
               WHERE student_id = @studentId AND is_completed = 1 AND substr(completed_at, 1, 10) = @today",
            new { studentId, today = AppClock.Today });
        // DISTINCT and the set both collapse repeat attempts, so each unit appears once.
        return rows.ToHashSet();
    }

    /// <summary>그림자 채점 결과를 그 단어 기록에 적는다 — 판정(is_correct)은 그대로 둔다.</summary>
    public async Task UpdateVocaPhonicsLogMachineAsync(long resultId, long wordId, int score, string verdict,
        string recognizerVersion, string phoneme)
    {
        await using var conn = await OpenAsync();
        // Every log row for this word in the attempt is updated, and is_correct stays as it was.
        await conn.ExecuteAsync(
            @"UPDATE DATA_WORD_PHONICS_LOG
                 SET machine_score = @score, machine_verdict = @verdict, recognizer_version = @recognizerVersion, machine_phoneme = @phoneme
               WHERE result_id = @resultId AND word_id = @wordId",
            new { resultId, wordId, score, verdict, recognizerVersion, phoneme });
    }

    /// <summary>선생님 정정 — 그 회차의 점수와 맞은 단어를 고친다. 무엇이든 바뀌었으면 true.</summary>
    public async Task<bool> ApplyVocaPhonicsCorrectionAsync(int studentId, long unitId, int inning,
        int totalCount, int correctCount, int score, List<long> correctWordIds)
    {
        await using var conn = await OpenAsync();
        // Among completed attempts for this unit and inning, the newest one is corrected. If there
        // is none, the method returns false without writing.
        var resultId = await conn.ExecuteScalarAsync<long?>(
            @"SELECT result_id FROM DATA_WORD_PHONICS_RESULT
               WHERE student_id = @studentId AND unit_id = @unitId AND inning = @inning AND is_completed = 1
               ORDER BY result_id DESC LIMIT 1",
            new { studentId, unitId, inning });
        if (resultId is null) return false;
        // The WHERE clause only matches when a value actually differs, so an unchanged result adds
        // 0 to changed.
        var changed = await conn.ExecuteAsync(
            @"UPDATE DATA_WORD_PHONICS_RESULT SET total_count = @totalCount, correct_count = @correctCount, score = @score
               WHERE result_id = @resultId AND (total_count <> @totalCount OR correct_count <> @correctCount OR score <> @score)",
            new { resultId, totalCount, correctCount, score });
        // Words in correctWordIds become correct and all others wrong, and only rows whose flag
        // flips are counted. For example, with ids {3, 5} and logs 3 wrong, 4 right and 5 right,
        // two rows change.
        changed += await conn.ExecuteAsync(
            @"UPDATE DATA_WORD_PHONICS_LOG SET is_correct = CASE WHEN word_id IN @correctWordIds THEN 1 ELSE 0 END
               WHERE result_id = @resultId AND is_correct <> CASE WHEN word_id IN @correctWordIds THEN 1 ELSE 0 END",
            new { resultId, correctWordIds });
        return changed > 0;
    }

    #endregion

    #region 파닉스 단어 보내기

    /// <summary>지난번 보낸 뒤로 단계 합격이나 완료 여부가 바뀐 회차.</summary>
    public async Task<List<VocaPhonicsResultPending>> GetPendingVocaPhonicsResultsAsync(int limit)
    {
        await using var conn = await OpenAsync();
        // An attempt is listed only if it has not been finally sent and some step or completion
        // flag differs from what was last sent, so an attempt with nothing new is skipped.
        var rows = await conn.QueryAsync<VocaPhonicsResultPending>(
            @"SELECT result_id AS ResultId, student_id AS StudentId, unit_id AS UnitId, inning AS Inning,
                     total_count AS TotalCount, correct_count AS CorrectCount, score AS Score, duration_sec AS DurationSec,
                     started_at AS StartedAt, completed_at AS CompletedAt, is_completed AS IsCompleted, journey_no AS JourneyNo,
                     step1_passed AS Step1Passed, step2_passed AS Step2Passed, step3_passed AS Step3Passed
                FROM DATA_WORD_PHONICS_RESULT
               WHERE sync_state = 0
                 AND (step1_passed <> sent_step1 OR step2_passed <> sent_step2 OR step3_passed <> sent_step3
                      OR is_completed <> sent_completed)
               ORDER BY result_id LIMIT @limit",
            new { limit });
        return rows.ToList();
    }

    public async Task<List<VocaPhonicsLogPending>> GetVocaPhonicsLogsForSyncAsync(long resultId)
    {
        await using var conn = await OpenAsync();
        var rows = await conn.QueryAsync<VocaPhonicsLogPending>(
            @"SELECT log_id AS LogId, result_id AS ResultId, student_id AS StudentId, word_id AS WordId, word AS Word,
                     recognized_text AS RecognizedText, is_correct AS IsCorrect, answered_at AS AnsweredAt,
                     machine_score AS MachineScore, machine_verdict AS MachineVerdict, recognizer_version AS RecognizerVersion,
                     machine_phoneme AS MachinePhoneme, grading_source AS GradingSource
                FROM DATA_WORD_PHONICS_LOG WHERE result_id = @resultId ORDER BY log_id",
            new { resultId });
        return rows.ToList();
    }

    /// <summary>보낸 단계 합격·완료 여부를 적는다. 마친 회차를 보냈으면 더는 보내지 않는다.</summary>
    public async Task MarkVocaPhonicsResultSentAsync(long resultId, int step1Passed, int step2Passed, int step3Passed, int isCompleted)
    {
        await using var conn = await OpenAsync();
        // When an unfinished attempt is sent, sync_state stays 0, so it comes back once another
        // step passes or the attempt completes.
        await conn.ExecuteAsync(
            @"UPDATE DATA_WORD_PHONICS_RESULT
                 SET sent_step1 = @step1Passed, sent_step2 = @step2Passed, sent_step3 = @step3Passed, sent_completed = @isCompleted,
                     sync_state = CASE WHEN @isCompleted = 1 THEN 1 ELSE sync_state END
               WHERE result_id = @resultId",
            new { resultId, step1Passed, step2Passed, step3Passed, isCompleted });
    }

    #endregion

    #region 파닉스 단어 진도 위치

    /// <summary>DATA_USER_LOC 의 VOCAPHONICS 행과 마지막 학습일·그날 나아간 수. 위치가 없으면 유닛 0.</summary>
    public async Task<(int Level, int UnitId, string? LastStudiedDate, int Pace, int LastAdvance)> GetVocaPhonicsLocAsync(int studentId)
    {
        await using var conn = await OpenAsync();
        // Through the LEFT JOIN, a student with no DATA_WORD_PHONICS_LOC row gets a null last
        // studied date and an advance count of 0.
        var row = await conn.QueryFirstOrDefaultAsync<(int, int, string?, int, int)?>(
            @"SELECT u.current_level, u.current_unit, l.last_studied, u.pace, COALESCE(l.last_advance, 0)
                FROM DATA_USER_LOC u LEFT JOIN DATA_WORD_PHONICS_LOC l ON l.student_id = u.student_id
               WHERE u.student_id = @studentId AND u.module_name = @module",
            new { studentId, module = VocaPhonicsModule });
        // With no VOCAPHONICS location row, the result is level 1, unit 0 and pace 1, with nothing
        // studied.
        return row ?? (1, 0, null, 1, 0);
    }

    /// <summary>위치를 적는다. studied면 오늘 공부한 것으로 advance만큼 더한다.</summary>
    public async Task UpdateVocaPhonicsLocAsync(int studentId, int level, int unitId, bool studied, int advance)
    {
        var today = AppClock.Today;
        await using var conn = await OpenAsync();
        // A new row gets an empty updated_at when not studied, and an empty value never matches
        // today's date. On update, updated_at is kept unless studied is set. Pace is not written
        // here.
        await conn.ExecuteAsync(
            @"INSERT INTO DATA_USER_LOC (student_id, module_name, current_level, current_unit, updated_at)
              VALUES (@studentId, @module, @level, @unitId, CASE WHEN @studied THEN @now ELSE '' END)
              ON CONFLICT(student_id, module_name) DO UPDATE SET
                  current_level = excluded.current_level,
                  current_unit = excluded.current_unit,
                  updated_at = CASE WHEN @studied THEN @now ELSE updated_at END",
            new { studentId, module = VocaPhonicsModule, level, unitId, studied, now = Stamp() });
        // Only a studied update touches the per-day advance count.
        if (!studied) return;
        // advance is added on the same day and replaces the count on a new day. For example, 1 and
        // then 2 today gives 3, and tomorrow's first call with 1 gives 1.
        await conn.ExecuteAsync(
            @"INSERT INTO DATA_WORD_PHONICS_LOC (student_id, last_studied, last_advance) VALUES (@studentId, @today, @advance)
              ON CONFLICT(student_id) DO UPDATE SET
                  last_advance = CASE WHEN last_studied = @today THEN last_advance + @advance ELSE @advance END,
                  last_studied = @today",
            new { studentId, today, advance });
    }

    #endregion
}
