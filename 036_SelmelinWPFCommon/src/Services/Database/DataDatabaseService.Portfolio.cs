/*
 * Stores one row per recorded portfolio chapter in DATA_PORTFOLIO_RESULT. Each row is keyed
 * locally by result_id and by a generated result_uid returned to the caller. Rows are inserted,
 * listed for upload while unsent, marked sent, listed per student or in full, and deleted one by
 * one. All reads share one column list, so every query fills PortfolioOutboxResult the same way.
 */
using Dapper;

namespace Selmelin.WPF.Common.Services.Database;

/// <summary>포트폴리오 녹음의 이름표(DATA_PORTFOLIO_RESULT) — 녹음 파일은 따로 두고, 한 줄이 한 녹음이다.</summary>
public partial class DataDatabaseService
{
    /// <summary>
    /// The aliases match the PortfolioOutboxResult property names that Dapper maps by name, so
    /// changing the read columns means editing only this string.
    /// </summary>
    const string PortfolioResultColumns =
        @"result_id AS ResultId, student_id AS StudentId, book_id AS BookId, story_id AS StoryId, unit_id AS UnitId,
          chapter_no AS ChapterNo, level AS Level, result_uid AS ResultUid, duration_sec AS DurationSec,
          is_sent AS IsSent, recorded_at AS RecordedAt";

    /// <summary>녹음 한 챕터를 보낼 줄로 적고 그 result_uid를 돌려준다.</summary>
    public async Task<string> SavePortfolioResultAsync(int studentId, int bookId, int storyId, int unitId, int chapterNo,
        int level, int durationSec, DateTime recordedAt)
    {
        // A 32-digit hex GUID without hyphens, created before the insert so it can be returned.
        var uid = Guid.NewGuid().ToString("N");
        await using var conn = await OpenAsync();
        // recordedAt is written as text in the same yyyy-MM-dd HH:mm:ss form as the other
        // timestamps, with no time zone.
        await conn.ExecuteAsync(
            @"INSERT INTO DATA_PORTFOLIO_RESULT (result_uid, student_id, book_id, story_id, unit_id, chapter_no, level, duration_sec, recorded_at)
              VALUES (@uid, @studentId, @bookId, @storyId, @unitId, @chapterNo, @level, @durationSec, @recordedAt)",
            new { uid, studentId, bookId, storyId, unitId, chapterNo, level, durationSec,
                  recordedAt = recordedAt.ToString("yyyy-MM-dd HH:mm:ss") });
        return uid;
    }

    public async Task<List<PortfolioOutboxResult>> GetPendingPortfolioResultsAsync(int limit)
    {
        await using var conn = await OpenAsync();
        // Pending means is_sent 0 and sync_state 0; rows come oldest first, at most limit per
        // call.
        return (await conn.QueryAsync<PortfolioOutboxResult>(
            $"SELECT {PortfolioResultColumns} FROM DATA_PORTFOLIO_RESULT WHERE is_sent = 0 AND sync_state = 0 ORDER BY result_id LIMIT @limit",
            new { limit })).ToList();
    }

    public async Task MarkPortfolioResultSentAsync(long resultId)
    {
        await using var conn = await OpenAsync();
        // Sets both flags, so the row leaves the pending list.
        await conn.ExecuteAsync("UPDATE DATA_PORTFOLIO_RESULT SET is_sent = 1, sync_state = 1 WHERE result_id = @resultId", new { resultId });
    }

    public async Task<PortfolioOutboxResult?> GetPortfolioResultByUidAsync(string resultUid)
    {
        await using var conn = await OpenAsync();
        // Null when no row has this uid.
        return await conn.QueryFirstOrDefaultAsync<PortfolioOutboxResult>(
            $"SELECT {PortfolioResultColumns} FROM DATA_PORTFOLIO_RESULT WHERE result_uid = @resultUid", new { resultUid });
    }

    public async Task<List<PortfolioOutboxResult>> GetSentPortfolioResultsAsync()
    {
        await using var conn = await OpenAsync();
        // Every sent row for all students, with no limit.
        return (await conn.QueryAsync<PortfolioOutboxResult>(
            $"SELECT {PortfolioResultColumns} FROM DATA_PORTFOLIO_RESULT WHERE is_sent = 1 ORDER BY result_id")).ToList();
    }

    /// <summary>이 기기에 남은 그 학생의 녹음 이름표 — 보낸 것도 든다.</summary>
    public async Task<List<PortfolioOutboxResult>> GetLocalPortfolioResultsOfAsync(int studentId)
    {
        await using var conn = await OpenAsync();
        return (await conn.QueryAsync<PortfolioOutboxResult>(
            $"SELECT {PortfolioResultColumns} FROM DATA_PORTFOLIO_RESULT WHERE student_id = @studentId ORDER BY result_id",
            new { studentId })).ToList();
    }

    public async Task DeletePortfolioResultAsync(long resultId)
    {
        await using var conn = await OpenAsync();
        // Removes only the row; nothing here touches the recording file.
        await conn.ExecuteAsync("DELETE FROM DATA_PORTFOLIO_RESULT WHERE result_id = @resultId", new { resultId });
    }
}
