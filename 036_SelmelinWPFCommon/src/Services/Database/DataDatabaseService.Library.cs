/*
 * Stores library book sessions and mock-test day sessions, each as a result row with step rows and
 * answer logs beneath it, and reads them back for display and sending. A session is opened by
 * inserting its result row and returning the id. Step saves keep best-so-far figures per step,
 * replace the answer logs only when the new try is at least as good, and reset sync_state to 0 so
 * the row is queued again. Pending queries pick rows with sync_state 0, and the Mark*SentAsync
 * methods set it to 1. Mock-test records are assembled from a result row plus its logs and steps.
 */
using System.Text.Json;
using Dapper;
using Selmelin.Shared.Academy;
using Selmelin.WPF.Common.Models.Content.Library;
using Selmelin.WPF.Common.Models.Content.Mocktest;
using Selmelin.WPF.Common.Services.System;

namespace Selmelin.WPF.Common.Services.Database;

/// <summary>라이브러리 책 결과(DATA_LIBRARY_*)와 모의고사 회차 결과(DATA_MOCKTEST_*).</summary>
public partial class DataDatabaseService
{
    /// <summary>
    /// Timestamp text whose first ten characters are the date that the today checks compare.
    /// </summary>
    static string LibraryNow() => AppClock.Now.ToString("yyyy-MM-dd HH:mm:ss");

    /// <summary>
    /// Column lists aliased to model property names so Dapper maps by name. Each is spliced into
    /// several queries below.
    /// </summary>
    const string LibraryResultColumns =
        @"result_id AS ResultId, student_id AS StudentId, book_id AS BookId, book_rev AS BookRev, book_level AS BookLevel,
          journey_no AS JourneyNo, inning AS Inning, last_step_no AS LastStepNo, is_completed AS IsCompleted,
          duration_sec AS DurationSec, completed_at AS CompletedAt, started_at AS StartedAt, result_uid AS ResultUid";

    const string MocktestResultColumns =
        @"result_id AS ResultId, student_id AS StudentId, level_no AS LevelNo, day_no AS DayNo, journey_no AS JourneyNo,
          inning AS Inning, test_score AS TestScore, test_total AS TestTotal, test_correct AS TestCorrect, test_sec AS TestSec,
          last_step_no AS LastStepNo, is_completed AS IsCompleted, duration_sec AS DurationSec,
          completed_at AS CompletedAt, started_at AS StartedAt, result_uid AS ResultUid";

    // ── 학습 위치 ──

    public async Task<List<UserLocSummary>> GetUserLocsForDashboardAsync(int studentId)
    {
        await using var conn = await OpenAsync();
        var rows = (await conn.QueryAsync<UserLocSummary>(
            @"SELECT module_name AS ModuleName, current_level AS CurrentLevel, current_unit AS CurrentUnit
                FROM DATA_USER_LOC WHERE student_id = @studentId ORDER BY module_name",
            new { studentId })).ToList();
        // CurrentRoadmapNo is not a column; it is filled per row in C# from the level after the
        // query.
        foreach (var r in rows) r.CurrentRoadmapNo = RoadmapRuler.FirstNoOf(r.CurrentLevel);
        return rows;
    }

    /// <summary>그 영역의 레벨, 레벨 이동 대기 표시와 지금 유닛. 학습 위치가 없으면 null.</summary>
    public async Task<(int TargetLevel, int ResetType, int CorrectCount)?> GetModuleLevelResetAsync(int studentId, string moduleName)
    {
        await using var conn = await OpenAsync();
        // The tuple is filled by position, so its slots hold current_level, pending_level_move and
        // current_unit in that order, whatever the tuple names say.
        var rows = await conn.QueryAsync<(int, int, int)>(
            "SELECT current_level, pending_level_move, current_unit FROM DATA_USER_LOC WHERE student_id = @studentId AND module_name = @moduleName",
            new { studentId, moduleName });
        // Casting each row to a nullable tuple makes FirstOrDefault yield null when no row exists,
        // instead of a zeroed tuple.
        return rows.Select(r => ((int, int, int)?)r).FirstOrDefault();
    }

    // ── 라이브러리 책 ──

    public async Task<long> OpenLibraryBookAsync(int studentId, int bookId, int bookRev, int bookLevel, string? resultUid)
    {
        // The journey number is fetched under the "LIBRARY" key before this method opens its own
        // connection.
        var journeyNo = await GetJourneyNoAsync(studentId, "LIBRARY");
        await using var conn = await OpenAsync();
        // Without a resultUid, a new GUID in "N" form (32 hex digits, no hyphens) is stored. The
        // returned value is the new result_id from last_insert_rowid.
        return await conn.ExecuteScalarAsync<long>(
            @"INSERT INTO DATA_LIBRARY_RESULT (result_uid, student_id, book_id, book_rev, book_level, journey_no, started_at)
              VALUES (@uid, @studentId, @bookId, @bookRev, @bookLevel, @journeyNo, @now);
              SELECT last_insert_rowid();",
            new { uid = resultUid ?? Guid.NewGuid().ToString("N"), studentId, bookId, bookRev, bookLevel, journeyNo, now = LibraryNow() });
    }

    /// <summary>한 단계의 점수를 적는다 — 최고 점수만 남기고, 같거나 넘은 시도의 답 기록으로 바꾼다.</summary>
    public async Task SaveLibraryStepAsync(long resultId, int studentId, int bookId, string stepCode, int? score, IReadOnlyList<LibraryLogRecord>? logs)
    {
        await using var conn = await OpenAsync();
        await using var tx = await conn.BeginTransactionAsync();
        // Reads the previous best before the upsert changes it. The constant 1 makes a found row a
        // non-null tuple even when best_score is null, so null here means no row yet.
        var best = await conn.QueryFirstOrDefaultAsync<(long, int?)?>(
            "SELECT 1, best_score FROM DATA_LIBRARY_STEP WHERE result_id = @resultId AND step_code = @stepCode",
            new { resultId, stepCode }, tx);
        var now = LibraryNow();
        // Upsert per (result_id, step_code). A null score leaves best_score alone; otherwise the
        // higher value wins. Example: best 80 with new 70 stays 80, and best null with new 60
        // becomes 60. tries grows on every call.
        await conn.ExecuteAsync(
            @"INSERT INTO DATA_LIBRARY_STEP (result_id, step_code, best_score, tries, done_at)
              VALUES (@resultId, @stepCode, @score, 1, @now)
              ON CONFLICT (result_id, step_code) DO UPDATE SET
                  best_score = CASE WHEN @score IS NULL THEN best_score ELSE MAX(COALESCE(best_score, 0), @score) END,
                  tries = tries + 1, done_at = @now",
            new { resultId, stepCode, score, now }, tx);
        // Logs are replaced when there are any and either no earlier best exists or the new score,
        // with null taken as 0, reaches it. Example: against an earlier best of 80, a new 80
        // replaces them and a new 70 keeps the old logs.
        if (logs is { Count: > 0 } && (best?.Item2 is not { } b || (score ?? 0) >= b))
        {
            // The step's old logs are deleted first, so only the kept try's answers remain.
            await conn.ExecuteAsync("DELETE FROM DATA_LIBRARY_LOG WHERE result_id = @resultId AND step_code = @stepCode",
                new { resultId, stepCode }, tx);
            // Dapper runs the insert once per element of the sequence, and each record's chunk
            // list is stored as JSON text.
            await conn.ExecuteAsync(
                @"INSERT INTO DATA_LIBRARY_LOG (result_id, step_code, item_no, item_text, my_answer, answer, is_correct, score, answered_at, chunks)
                  VALUES (@resultId, @StepCode, @ItemNo, @ItemText, @MyAnswer, @Answer, @IsCorrect, @Score, @AnsweredAt, @Chunks)",
                logs.Select(l => new { resultId, StepCode = stepCode, l.ItemNo, l.ItemText, l.MyAnswer, l.Answer, l.IsCorrect, l.Score, l.AnsweredAt, Chunks = JsonSerializer.Serialize(l.Chunks) }), tx);
        }
        // last_step_no becomes the number of step rows for this result unless it was already
        // higher, so it never goes down. sync_state 0 queues the result for sending.
        await conn.ExecuteAsync(
            @"UPDATE DATA_LIBRARY_RESULT SET sync_state = 0,
                     last_step_no = MAX(last_step_no, (SELECT COUNT(*) FROM DATA_LIBRARY_STEP WHERE result_id = @resultId))
               WHERE result_id = @resultId",
            new { resultId }, tx);
        // Step, logs and result update land together only on commit.
        await tx.CommitAsync();
    }

    public async Task CompleteLibraryBookAsync(long resultId, int durationSec)
    {
        await using var conn = await OpenAsync();
        // is_completed = 1 is what completion filters elsewhere check. durationSec comes from the
        // caller.
        await conn.ExecuteAsync(
            @"UPDATE DATA_LIBRARY_RESULT SET is_completed = 1, duration_sec = @durationSec, completed_at = @now, sync_state = 0
               WHERE result_id = @resultId",
            new { resultId, durationSec, now = LibraryNow() });
    }

    public async Task<List<LibraryOutboxResult>> GetPendingLibraryResultsAsync(int limit)
    {
        await using var conn = await OpenAsync();
        // Only rows with sync_state 0, oldest result_id first, up to limit.
        return (await conn.QueryAsync<LibraryOutboxResult>(
            $"SELECT {LibraryResultColumns} FROM DATA_LIBRARY_RESULT WHERE sync_state = 0 ORDER BY result_id LIMIT @limit",
            new { limit })).ToList();
    }

    public async Task<List<LibraryStepLine>> GetLibraryStepsAsync(long resultId)
    {
        await using var conn = await OpenAsync();
        // Steps come back in insertion order via rowid.
        return (await conn.QueryAsync<LibraryStepLine>(
            @"SELECT step_code AS StepCode, best_score AS BestScore, tries AS Tries, done_at AS DoneAt
                FROM DATA_LIBRARY_STEP WHERE result_id = @resultId ORDER BY rowid",
            new { resultId })).ToList();
    }

    public async Task<List<LibraryLogRecord>> GetLibraryLogsAsync(long resultId)
    {
        await using var conn = await OpenAsync();
        // Multi-mapping splits at the Chunks column. Everything before it maps to the record, and
        // the chunks text arrives as a string that is parsed from JSON. A JSON null becomes an
        // empty list.
        var rows = await conn.QueryAsync<LibraryLogRecord, string, LibraryLogRecord>(
            @"SELECT step_code AS StepCode, item_no AS ItemNo, item_text AS ItemText, my_answer AS MyAnswer, answer AS Answer,
                     is_correct AS IsCorrect, score AS Score, answered_at AS AnsweredAt, chunks AS Chunks
                FROM DATA_LIBRARY_LOG WHERE result_id = @resultId ORDER BY log_id",
            (log, chunks) => { log.Chunks = JsonSerializer.Deserialize<List<LibraryLogChunkRecord>>(chunks) ?? new(); return log; },
            new { resultId }, splitOn: "Chunks");
        return rows.ToList();
    }

    public async Task MarkLibrarySentAsync(long resultId)
    {
        await using var conn = await OpenAsync();
        // sync_state 1 takes the row off the pending list; any later save sets it back to 0.
        await conn.ExecuteAsync("UPDATE DATA_LIBRARY_RESULT SET sync_state = 1 WHERE result_id = @resultId", new { resultId });
    }

    // ── 모의고사 회차 ──

    public async Task<long> StartMocktestResultAsync(int studentId, int levelNo, int dayNo, int inning, string? resultUid)
    {
        // Mock-test days take their journey number under the "READING2" key.
        var journeyNo = await GetJourneyNoAsync(studentId, "READING2");
        await using var conn = await OpenAsync();
        // The GUID fallback and the returned id work as in OpenLibraryBookAsync.
        return await conn.ExecuteScalarAsync<long>(
            @"INSERT INTO DATA_MOCKTEST_RESULT (result_uid, student_id, level_no, day_no, journey_no, inning, started_at)
              VALUES (@uid, @studentId, @levelNo, @dayNo, @journeyNo, @inning, @now);
              SELECT last_insert_rowid();",
            new { uid = resultUid ?? Guid.NewGuid().ToString("N"), studentId, levelNo, dayNo, journeyNo, inning, now = LibraryNow() });
    }

    /// <summary>라이브러리 책장에서 연 회차 — 회차 번호는 1.</summary>
    public Task<long> OpenMocktestDayAsync(int studentId, int levelNo, int dayNo, string? resultUid)
        => StartMocktestResultAsync(studentId, levelNo, dayNo, 1, resultUid);

    public async Task<(long ResultId, int Inning, int LastStepNo)?> GetIncompleteMocktestResultAsync(int studentId, int levelNo, int dayNo)
    {
        await using var conn = await OpenAsync();
        // Picks the newest unfinished row for that student, level and day. It returns null when
        // there is none, through the same nullable-tuple cast.
        var rows = await conn.QueryAsync<(long, int, int)>(
            @"SELECT result_id, inning, last_step_no FROM DATA_MOCKTEST_RESULT
               WHERE student_id = @studentId AND level_no = @levelNo AND day_no = @dayNo AND is_completed = 0
               ORDER BY result_id DESC LIMIT 1",
            new { studentId, levelNo, dayNo });
        return rows.Select(r => ((long, int, int)?)r).FirstOrDefault();
    }

    public async Task<int> GetMocktestMaxInningAsync(int studentId, int levelNo, int dayNo)
    {
        await using var conn = await OpenAsync();
        // Highest inning among completed rows, or 0 when none is completed.
        return await conn.ExecuteScalarAsync<int>(
            @"SELECT COALESCE(MAX(inning), 0) FROM DATA_MOCKTEST_RESULT
               WHERE student_id = @studentId AND level_no = @levelNo AND day_no = @dayNo AND is_completed = 1",
            new { studentId, levelNo, dayNo });
    }

    public async Task<bool> HasTodayMocktestResultAsync(int studentId, int levelNo, int dayNo)
    {
        await using var conn = await OpenAsync();
        // True when some completed row's completed_at date part equals AppClock.Today.
        return await conn.ExecuteScalarAsync<int>(
            @"SELECT COUNT(*) FROM DATA_MOCKTEST_RESULT
               WHERE student_id = @studentId AND level_no = @levelNo AND day_no = @dayNo AND is_completed = 1
                 AND substr(completed_at, 1, 10) = @today",
            new { studentId, levelNo, dayNo, today = AppClock.Today }) > 0;
    }

    public async Task<int> GetMocktestInningAsync(long resultId)
    {
        await using var conn = await OpenAsync();
        // Falls back to 1 when the row is missing or its inning is null.
        return await conn.ExecuteScalarAsync<int?>(
            "SELECT inning FROM DATA_MOCKTEST_RESULT WHERE result_id = @resultId", new { resultId }) ?? 1;
    }

    public async Task MarkMocktestStepAsync(long resultId, int stepNo)
    {
        await using var conn = await OpenAsync();
        // last_step_no is overwritten with stepNo as given, so a smaller value lowers it, unlike
        // the MAX used by the save methods.
        await conn.ExecuteAsync(
            "UPDATE DATA_MOCKTEST_RESULT SET last_step_no = @stepNo, sync_state = 0 WHERE result_id = @resultId",
            new { resultId, stepNo });
    }

    public async Task CompleteMocktestDayAsync(long resultId, int durationSec)
    {
        await using var conn = await OpenAsync();
        // Marks the day finished with the caller's duration and a fresh completed_at, whose date
        // part the today check reads.
        await conn.ExecuteAsync(
            @"UPDATE DATA_MOCKTEST_RESULT SET is_completed = 1, duration_sec = @durationSec, completed_at = @now, sync_state = 0
               WHERE result_id = @resultId",
            new { resultId, durationSec, now = LibraryNow() });
    }

    /// <summary>시험 결과와 문항별 답을 적는다(앞서 적은 답은 바꾼다).</summary>
    public async Task SaveMocktestTestAsync(long resultId, int studentId, int score, int total, int correct, int testSec, List<MocktestLogLine> lines)
    {
        await using var conn = await OpenAsync();
        await using var tx = await conn.BeginTransactionAsync();
        // The test counts as step 1: last_step_no is raised to at least 1 and kept if already
        // higher.
        await conn.ExecuteAsync(
            @"UPDATE DATA_MOCKTEST_RESULT SET test_score = @score, test_total = @total, test_correct = @correct, test_sec = @testSec,
                     last_step_no = MAX(last_step_no, 1), sync_state = 0
               WHERE result_id = @resultId",
            new { resultId, score, total, correct, testSec }, tx);
        // Previous answer lines are deleted before the new ones go in, inside the transaction, so
        // a resave replaces rather than adds.
        await conn.ExecuteAsync("DELETE FROM DATA_MOCKTEST_LOG WHERE result_id = @resultId", new { resultId }, tx);
        await conn.ExecuteAsync(
            @"INSERT INTO DATA_MOCKTEST_LOG (result_id, question_id, passage_id, my_answer, is_correct, solve_sec, answered_at)
              VALUES (@resultId, @QuestionId, @PassageId, @MyAnswer, @IsCorrect, @SolveSec, @AnsweredAt)",
            lines.Select(l => new { resultId, l.QuestionId, l.PassageId, l.MyAnswer, l.IsCorrect, l.SolveSec, l.AnsweredAt }), tx);
        await tx.CommitAsync();
    }

    /// <summary>지문 한 단계의 기록 — 점수는 최고, 읽은 시간은 가장 짧게, 분당 단어는 가장 많게 남긴다.</summary>
    public async Task SaveMocktestStepAsync(long resultId, int studentId, long passageId, string stepCode, int? score, int? readSec, int? wpm, IReadOnlyList<LibraryLogRecord>? logs)
    {
        await using var conn = await OpenAsync();
        await using var tx = await conn.BeginTransactionAsync();
        // Same previous-best probe as SaveLibraryStepAsync, keyed also by passage_id.
        var best = await conn.QueryFirstOrDefaultAsync<(long, int?)?>(
            "SELECT 1, best_score FROM DATA_MOCKTEST_STEP WHERE result_id = @resultId AND passage_id = @passageId AND step_code = @stepCode",
            new { resultId, passageId, stepCode }, tx);
        var now = LibraryNow();
        // Per (result, passage, step), best_score keeps the higher value, read_sec the lower and
        // wpm the higher; a null input keeps the stored value. Example: read_sec 90 then 75 stores
        // 75, and a later 80 keeps 75. A first read_sec fills the empty column via COALESCE.
        await conn.ExecuteAsync(
            @"INSERT INTO DATA_MOCKTEST_STEP (result_id, passage_id, step_code, best_score, read_sec, wpm, tries, done_at)
              VALUES (@resultId, @passageId, @stepCode, @score, @readSec, @wpm, 1, @now)
              ON CONFLICT (result_id, passage_id, step_code) DO UPDATE SET
                  best_score = CASE WHEN @score IS NULL THEN best_score ELSE MAX(COALESCE(best_score, 0), @score) END,
                  read_sec = CASE WHEN @readSec IS NULL THEN read_sec ELSE MIN(COALESCE(read_sec, @readSec), @readSec) END,
                  wpm = CASE WHEN @wpm IS NULL THEN wpm ELSE MAX(COALESCE(wpm, 0), @wpm) END,
                  tries = tries + 1, done_at = @now",
            new { resultId, passageId, stepCode, score, readSec, wpm, now }, tx);
        // Same replace-when-at-least-as-good rule as the library step, applied per passage.
        if (logs is { Count: > 0 } && (best?.Item2 is not { } b || (score ?? 0) >= b))
        {
            await conn.ExecuteAsync(
                "DELETE FROM DATA_MOCKTEST_STEP_LOG WHERE result_id = @resultId AND passage_id = @passageId AND step_code = @stepCode",
                new { resultId, passageId, stepCode }, tx);
            await conn.ExecuteAsync(
                @"INSERT INTO DATA_MOCKTEST_STEP_LOG (result_id, passage_id, step_code, item_no, item_text, my_answer, answer, is_correct, score, answered_at, chunks)
                  VALUES (@resultId, @passageId, @StepCode, @ItemNo, @ItemText, @MyAnswer, @Answer, @IsCorrect, @Score, @AnsweredAt, @Chunks)",
                logs.Select(l => new { resultId, passageId, StepCode = stepCode, l.ItemNo, l.ItemText, l.MyAnswer, l.Answer, l.IsCorrect, l.Score, l.AnsweredAt, Chunks = JsonSerializer.Serialize(l.Chunks) }), tx);
        }
        // Queues the day result for sending again; last_step_no is not touched here.
        await conn.ExecuteAsync("UPDATE DATA_MOCKTEST_RESULT SET sync_state = 0 WHERE result_id = @resultId", new { resultId }, tx);
        await tx.CommitAsync();
    }

    /// <summary>한 회차 행의 기록 — 시험 답과 지문별 단계.</summary>
    public async Task<MocktestDayRecord?> GetMocktestRecordAsync(long resultId)
    {
        await using var conn = await OpenAsync();
        // Null when the id is unknown; otherwise logs and steps are added by
        // MocktestRecordOfAsync.
        var r = await conn.QueryFirstOrDefaultAsync<MocktestOutboxResult>(
            $"SELECT {MocktestResultColumns} FROM DATA_MOCKTEST_RESULT WHERE result_id = @resultId", new { resultId });
        return r == null ? null : await MocktestRecordOfAsync(r);
    }

    /// <summary>그 회를 앞서 푼 시험 기록(가장 나중 것). 없으면 null.</summary>
    public async Task<MocktestDayRecord?> FindMocktestTestSourceAsync(int studentId, int levelNo, int dayNo)
    {
        await using var conn = await OpenAsync();
        // Newest row with a test score for that day, completed or not, so a test taken in an
        // unfinished session also counts.
        var r = await conn.QueryFirstOrDefaultAsync<MocktestOutboxResult>(
            $@"SELECT {MocktestResultColumns} FROM DATA_MOCKTEST_RESULT
                WHERE student_id = @studentId AND level_no = @levelNo AND day_no = @dayNo AND test_score IS NOT NULL
                ORDER BY result_id DESC LIMIT 1",
            new { studentId, levelNo, dayNo });
        return r == null ? null : await MocktestRecordOfAsync(r);
    }

    /// <summary>
    /// Each getter opens its own connection, so the header and its children are read in separate
    /// queries, not one snapshot.
    /// </summary>
    async Task<MocktestDayRecord> MocktestRecordOfAsync(MocktestOutboxResult r)
    {
        var logs = await GetMocktestLogsAsync(r.ResultId);
        var steps = await GetMocktestStepsAsync(r.ResultId);
        // Copies header fields and converts each log line and step line to its record type.
        // StudentId, JourneyNo, Inning and the timestamps are not carried over.
        return new MocktestDayRecord
        {
            LevelNo = r.LevelNo, DayNo = r.DayNo, TestScore = r.TestScore, TestTotal = r.TestTotal, TestCorrect = r.TestCorrect,
            TestSec = r.TestSec, LastStepNo = r.LastStepNo, IsCompleted = r.IsCompleted, ResultUid = r.ResultUid,
            Questions = logs.ConvertAll(l => new MocktestQuestionRecord
                { QuestionId = l.QuestionId, PassageId = l.PassageId, MyAnswer = l.MyAnswer, IsCorrect = l.IsCorrect, SolveSec = l.SolveSec }),
            Steps = steps.ConvertAll(s => new MocktestStepRecord
                { PassageId = s.PassageId, StepCode = s.StepCode, BestScore = s.BestScore, ReadSec = s.ReadSec, Wpm = s.Wpm, Tries = s.Tries }),
        };
    }

    public async Task<List<MocktestOutboxResult>> GetPendingMocktestResultsAsync(int limit)
    {
        await using var conn = await OpenAsync();
        // Pending mock-test rows, oldest first, up to limit.
        return (await conn.QueryAsync<MocktestOutboxResult>(
            $"SELECT {MocktestResultColumns} FROM DATA_MOCKTEST_RESULT WHERE sync_state = 0 ORDER BY result_id LIMIT @limit",
            new { limit })).ToList();
    }

    public async Task<List<MocktestLogLine>> GetMocktestLogsAsync(long resultId)
    {
        await using var conn = await OpenAsync();
        // Answer lines come back in insertion order via rowid.
        return (await conn.QueryAsync<MocktestLogLine>(
            @"SELECT question_id AS QuestionId, passage_id AS PassageId, my_answer AS MyAnswer, is_correct AS IsCorrect,
                     solve_sec AS SolveSec, answered_at AS AnsweredAt
                FROM DATA_MOCKTEST_LOG WHERE result_id = @resultId ORDER BY rowid",
            new { resultId })).ToList();
    }

    public async Task<List<MocktestStepLine>> GetMocktestStepsAsync(long resultId)
    {
        await using var conn = await OpenAsync();
        return (await conn.QueryAsync<MocktestStepLine>(
            @"SELECT step_code AS StepCode, passage_id AS PassageId, best_score AS BestScore, read_sec AS ReadSec, wpm AS Wpm,
                     tries AS Tries, done_at AS DoneAt
                FROM DATA_MOCKTEST_STEP WHERE result_id = @resultId ORDER BY rowid",
            new { resultId })).ToList();
    }

    public async Task<List<MocktestStepLogLine>> GetMocktestStepLogsAsync(long resultId)
    {
        await using var conn = await OpenAsync();
        // Same Chunks split as GetLibraryLogsAsync, with each parsed chunk's LogId set to its
        // parent log's LogId.
        var rows = await conn.QueryAsync<MocktestStepLogLine, string, MocktestStepLogLine>(
            @"SELECT log_id AS LogId, step_code AS StepCode, passage_id AS PassageId, item_no AS ItemNo, item_text AS ItemText,
                     my_answer AS MyAnswer, answer AS Answer, is_correct AS IsCorrect, score AS Score, answered_at AS AnsweredAt, chunks AS Chunks
                FROM DATA_MOCKTEST_STEP_LOG WHERE result_id = @resultId ORDER BY log_id",
            (log, chunks) =>
            {
                log.Chunks = (JsonSerializer.Deserialize<List<MocktestStepLogChunkLine>>(chunks) ?? new())
                    .ConvertAll(c => { c.LogId = log.LogId; return c; });
                return log;
            },
            new { resultId }, splitOn: "Chunks");
        return rows.ToList();
    }

    public async Task MarkMocktestSentAsync(long resultId)
    {
        await using var conn = await OpenAsync();
        // Takes the day result off the pending list until a later write resets sync_state.
        await conn.ExecuteAsync("UPDATE DATA_MOCKTEST_RESULT SET sync_state = 1 WHERE result_id = @resultId", new { resultId });
    }
}
