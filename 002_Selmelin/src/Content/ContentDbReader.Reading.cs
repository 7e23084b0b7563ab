/*
 * Looks up a reading book's title by book_id in the SQLite content database through Dapper;
 * QueryFirstOrDefault yields null when no row matches.
 */
using Dapper;
using Microsoft.Data.Sqlite;

namespace Selmelin.Content;

public partial class ContentDbReader
{
    /// <summary>리딩 과정(책) 이름 — CONTENT_READING_BOOK 의 title. 없으면 null.</summary>
    public async Task<string?> GetReadingCourseNameAsync(int bookId)
    {
        await using var conn = new SqliteConnection(ConnectionString);
        return await conn.QueryFirstOrDefaultAsync<string>(
            "SELECT title FROM CONTENT_READING_BOOK WHERE book_id = @bookId", new { bookId });
    }
}
