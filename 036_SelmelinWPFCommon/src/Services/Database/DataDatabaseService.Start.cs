/*
 * Writes the student and module locations that the server returns into the local SQLite store, and
 * answers the dashboard's questions from that store. UpsertStudentFromServerAsync writes the user
 * row and every location it receives in one transaction. In the same transaction it copies a
 * pending grammar level move into DATA_GRAMMAR_LEVEL_MOVE and the phonics location into
 * DATA_PHONICS_LOC. The read methods then use those rows: ShouldStudyTodayAsync goes through
 * IsUnitStudiedTodayAsync, and GetDomainTrackStatusAsync goes through
 * GetUserLocsForDashboardAsync. GetTodayScoreFinalAsync picks the result table and score column
 * from ScoreColumns and checks that both exist before it reads a score.
 */
using Dapper;
using Selmelin.WPF.Common.Models.Domain;
using Selmelin.WPF.Common.Services.System;

namespace Selmelin.WPF.Common.Services.Database;

/// <summary>로그인한 학생(DATA_USERS)과 그 학습 위치, 위치 확인 시각, 대시보드의 카드 상태.</summary>
public partial class DataDatabaseService
{
    /// <summary>대시보드 카드가 점수를 읽는 결과 테이블과 최종 점수 열 — 아직 없는 테이블이면 점수 없음.</summary>
    private static readonly Dictionary<string, (string Table, string Column)> ScoreColumns = new()
    {
        ["WORD"] = ("DATA_WORD_RESULT", "score_final"),
        ["GRAMMAR"] = ("DATA_GRAMMAR_RESULT", "score_final"),
        ["SYNTAX"] = ("DATA_SYNTAX_RESULT", "score_final"),
        ["READING"] = ("DATA_READING_RESULT", "score_final"),
        ["WRITING"] = ("DATA_WRITING_RESULT", "write_score_final"),
        ["SPEAKING"] = ("DATA_SPEAKING_RESULT", "score"),
        ["LISTENING"] = ("DATA_LISTENING_RESULT", "score_final"),
    };

    /// <summary>서버가 돌려준 학생과 학습 위치를 로컬에 넣는다(있으면 덮어쓴다).</summary>
    public async Task UpsertStudentFromServerAsync(int studentId, string academyCode, string studentCode, string name,
        int level, bool orientationCompleted, string authToken, string tokenExpiresAt, List<UserLocSync>? userLocs)
    {
        // Only the first 10 characters of this "yyyy-MM-dd HH:mm:ss" stamp take part in the date
        // checks, where they are compared with AppClock.Today.
        var now = AppClock.Now.ToString("yyyy-MM-dd HH:mm:ss");
        await using var conn = await OpenAsync();
        // The user row and every location row share this transaction. If any statement throws, the
        // transaction is disposed without CommitAsync, so nothing from this call is kept.
        await using var tx = await conn.BeginTransactionAsync();
        await conn.ExecuteAsync(
            @"INSERT INTO DATA_USERS (student_id, academy_code, student_code, name, level, orientation_completed,
                                      auth_token, token_expires_at, updated_at)
              VALUES (@studentId, @academyCode, @studentCode, @name, @level, @orientationCompleted,
                      @authToken, @tokenExpiresAt, @now)
              ON CONFLICT(student_id) DO UPDATE SET
                  academy_code = excluded.academy_code, student_code = excluded.student_code, name = excluded.name,
                  level = excluded.level, orientation_completed = excluded.orientation_completed,
                  auth_token = excluded.auth_token, token_expires_at = excluded.token_expires_at,
                  updated_at = excluded.updated_at",
            new { studentId, academyCode, studentCode, name, level, orientationCompleted, authToken, tokenExpiresAt, now }, tx);
        // A null list writes only the user row. Location rows for modules missing from the list
        // are never deleted, so they keep their old values.
        foreach (var loc in userLocs ?? new())
        {
            // The same argument object feeds all three statements. A null UpdatedAt becomes an
            // empty string, which never starts with today's date, so that module counts as not
            // studied today.
            var args = new { studentId, loc.ModuleName, loc.CurrentLevel, loc.CurrentUnit, loc.Pace, loc.JourneyNo, loc.PendingLevelMove, updatedAt = loc.UpdatedAt ?? "" };
            // 문법 레벨 이동: 이 PC 에 있던 레벨에서 새 레벨로
            if (loc.ModuleName == "GRAMMAR" && loc.PendingLevelMove == 1)
                await conn.ExecuteAsync(
                    @"INSERT INTO DATA_GRAMMAR_LEVEL_MOVE (student_id, pending_level_move, level_from, level_to)
                      VALUES (@studentId, 1, COALESCE((SELECT current_level FROM DATA_USER_LOC
                                                        WHERE student_id = @studentId AND module_name = 'GRAMMAR'), 0), @CurrentLevel)
                      ON CONFLICT(student_id) DO UPDATE SET
                          pending_level_move = 1, level_from = excluded.level_from, level_to = excluded.level_to",
                    args, tx);
            // This must run after the grammar move insert above, because that insert's subquery
            // reads the old current_level. Reversed, the subquery would read the new level, for
            // example giving level_from 5 and level_to 5 instead of 3 and 5. With no local GRAMMAR
            // row, level_from is 0.
            await conn.ExecuteAsync(
                @"INSERT INTO DATA_USER_LOC (student_id, module_name, current_level, current_unit, pace, journey_no, pending_level_move, updated_at)
                  VALUES (@studentId, @ModuleName, @CurrentLevel, @CurrentUnit, @Pace, @JourneyNo, @PendingLevelMove, @updatedAt)
                  ON CONFLICT(student_id, module_name) DO UPDATE SET
                      current_level = excluded.current_level, current_unit = excluded.current_unit,
                      pending_level_move = excluded.pending_level_move,
                      pace = excluded.pace, journey_no = excluded.journey_no, updated_at = excluded.updated_at",
                args, tx);
            // 파닉스 위치는 DATA_PHONICS_LOC 에서 읽는다 — 이 PC 의 학습일 기록(last_studied, last_advance)은 둔다
            if (loc.ModuleName == "PHONICS")
                await conn.ExecuteAsync(
                    @"INSERT INTO DATA_PHONICS_LOC (student_id, level, unit_id, pace, jump_pending)
                      VALUES (@studentId, @CurrentLevel, @CurrentUnit, @Pace, @PendingLevelMove)
                      ON CONFLICT(student_id) DO UPDATE SET
                          level = excluded.level, unit_id = excluded.unit_id, pace = excluded.pace, jump_pending = excluded.jump_pending",
                    args, tx);
        }
        // Only this commit makes the user row and all location rows visible together.
        await tx.CommitAsync();
    }

    /// <summary>
    /// Returns null when no row has this student code. If several rows share the code, the first
    /// one returned is used.
    /// </summary>
    public async Task<StudentInfo?> GetStudentByCodeAsync(string studentCode)
    {
        await using var conn = await OpenAsync();
        return await conn.QueryFirstOrDefaultAsync<StudentInfo>(
            @"SELECT student_id AS StudentId, student_code AS StudentCode, name AS Name, academy_code AS AcademyCode,
                     orientation_completed AS OrientationCompleted
                FROM DATA_USERS WHERE student_code = @studentCode",
            new { studentCode });
    }

    /// <summary>학원 위치 확인에 성공한 시각을 남긴다.</summary>
    public async Task UpdateLastVerifiedAtAsync()
    {
        await using var conn = await OpenAsync();
        // DATA_APP_SETTING holds one row under the key 'last_verified_at', and each call
        // overwrites it with the current time.
        await conn.ExecuteAsync(
            @"INSERT INTO DATA_APP_SETTING (key, value) VALUES ('last_verified_at', @now)
              ON CONFLICT(key) DO UPDATE SET value = excluded.value",
            new { now = AppClock.Now.ToString("yyyy-MM-dd HH:mm:ss") });
    }

    /// <summary>
    /// Only Tracks is filled. The value comes straight from GetUserLocsForDashboardAsync.
    /// </summary>
    public async Task<DomainTrackInfo> GetDomainTrackStatusAsync(int studentId) =>
        new() { Tracks = await GetUserLocsForDashboardAsync(studentId) };

    /// <summary>오늘 이 모듈을 배울 차례인가 — 위치가 오늘 이미 나아갔으면 Empty(오늘 몫 끝).</summary>
    public async Task<StudyAvailability> ShouldStudyTodayAsync(int studentId, string moduleName, string academyCode) =>
        await IsUnitStudiedTodayAsync(studentId, moduleName) ? StudyAvailability.Empty : StudyAvailability.Available;

    /// <summary>오늘 마친 이 모듈 결과의 최종 점수(가장 나중 것). 없으면 null.</summary>
    public async Task<int?> GetTodayScoreFinalAsync(int studentId, string moduleName)
    {
        // A module with no entry in ScoreColumns, such as PHONICS, returns null without opening a
        // connection.
        if (!ScoreColumns.TryGetValue(moduleName, out var score)) return null;
        await using var conn = await OpenAsync();
        var hasScore = await conn.ExecuteScalarAsync<long>(
            "SELECT COUNT(*) FROM pragma_table_info(@Table) WHERE name = @Column", new { score.Table, score.Column });
        if (hasScore == 0) return null;
        // The table and column are spliced in from ScoreColumns, never from the caller.
        // completed_at DESC picks today's latest result, and rowid DESC breaks a tie between two
        // results stamped in the same second.
        return await conn.QueryFirstOrDefaultAsync<int?>(
            $@"SELECT {score.Column} FROM {score.Table}
                WHERE student_id = @studentId AND is_completed = 1 AND substr(completed_at, 1, 10) = @today
                ORDER BY completed_at DESC, rowid DESC LIMIT 1",
            new { studentId, today = AppClock.Today });
    }
}
