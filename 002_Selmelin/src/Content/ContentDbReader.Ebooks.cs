/*
 * Reads one level's active e-book courses from the SQLite content database through Dapper, mapping
 * columns onto EbookBook by alias and ordering them by book_order. Each call opens and disposes
 * its own connection.
 */
using Dapper;
using Microsoft.Data.Sqlite;
using Selmelin.WPF.Common.Models.Content.Ebooks;

namespace Selmelin.Content;

public partial class ContentDbReader
{
    /// <summary>한 레벨의 활성 전자책 코스, book_order 순.</summary>
    public async Task<List<EbookBook>> GetEbookCoursesAsync(int level)
    {
        await using var conn = new SqliteConnection(ConnectionString);
        var rows = await conn.QueryAsync<EbookBook>(@"
SELECT course_id    AS CourseId,
       level        AS Level,
       book_order   AS BookOrder,
       course_title AS CourseTitle
FROM CONTENT_EBOOK_COURSE
WHERE level = @level
  AND is_active = 1
ORDER BY book_order",
            new { level });
        return rows.ToList();
    }
}
