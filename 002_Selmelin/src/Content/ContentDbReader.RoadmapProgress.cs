/*
 * Reads learning content from a SQLite database through Dapper for the step pages, the roadmap,
 * voca-phonics, course progress, the extra unit lists and the mock test pages. Each public method
 * opens its own SqliteConnection from ConnectionString and disposes it when the method ends, so no
 * connection is shared between calls. Column aliases in the SQL decide which model properties get
 * filled, and most queries keep only rows with is_active = 1. GetCourseProgressAsync picks its
 * path by module name: WORD and SPEAKING go through MakeByUnitNo with a per-level unit total, and
 * the other modules read their unit table. Some methods catch failures, report them through _warn
 * and return an empty or null result, while the rest let exceptions reach the caller.
 */
using Dapper;
using Microsoft.Data.Sqlite;
using Selmelin.WPF.Common.Models.Content.Common;
using Selmelin.WPF.Common.Models.Content.Mocktest;
using Selmelin.WPF.Common.Models.Content.VocaPhonics;
using Selmelin.WPF.Common.Models.Content.Word;
using Selmelin.WPF.Common.Models.Domain;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace Selmelin.Content;

public partial class ContentDbReader
{
    #region 게임 문제 수 (단계 페이지 블록 표시용)

    /// <summary>
    /// CONTENT_PHONICS_GAME의 group_code별 활성 문제 수.
    /// </summary>
    public async Task<Dictionary<string, int>> GetPhonicsGameCountsAsync()
    {
        // Any exception is reported through _warn, if it is set, and turned into an empty
        // dictionary, so the page shows no counts instead of failing.
        try
        {
            using var conn = new SqliteConnection(ConnectionString);
            const string sql = @"SELECT group_code AS group_code, COUNT(*) AS cnt
FROM CONTENT_PHONICS_GAME
WHERE is_active = 1
GROUP BY group_code";
            // The result is read as dynamic because it is only two loose columns with no model
            // type.
            var rows = await conn.QueryAsync<dynamic>(sql);

            var dict = new Dictionary<string, int>();
            foreach (var r in rows)
                dict[(string)r.group_code] = Convert.ToInt32(r.cnt);
            return dict;
        }
        catch (Exception ex)
        {
            _warn?.Invoke("[ContentDb] 게임 문제 수 읽기 실패 — 넘어감", ex);
            return new Dictionary<string, int>();
        }
    }

    #endregion

    #region 로드맵

    /// <summary>
    /// CONTENT_ROADMAP에서 모듈별 로드맵 정보를 읽는다.
    /// 슬롯/레벨 개수는 DB 값을 그대로 쓴다(코드 하드코딩 금지).
    /// </summary>
    public async Task<RoadmapInfo?> GetRoadmapAsync(string moduleName)
    {
        using var conn = new SqliteConnection(ConnectionString);
        const string sql = @"SELECT roadmap_id      AS RoadmapId,
       area            AS Area,
       module_name     AS ModuleName,
       total_slots     AS TotalSlots,
       level_count     AS LevelCount,
       slots_per_level AS SlotsPerLevel,
       units_per_level AS UnitsPerLevel
FROM CONTENT_ROADMAP
WHERE module_name = @moduleName
  AND is_active = 1";
        // Returns null when no active row has this module name. If several active rows match, only
        // the first one returned is used.
        return await conn.QueryFirstOrDefaultAsync<RoadmapInfo>(sql, new { moduleName });
    }

    #endregion

    #region 보카파닉스 (CONTENT_WORD_PHONICS_*)

    public async Task<List<VocaPhonicsCourse>> GetVocaPhonicsCoursesAsync()
    {
        using var conn = new SqliteConnection(ConnectionString);
        const string sql = @"SELECT course_id    AS CourseId,
       course_title AS CourseTitle,
       level        AS Level,
       total_units  AS TotalUnits
FROM CONTENT_WORD_PHONICS_COURSE
WHERE is_active = 1
ORDER BY level ASC";
        // Sorted by level, so list order follows the course level.
        return (await conn.QueryAsync<VocaPhonicsCourse>(sql)).ToList();
    }

    public async Task<List<VocaPhonicsUnit>> GetVocaPhonicsUnitsAsync()
    {
        using var conn = new SqliteConnection(ConnectionString);
        const string sql = @"SELECT unit_id    AS UnitId,
       course_id  AS CourseId,
       unit_no    AS UnitNo,
       unit_title AS UnitTitle,
       unit_type  AS UnitType
FROM CONTENT_WORD_PHONICS_UNIT
WHERE is_active = 1
ORDER BY unit_id ASC";
        // Returns the active units of every course in one list. Callers can group them by
        // CourseId.
        return (await conn.QueryAsync<VocaPhonicsUnit>(sql)).ToList();
    }

    public async Task<List<VocaPhonicsWord>> GetVocaPhonicsWordsByUnitAsync(long unitId)
    {
        using var conn = new SqliteConnection(ConnectionString);
        const string sql = @"SELECT word_id   AS WordId,
       unit_id   AS UnitId,
       word_no   AS WordNo,
       word      AS Word,
       meaning   AS Meaning,
       grade     AS Grade,
       image_url AS ImageUrl,
       audio_url AS AudioUrl
FROM CONTENT_WORD_PHONICS_LIST
WHERE unit_id = @unitId
ORDER BY word_no ASC";
        // Returns an empty list when the unit has no words. The order comes from word_no, not from
        // word_id.
        return (await conn.QueryAsync<VocaPhonicsWord>(sql, new { unitId })).ToList();
    }

    #endregion

    #region 과정 진행 / 추가 유닛

    /// <summary>모듈의 현재 과정 번호·과정 내 유닛 "No."·과정 유닛 수를 계산한다.
    /// WORD/SPEAKING은 레벨별 total_units 기준, 그 외 모듈은 유닛 테이블의 course_id/unit_no 기준.
    /// 유닛을 찾지 못하면 마지막 유닛을 기준으로 하고, 그보다 뒤면 과정 완료로 본다.</summary>
    public async Task<CourseProgressInfo?> GetCourseProgressAsync(string moduleName, int currentLevel, int currentUnitId)
    {
        try
        {
            using var conn = new SqliteConnection(ConnectionString);
            // WORD and SPEAKING are not looked up in a unit table here. currentUnitId is treated
            // as the unit number inside the course for currentLevel.
            switch (moduleName)
            {
                case "WORD":
                    var wordTotal = await conn.ExecuteScalarAsync<int?>(
                        "SELECT total_units FROM CONTENT_WORD_COURSE WHERE course = @level LIMIT 1",
                        new { level = currentLevel });
                    // A missing course row gives null, which GetValueOrDefault turns into 0, and
                    // MakeByUnitNo then returns null.
                    return MakeByUnitNo(moduleName, currentLevel, currentUnitId, wordTotal.GetValueOrDefault());
                case "SPEAKING":
                    var speakingTotal = await GetSpeakingTotalUnitsByLevelAsync(currentLevel);
                    return MakeByUnitNo(moduleName, currentLevel, currentUnitId, speakingTotal);
            }

            // The table name is concatenated into the SQL below, so it can only come from this
            // fixed map. Unknown modules, LISTENING not among them, get an empty string and a null
            // result.
            string table = moduleName switch
            {
                "GRAMMAR" => "CONTENT_GRAMMAR_UNIT",
                "SYNTAX" => "CONTENT_SYNTAX_UNIT",
                "READING" => "CONTENT_READING_UNIT",
                "WRITING" => "CONTENT_WRITING_UNIT",
                "LISTENING" => "CONTENT_LISTENING_UNIT",
                "PHONICS" => "CONTENT_PHONICS_UNIT",
                "VOCAPHONICS" => "CONTENT_WORD_PHONICS_UNIT",
                _ => string.Empty,
            };
            if (table.Length == 0) return null;

            var row = await conn.QueryFirstOrDefaultAsync<(long UnitId, int CourseId, int UnitNo)>(
                "SELECT unit_id AS UnitId, course_id AS CourseId, unit_no AS UnitNo\r\nFROM " + table + " WHERE unit_id = @unitId LIMIT 1",
                new { unitId = currentUnitId });

            bool finished = false;
            // When no row matches, the default tuple has UnitId 0.
            if (row.UnitId == 0)
            {
                // Falls back to the unit with the highest unit_id. For example, currentUnitId 250
                // with a last unit of 240 gives finished = true and the course of unit 240. An id
                // that is missing but below the last one gives finished = false and still shows
                // the last unit.
                row = await conn.QueryFirstOrDefaultAsync<(long UnitId, int CourseId, int UnitNo)>(
                    "SELECT unit_id AS UnitId, course_id AS CourseId, unit_no AS UnitNo\r\nFROM " + table + " ORDER BY unit_id DESC LIMIT 1");
                if (row.UnitId == 0) return null;
                finished = currentUnitId > row.UnitId;
            }

            // Counts every row of the course in this table, with no is_active filter, and uses
            // that count as the course size.
            var total = await conn.ExecuteScalarAsync<int>(
                "SELECT COUNT(*) FROM " + table + " WHERE course_id = @courseId",
                new { courseId = row.CourseId });
            if (total <= 0) return null;

            return new CourseProgressInfo
            {
                ModuleName = moduleName,
                CourseNo = row.CourseId,
                UnitNo = Math.Clamp(row.UnitNo, 1, total),
                TotalUnits = total,
                IsCourseFinished = finished,
            };
        }
        catch (SqliteException ex)
        {
            // Only SqliteException is caught here. Any other exception still reaches the caller.
            _warn?.Invoke("[ContentDb] GetCourseProgressAsync 실패 — " + moduleName, ex);
            return null;
        }
    }

    /// <summary>
    /// Here the level doubles as the course number. For example, total 24 and unitNo 25 give UnitNo
    /// 24 and IsCourseFinished true, while unitNo 0 gives UnitNo 1 and not finished. A total of 0
    /// or less gives null, which also keeps Math.Clamp from seeing a bad range.
    /// </summary>
    private static CourseProgressInfo? MakeByUnitNo(string moduleName, int level, int unitNo, int total)
    {
        if (total <= 0) return null;
        return new CourseProgressInfo
        {
            ModuleName = moduleName,
            CourseNo = level,
            UnitNo = Math.Clamp(unitNo, 1, total),
            TotalUnits = total,
            IsCourseFinished = unitNo > total,
        };
    }

    public async Task<List<ExtraUnitRow>> GetExtraUnitRowsAsync(string module)
    {
        var sql = ExtraUnitSqlFor(module);
        // Modules with no query return an empty list without opening a connection.
        if (sql == null) return new List<ExtraUnitRow>();

        using var conn = new SqliteConnection(ConnectionString);
        return (await conn.QueryAsync<ExtraUnitRow>(sql)).ToList();
    }

    private static string? ExtraUnitSqlFor(string module)
    {
        // Every query produces the same six aliases, so one ExtraUnitRow shape fits them all.
        // UnitNo holds unit_id in most modules but unit_no for WORD and SPEAKING. Level is 0 for
        // GRAMMAR and WRITING. For PHONICS, Level comes from integer division of unit_id in blocks
        // of 20: unit 41 gives 40 / 20 + 1 = 3. For VOCAPHONICS the blocks are 21: unit 21 gives 1
        // and unit 22 gives 2.
        return module switch
        {
            "WORD" => @"SELECT c.course AS CourseNo, c.course_title AS CourseTitle,
       c.course AS Level, u.unit_no AS UnitNo, u.unit_no AS UnitNoInCourse, u.unit_title AS Title
  FROM CONTENT_WORD_COURSE c
  JOIN CONTENT_WORD_UNIT u ON u.course_id = c.course_id
 ORDER BY c.order_no, u.unit_no",
            "GRAMMAR" => @"SELECT c.course_no AS CourseNo, c.course_title AS CourseTitle,
       0 AS Level, u.unit_id AS UnitNo, u.unit_no AS UnitNoInCourse, u.unit_title AS Title
  FROM CONTENT_GRAMMAR_COURSE c
  JOIN CONTENT_GRAMMAR_UNIT u ON u.course_id = c.course_id
 WHERE u.unit_type NOT IN ('final_test', 'grade_test')
 ORDER BY c.order_no, u.unit_no",
            "SYNTAX" => @"SELECT c.course_id AS CourseNo, c.course_title AS CourseTitle,
       c.course_id AS Level, u.unit_id AS UnitNo, u.unit_no AS UnitNoInCourse, u.unit_title AS Title
  FROM CONTENT_SYNTAX_COURSE c
  JOIN CONTENT_SYNTAX_UNIT u ON u.course_id = c.course_id
 WHERE c.is_active = 1
 ORDER BY c.book_order, u.unit_no",
            "WRITING" => @"SELECT c.course_id AS CourseNo, c.course_title AS CourseTitle,
       0 AS Level, u.unit_id AS UnitNo, u.unit_no AS UnitNoInCourse, u.unit_title AS Title
  FROM CONTENT_WRITING_COURSE c
  JOIN CONTENT_WRITING_UNIT u ON u.course_id = c.course_id
 WHERE c.is_active = 1 AND u.is_active = 1
 ORDER BY c.book_order, u.unit_no",
            "READING" => @"SELECT b.book_id AS CourseNo, b.title AS CourseTitle,
       b.book_id AS Level, u.unit_id AS UnitNo, u.unit_no AS UnitNoInCourse, u.unit_title AS Title
  FROM CONTENT_READING_BOOK b
  JOIN CONTENT_READING_UNIT u ON u.book_id = b.book_id
 WHERE b.is_active = 1 AND u.is_active = 1 AND b.roadmap_ok = 1
 ORDER BY b.level, b.kind, b.book_no, u.unit_no",
            "SPEAKING" => @"SELECT c.course_id AS CourseNo, c.course_title AS CourseTitle,
       c.level AS Level, u.unit_no AS UnitNo, u.unit_no AS UnitNoInCourse, u.unit_title AS Title
  FROM CONTENT_SPEAKING_COURSE c
  JOIN CONTENT_SPEAKING_UNIT u ON u.course_id = c.course_id
 WHERE c.is_active = 1 AND u.is_active = 1
 ORDER BY c.book_order, u.unit_no",
            "PHONICS" => @"SELECT c.course_id AS CourseNo, c.course_title AS CourseTitle,
       (u.unit_id - 1) / 20 + 1 AS Level, u.unit_id AS UnitNo, u.unit_no AS UnitNoInCourse, u.unit_title AS Title
  FROM CONTENT_PHONICS_COURSE c
  JOIN CONTENT_PHONICS_UNIT u ON u.course_id = c.course_id
 WHERE c.is_active = 1 AND u.is_active = 1
 ORDER BY c.book_order, u.unit_no",
            "VOCAPHONICS" => @"SELECT c.course_id AS CourseNo, c.course_title AS CourseTitle,
       (u.unit_id - 1) / 21 + 1 AS Level, u.unit_id AS UnitNo, u.unit_no AS UnitNoInCourse, u.unit_title AS Title
  FROM CONTENT_WORD_PHONICS_COURSE c
  JOIN CONTENT_WORD_PHONICS_UNIT u ON u.course_id = c.course_id
 WHERE c.is_active = 1 AND u.is_active = 1 AND u.unit_type <> 'finaltest'
 ORDER BY c.course_id, u.unit_no",
            _ => null,
        };
    }

    #endregion

    #region 모의고사 페이지

    /// <summary>레벨 내 모의고사 일차별 지문 수·문제 수·유형 제목 목록(' · ' 구분).</summary>
    public async Task<List<MocktestShelfDay>> GetMocktestShelfAsync(int levelNo)
    {
        using var conn = new SqliteConnection(ConnectionString);
        // The LEFT JOIN repeats each day row once per active question, so passages are counted
        // with DISTINCT. COUNT(q.question_id) skips the NULLs from unmatched rows, so a passage
        // with no active questions adds 0. The correlated subquery joins the type titles with ' ·
        // ', one per question, taken from an inner query sorted by seq_no and que_no, so the same
        // title can repeat.
        const string sql = @"SELECT d.level_no                  AS LevelNo,
       d.day_no                    AS DayNo,
       COUNT(DISTINCT d.passage_id) AS PassageCount,
       COUNT(q.question_id)        AS QuestionCount,
       (SELECT GROUP_CONCAT(title, ' · ')
          FROM (SELECT t.type_title AS title
                  FROM CONTENT_MOCKTEST_DAY d2
                  JOIN CONTENT_MOCKTEST_QUESTION q2 ON q2.passage_id = d2.passage_id AND q2.is_active = 1
                  JOIN CONTENT_MOCKTEST_TYPE t ON t.type_code = q2.type_code
                 WHERE d2.level_no = d.level_no AND d2.day_no = d.day_no AND d2.is_active = 1
                 ORDER BY d2.seq_no, q2.que_no)) AS TypeTitles
  FROM CONTENT_MOCKTEST_DAY d
  LEFT JOIN CONTENT_MOCKTEST_QUESTION q ON q.passage_id = d.passage_id AND q.is_active = 1
 WHERE d.level_no = @levelNo AND d.is_active = 1
 GROUP BY d.level_no, d.day_no
 ORDER BY d.day_no";
        // Returns one row per day that has at least one active day entry at this level, ordered by
        // day number.
        return (await conn.QueryAsync<MocktestShelfDay>(sql, new { levelNo })).ToList();
    }

    /// <summary>모의고사 원문 문장 1건 상세(영문·해석·청크).</summary>
    public async Task<MocktestSentence?> GetMocktestSentenceAsync(long sentenceId)
    {
        using var conn = new SqliteConnection(ConnectionString);
        // COALESCE turns a missing paragraph number into 1 and missing texts or chunks into empty
        // strings, so callers only need to check for null on EngText.
        const string sql = @"SELECT sentence_id             AS SentenceId,
       passage_id              AS PassageId,
       sentence_no             AS SentenceNo,
       COALESCE(para_no, 1)    AS ParaNo,
       eng_text                AS EngText,
       COALESCE(kor_text, '')  AS KorText,
       COALESCE(eng_chunk, '') AS EngChunk,
       COALESCE(kor_chunk, '') AS KorChunk
  FROM CONTENT_MOCKTEST_SENTENCE
 WHERE sentence_id = @sentenceId AND is_active = 1";
        // Returns null when no active sentence has this id. Dapper's single-row call throws if
        // more than one row matches.
        return await conn.QuerySingleOrDefaultAsync<MocktestSentence>(sql, new { sentenceId });
    }

    public async Task<MocktestDayPackage?> GetMocktestDayAsync(int levelNo, int dayNo)
    {
        using var conn = new SqliteConnection(ConnectionString);
        // Text prefers raw_text, then clean_text, then an empty string. Passages come in seq_no
        // order, and the inner joins drop any day entry whose passage or exam row is missing.
        const string sql = @"SELECT p.passage_id               AS PassageId,
       p.exam_id                  AS ExamId,
       e.exam_year                AS ExamYear,
       e.exam_month               AS ExamMonth,
       e.exam_title               AS ExamTitle,
       d.seq_no                   AS SeqNo,
       p.que_from                 AS QueFrom,
       p.que_to                   AS QueTo,
       COALESCE(p.raw_text, p.clean_text, '') AS Text,
       COALESCE(p.footnote, '')   AS Footnote,
       COALESCE(p.word_count, 0)  AS WordCount,
       COALESCE(p.kor_text, '')   AS KorText,
       COALESCE(p.audio_url, '')  AS AudioUrl
  FROM CONTENT_MOCKTEST_DAY d
  JOIN CONTENT_MOCKTEST_PASSAGE p ON p.passage_id = d.passage_id
  JOIN CONTENT_MOCKTEST_EXAM e ON e.exam_id = p.exam_id
 WHERE d.level_no = @levelNo AND d.day_no = @dayNo AND d.is_active = 1
 ORDER BY d.seq_no";
        var passages = (await conn.QueryAsync<MocktestPassage>(sql, new { levelNo, dayNo })).ToList();
        // A day with no active passages returns null before any further queries run.
        if (passages.Count == 0) return null;

        // Reuses the connection that is still open to complete the passage objects in place before
        // they are wrapped in the package.
        await FillMocktestPassagesAsync(conn, passages);
        return new MocktestDayPackage { LevelNo = levelNo, DayNo = dayNo, Passages = passages };
    }

    #endregion
}
