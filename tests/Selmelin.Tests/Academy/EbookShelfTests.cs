/*
 * Checks that ContentDbReader.GetEbookCoursesAsync returns only the active courses of the level
 * asked for, ordered by book_order. The first test runs it on a SQLite file built here in a
 * per-test temp folder, and the second on the served content database. Dispose clears the SQLite
 * connection pools before deleting the folder, because pooled connections keep the file open.
 */
using Dapper;
using Microsoft.Data.Sqlite;
using Selmelin.Content;
using Selmelin.Tests.Content;

namespace Selmelin.Tests.Academy;

public sealed class EbookShelfTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("selmelin-ebooks-").FullName;

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        Directory.Delete(_dir, recursive: true);
    }

    [Fact]
    public async Task Shelf_reads_the_active_courses_of_one_level_in_book_order()
    {
        var path = Path.Combine(_dir, "Content.db");
        using (var conn = new SqliteConnection($"Data Source={path}"))
            conn.Execute("""
                CREATE TABLE CONTENT_EBOOK_COURSE (course_id INTEGER, level INTEGER, book_order INTEGER,
                    course_title TEXT, is_active INTEGER);
                INSERT INTO CONTENT_EBOOK_COURSE VALUES
                    (1, 1, 2, 'Second', 1), (2, 1, 1, 'First', 1), (3, 1, 3, 'Hidden', 0), (4, 2, 1, 'Other', 1);
                """);

        var books = await new ContentDbReader(path).GetEbookCoursesAsync(1);

        // Level 1 holds course 2 (book_order 1, "First"), course 1 (book_order 2, "Second") and
        // the inactive course 3, so only two titles come back, sorted by book_order. Course 4 is
        // dropped because it is level 2.
        Assert.Equal(["First", "Second"], books.Select(b => b.CourseTitle));
        Assert.All(books, b => Assert.Equal(1, b.Level));
    }

    [Fact]
    public async Task Served_content_shelves_courses_for_each_seeded_level()
    {
        var content = new ContentDbReader(ServedContent.DbPath);

        // Level 1 of the served content must hold exactly these two titles, in this order.
        Assert.Equal(["My First Words", "Colors and Shapes"], (await content.GetEbookCoursesAsync(1)).Select(b => b.CourseTitle));
        Assert.NotEmpty(await content.GetEbookCoursesAsync(2));
    }
}
