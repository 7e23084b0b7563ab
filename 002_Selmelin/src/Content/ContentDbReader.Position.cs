/*
 * Resolves a module token plus level and unit number into a course number, a unit number within
 * that course and a unit title. Each module reads its own unit table. SPEAKING and WORD match on
 * level and unitNo together. The other modules look up unitNo as a unit id and ignore level. Any
 * miss, unknown module or error falls back to the numbers passed in.
 */
using Dapper;
using Microsoft.Data.Sqlite;

namespace Selmelin.Content;

public partial class ContentDbReader
{
    /// <summary>유닛이 속한 과정 번호 + 과정 안 유닛 번호 + 제목. 못 읽으면 받은 번호 그대로 채운다.</summary>
    public sealed record UnitPosition(int CourseNo, int UnitNoInCourse, string Title)
    {
        /// <summary>짧은 자리 글자 — "C6-U25".</summary>
        public string Short => $"C{CourseNo}-U{UnitNoInCourse}";
        /// <summary>긴 자리 글자 — "COURSE 6 · UNIT 25".</summary>
        public string Chip => $"COURSE {CourseNo} · UNIT {UnitNoInCourse}";
    }

    /// <summary>유닛이 속한 과정 번호와 제목. 못 찾거나 읽기에 실패하면 level·unitNo 를 그대로 쓴다(제목 없음).</summary>
    /// <param name="module">파트 토큰 — WORD·READING·GRAMMAR·WRITING·PHONICS·SYNTAX·SPEAKING·VOCAPHONICS.</param>
    public async Task<UnitPosition> GetUnitPositionAsync(string module, int level, int unitNo)
    {
        // Any exception in opening or querying is caught, logged and turned into the fallback
        // position, so callers always receive a value.
        try
        {
            // A missing row yields a default tuple of zeros, which fails the positive-number check
            // and falls through to the fallback.
            using var conn = new SqliteConnection(ConnectionString);
            (int Course, int UnitInCourse, string Title)? info = module switch
            {
                "SPEAKING" => await conn.QueryFirstOrDefaultAsync<(int, int, string)>(
                    "SELECT course_id, unit_no, unit_title FROM CONTENT_SPEAKING_UNIT WHERE course_id = @level AND unit_no = @unitNo", new { level, unitNo }),
                "GRAMMAR" => await conn.QueryFirstOrDefaultAsync<(int, int, string)>(
                    "SELECT c.course_no, u.unit_no, u.unit_title FROM CONTENT_GRAMMAR_UNIT u JOIN CONTENT_GRAMMAR_COURSE c ON c.course_id = u.course_id WHERE u.unit_id = @unitNo", new { unitNo }),
                "SYNTAX" => await conn.QueryFirstOrDefaultAsync<(int, int, string)>(
                    "SELECT course_id, unit_no, unit_title FROM CONTENT_SYNTAX_UNIT WHERE unit_id = @unitNo", new { unitNo }),
                "READING" => await conn.QueryFirstOrDefaultAsync<(int, int, string)>(
                    "SELECT book_id, unit_no, unit_title FROM CONTENT_READING_UNIT WHERE unit_id = @unitNo", new { unitNo }),
                "WRITING" => await conn.QueryFirstOrDefaultAsync<(int, int, string)>(
                    "SELECT course_id, unit_no, unit_title FROM CONTENT_WRITING_UNIT WHERE unit_id = @unitNo", new { unitNo }),
                "PHONICS" => await conn.QueryFirstOrDefaultAsync<(int, int, string)>(
                    "SELECT course_id, unit_no, unit_title FROM CONTENT_PHONICS_UNIT WHERE unit_id = @unitNo", new { unitNo }),
                "VOCAPHONICS" => await conn.QueryFirstOrDefaultAsync<(int, int, string)>(
                    "SELECT course_id, unit_no, unit_title FROM CONTENT_WORD_PHONICS_UNIT WHERE unit_id = @unitNo", new { unitNo }),
                "WORD" => await conn.QueryFirstOrDefaultAsync<(int, int, string)>(
                    "SELECT c.course, u.unit_no, u.unit_title FROM CONTENT_WORD_UNIT u JOIN CONTENT_WORD_COURSE c ON c.course_id = u.course_id WHERE c.course = @level AND u.unit_no = @unitNo", new { level, unitNo }),
                _ => null,
            };
            // 과정 번호와 유닛 번호가 둘 다 양수일 때만 쓴다.
            if (info is { Course: > 0 } loc && loc.UnitInCourse > 0)
                return new UnitPosition(loc.Course, loc.UnitInCourse, loc.Title);
        }
        catch (Exception ex)
        {
            // The module token is logged alongside the exception, which identifies the table that
            // failed.
            _warn($"[ContentDb] 유닛 자리 글자 읽기 실패 — 열쇠 그대로 — {module}", ex);
        }
        // The fallback carries a null title. For example, an unknown module with level 2 and unit
        // 5 gives Short "C2-U5".
        return new UnitPosition(level, unitNo, null);
    }
}
