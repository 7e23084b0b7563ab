/*
 * Reads word, grammar, syntax and reading content from a SQLite content database through Dapper,
 * and each query method opens its own connection from the string that
 * SqliteEncryption.ForContentReadOnly builds. The static constructor turns on Dapper's underscore
 * name matching, so snake_case columns fill PascalCase properties even where a query does not
 * alias them. Word queries that return full WordItem rows pass them through AttachBuildPartsAsync,
 * which loads build parts for every word with a build body in one extra query on the same
 * connection. Only TryOpenAsync catches exceptions, and it reports them through the injected warn
 * callback; every other method lets failures propagate to the caller.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Microsoft.Data.Sqlite;
using Selmelin.Shared.Database;
using Selmelin.WPF.Common.Models.Content.Grammar;
using Selmelin.WPF.Common.Models.Content.Reading;
using Selmelin.WPF.Common.Models.Content.Word;

namespace Selmelin.Content
{
    /// <summary>
    /// WB 배포용 콘텐츠(Content.db) 읽기 전용 reader. CONTENT_* 테이블을 직접 조회한다.
    /// 모든 메서드는 SqliteEncryption.ForContentReadOnly 로 연결한다.
    /// MAUI 의존 없음 — (warn: (tag, ex) => ...) 로 로깅을 주입한다.
    /// </summary>
    public partial class ContentDbReader
    {
        /// <summary>
        /// The file path is used twice: TryOpenAsync checks that the file exists, and the
        /// connection string is built from it.
        /// </summary>
        private readonly string _dbPath;
        /// <summary>
        /// This is never null after construction, so TryOpenAsync can call it without a check.
        /// </summary>
        private readonly Action<string, Exception> _warn;

        /// <summary>
        /// Runs once, before the type is first used; DefaultTypeMap.MatchNamesWithUnderscores is a
        /// static Dapper setting, so it also changes mapping for every other Dapper query in the
        /// process.
        /// </summary>
        static ContentDbReader()
        {
            // 생성자 별칭(WordId↔word_id, CourseTitle↔course_title …) 없이 카멜→snake 매핑.
            DefaultTypeMap.MatchNamesWithUnderscores = true;
        }

        /// <summary>
        /// Nothing is validated or opened here; a bad path only shows up when a method first
        /// connects.
        /// </summary>
        public ContentDbReader(string dbPath, Action<string, Exception>? warn = null)
        {
            _dbPath = dbPath;
            // With no callback supplied, warnings are dropped by a discard lambda that does
            // nothing.
            _warn = warn ?? ((_, _) => { });
        }

        /// <summary>
        /// Rebuilt on every access rather than cached, so each new SqliteConnection gets a freshly
        /// built string.
        /// </summary>
        private string ConnectionString => BuildConnectionString();

        private string BuildConnectionString()
        {
            return SqliteEncryption.ForContentReadOnly(_dbPath);
        }

        /// <summary>SqliteConnection.ClearAllPools 로 연결 풀을 비운다.</summary>
        public void ResetConnectionCache() => SqliteConnection.ClearAllPools();

        /// <summary>
        /// CONTENT_SYNTAX_LIST 의 s_kind / v_kind / m_kind 컬럼 존재 여부를 스키마 기반으로 판정한다
        /// (구 Content.db 는 컬럼이 없음 — bool 이 아니라 컬럼 표현식을 반환).
        /// </summary>
        private static async Task<(string MKind, string SKind, string VKind)> SyntaxOptionalColumnsAsync(
            SqliteConnection conn)
        {
            var columns = (await conn.QueryAsync<string>(
                "SELECT name FROM pragma_table_info('CONTENT_SYNTAX_LIST')")).ToHashSet();
            // Returns SQL fragments to place in a SELECT list, not flags, in M, S, V order; for
            // example, if only m_kind exists, the result is ("COALESCE(m_kind, '')", "''", "''"),
            // so a query always gets a string column that is empty for a NULL or missing column.
            return (
                columns.Contains("m_kind") ? "COALESCE(m_kind, '')" : "''",
                columns.Contains("s_kind") ? "COALESCE(s_kind, '')" : "''",
                columns.Contains("v_kind") ? "COALESCE(v_kind, '')" : "''");
        }

        /// <summary>
        /// Content.db 가 열릴 수 있는지 sanity-check. 읽기 전용 SELECT 로 확인한다.
        /// </summary>
        public async Task<bool> TryOpenAsync()
        {
            try
            {
                // A missing file returns false at once, without calling the warn callback.
                if (!File.Exists(_dbPath)) return false;
                using var conn = new SqliteConnection(ConnectionString);
                // Dapper opens the closed connection for this call, so an unreadable or
                // undecryptable file fails here and lands in the catch below.
                await conn.ExecuteScalarAsync<long>("SELECT COUNT(*) FROM sqlite_master");
                return true;
            }
            catch (Exception ex)
            {
                // Any failure from opening or querying is passed to the callback with this tag and
                // turned into false instead of an exception.
                _warn("[ContentDb] TryOpen 실패 —", ex);
                return false;
            }
        }

        // ────── Word (CONTENT_WORD_*) ──────

        /// <summary>Content.db CONTENT_WORD_LIST 에서 course 레벨(e.g.3001) 단어를 범위/건수로 조회한다.</summary>
        public async Task<List<WordItem>> GetWordsByRangeAsync(int level, int startNo, int count)
        {
            using var conn = new SqliteConnection(ConnectionString);

            // The course filter goes from words to units to courses, and paging follows word_id
            // order, so repeated calls with consecutive ranges do not overlap.
            var sql = """
            SELECT w.word_id, w.unit_id, w.word, w.meaning,
                   w.part_of_speech,
                   w.audio_url, w.image_url, w.video_url,
                   w.etymology_split, w.etymology_hints, w.syllable_split,
                   w.build_body, w.build_body_gloss
            FROM CONTENT_WORD_LIST w
            INNER JOIN CONTENT_WORD_UNIT u   ON u.unit_id   = w.unit_id
            INNER JOIN CONTENT_WORD_COURSE c ON c.course_id = u.course_id
            WHERE c.course = @level
            ORDER BY w.word_id
            LIMIT @count OFFSET @offset
            """;
            // startNo is 1-based: startNo 1 with count 20 gives OFFSET 0 LIMIT 20, which is the
            // first twenty words, and startNo 21 gives OFFSET 20.
            var words = await conn.QueryAsync<WordItem>(sql, new { level, count, offset = startNo - 1 });
            // Build parts are loaded on the same open connection before it is disposed at the end
            // of this method.
            return await AttachBuildPartsAsync(conn, words);
        }

        /// <summary>지정한 WordId 들만 Content.db CONTENT_WORD_LIST 에서 조회한다 (오답·재지목 단어 읽기 전용 조회).</summary>
        public async Task<List<WordItem>> GetWordsByIdsAsync(List<int> wordIds)
        {
            // An empty id list returns an empty result at once, so no query runs with an empty IN
            // list.
            if (wordIds.Count == 0) return new List<WordItem>();

            using var conn = new SqliteConnection(ConnectionString);

            // There is no ORDER BY, so rows do not follow the order of wordIds, and an id that is
            // not found is simply missing from the result.
            var sql = """
            SELECT word_id, unit_id, word, meaning,
                   part_of_speech,
                   audio_url, image_url, video_url,
                   etymology_split, etymology_hints, syllable_split,
                   build_body, build_body_gloss
            FROM CONTENT_WORD_LIST
            WHERE word_id IN @ids
            """;
            // Dapper expands @ids into one parameter per list element, so this is a single round
            // trip however many ids there are.
            var words = await conn.QueryAsync<WordItem>(sql, new { ids = wordIds });
            return await AttachBuildPartsAsync(conn, words);
        }

        /// <summary>
        /// build_body 가 있는 word_id 들의 분해 조각(BuildParts)을 조회해 WordItem 에 채운다.
        /// 조각·묶음 호출 — 대량 조회에서 N+1 을 피한다.
        /// </summary>
        private static async Task<List<WordItem>> AttachBuildPartsAsync(
            SqliteConnection conn, IEnumerable<WordItem> words)
        {
            // Materialised once so the same WordItem objects are both filled with parts and
            // returned.
            var list = words.ToList();
            // Empty and null build bodies are both skipped here, while GetBuildWordsAsync selects
            // on IS NOT NULL, so a word whose body is an empty string is returned without parts.
            var ids = list.Where(w => !string.IsNullOrEmpty(w.BuildBody)).Select(w => w.WordId).ToList();
            // When no word has a build body, the second query is skipped entirely.
            if (ids.Count == 0) return list;

            var sql = """
            SELECT word_id, attach_order, part_text, part_gloss, side,
                   surface_after, literal_meaning, polished_meaning
            FROM CONTENT_WORD_BUILD_PART
            WHERE word_id IN @ids
            ORDER BY word_id, attach_order
            """;
            var parts = await conn.QueryAsync<WordBuildPart>(sql, new { ids });
            // GroupBy keeps source order inside each group, so the attach_order sort survives;
            // rows (7,1), (7,2), (9,1) become {7: [part 1, part 2], 9: [part 1]}.
            var groups = parts.GroupBy(p => p.WordId).ToDictionary(g => g.Key, g => g.ToList());

            // A word with no matching parts keeps whatever BuildParts value WordItem starts with;
            // duplicate WordItems with the same id receive the same list instance.
            foreach (var w in list)
                if (groups.TryGetValue(w.WordId, out var buildParts)) w.BuildParts = buildParts;
            return list;
        }

        /// <summary>전체 모르는 단어/조각놓기 모드: build_body 가 null 이 아닌 단어를 전체 조회하고 분해 조각을 채운다.</summary>
        public async Task<List<WordItem>> GetBuildWordsAsync()
        {
            using var conn = new SqliteConnection(ConnectionString);

            // Only the ids are selected here; the full rows and parts come from
            // GetWordsByIdsAsync.
            const string idSql = """
            SELECT word_id FROM CONTENT_WORD_LIST
            WHERE build_body IS NOT NULL
            ORDER BY word_id
            """;
            var ids = (await conn.QueryAsync<int>(idSql)).ToList();
            // This opens a second connection while the first stays open until this method returns;
            // an empty id set comes back as an empty list through the early return.
            return await GetWordsByIdsAsync(ids);
        }

        /// <summary>Content.db 에서 course 레벨(e.g.3001)의 단어 개수를 계산한다.</summary>
        public async Task<int> GetTotalWordCountAsync(int level)
        {
            using var conn = new SqliteConnection(ConnectionString);

            var sql = """
            SELECT COUNT(*)
            FROM CONTENT_WORD_LIST w
            INNER JOIN CONTENT_WORD_UNIT u   ON u.unit_id   = w.unit_id
            INNER JOIN CONTENT_WORD_COURSE c ON c.course_id = u.course_id
            WHERE c.course = @level
            """;
            // Uses the same joins and filter as GetWordsByRangeAsync, so the count matches the
            // words that paging can reach.
            return await conn.ExecuteScalarAsync<int>(sql, new { level });
        }

        /// <summary>Content.db 에서 single word 학습의 word_id→unit_no 매핑을 1회 쿼리로 로딩한다 (UI unit 라벨 결정용).</summary>
        public async Task<Dictionary<int, int>> GetWordUnitNoMapAsync(int level)
        {
            using var conn = new SqliteConnection(ConnectionString);

            var sql = """
            SELECT w.word_id, u.unit_no
            FROM CONTENT_WORD_LIST w
            INNER JOIN CONTENT_WORD_UNIT u   ON u.unit_id   = w.unit_id
            INNER JOIN CONTENT_WORD_COURSE c ON c.course_id = u.course_id
            WHERE c.course = @level
            """;
            // SQLite integers come back as Int64, so they are read as long and narrowed to int
            // below.
            var rows = await conn.QueryAsync<(long WordId, long UnitNo)>(sql, new { level });
            // ToDictionary throws if the join yields the same word_id twice.
            return rows.ToDictionary(r => (int)r.WordId, r => (int)r.UnitNo);
        }

        /// <summary>G9/Word-Mode 퀴즈 소스: CONTENT_WORD_KOREAN_SYN 한국어 유의어를 word_id 별로 조회한다.</summary>
        public async Task<List<string>> GetKoreanSynonymsAsync(int wordId)
        {
            using var conn = new SqliteConnection(ConnectionString);

            const string sql = """
            SELECT meaning_text
            FROM CONTENT_WORD_KOREAN_SYN
            WHERE word_id = @wordId
            """;
            // No matching rows gives an empty list; with no ORDER BY, the order is whatever SQLite
            // returns.
            var rows = await conn.QueryAsync<string>(sql, new { wordId });
            return rows.ToList();
        }

        /// <summary>G9/Word-Mode 퀴즈 소스: CONTENT_WORD_ENGLISH_SYN 영어 유의어를 word_id 별로 조회한다.</summary>
        public async Task<List<string>> GetEnglishSynonymsAsync(int wordId)
        {
            using var conn = new SqliteConnection(ConnectionString);

            const string sql = """
            SELECT synonym_word
            FROM CONTENT_WORD_ENGLISH_SYN
            WHERE word_id = @wordId
            """;
            var rows = await conn.QueryAsync<string>(sql, new { wordId });
            return rows.ToList();
        }

        /// <summary>WorksheetService 가 course 전체 조회 후 unit_no 필터링하던 것을 WHERE 절로 옮겨 1회 RTT 로 해결한다.</summary>
        public async Task<WordUnit?> GetWordUnitAsync(int course, int unitNo)
        {
            using var conn = new SqliteConnection(ConnectionString);

            // Explicit aliases duplicate what the underscore mapping would already do; the query
            // still maps the same way.
            var sql = """
            SELECT u.unit_id    AS UnitId,
                   u.course_id  AS CourseId,
                   u.unit_no    AS UnitNo,
                   u.unit_title AS UnitTitle
            FROM CONTENT_WORD_UNIT u
            INNER JOIN CONTENT_WORD_COURSE c ON c.course_id = u.course_id
            WHERE c.course = @course
              AND u.unit_no = @unitNo
            """;
            // This returns null when nothing matches, and throws if the course and unit number
            // match more than one unit.
            return await conn.QuerySingleOrDefaultAsync<WordUnit>(sql, new { course, unitNo });
        }

        /// <summary>GetWordCourseNameAsync: Content.db CONTENT_WORD_COURSE — course 컬럼으로 course_title 조회.</summary>
        public async Task<string?> GetWordCourseNameAsync(int course)
        {
            using var conn = new SqliteConnection(ConnectionString);

            const string sql = """
            SELECT course_title
            FROM CONTENT_WORD_COURSE
            WHERE course = @course
            """;
            // This returns null for an unknown course, and the first row's title if several rows
            // share the course value.
            return await conn.QueryFirstOrDefaultAsync<string>(sql, new { course });
        }

        /// <summary>Content.db CONTENT_WORD_COURSE 에서 course/course_title 목록을 course 정렬로 조회한다.</summary>
        public async Task<List<WorksheetWordCourse>> GetWordCourseListAsync()
        {
            using var conn = new SqliteConnection(ConnectionString);

            const string sql = """
            SELECT course_id    AS CourseId,
                   course       AS Course,
                   course_title AS CourseTitle
            FROM CONTENT_WORD_COURSE
            ORDER BY course
            """;
            // The rows are sorted by the course value, not by course_id.
            return (await conn.QueryAsync<WorksheetWordCourse>(sql)).ToList();
        }

        /// <summary>Content.db CONTENT_WORD_UNIT 에서 unit 목록을 unit_no 단위 COUNT 까지 함께 조회한다.</summary>
        public async Task<List<WorksheetWordUnit>> GetWordUnitListAsync()
        {
            using var conn = new SqliteConnection(ConnectionString);

            // The LEFT JOIN keeps units that have no words, and COUNT(w.word_id) counts only
            // non-null ids, so such units report 0; units from every course are returned.
            const string sql = """
            SELECT u.unit_id        AS UnitId,
                   u.course_id      AS CourseId,
                   u.unit_no        AS UnitNo,
                   u.unit_title     AS UnitTitle,
                   COUNT(w.word_id) AS WordCount
            FROM CONTENT_WORD_UNIT u
            LEFT JOIN CONTENT_WORD_LIST w ON w.unit_id = u.unit_id
            GROUP BY u.unit_id
            ORDER BY u.course_id, u.unit_no
            """;
            return (await conn.QueryAsync<WorksheetWordUnit>(sql)).ToList();
        }

        /// <summary>Content.db CONTENT_WORD_LIST 에서 unit_id 에 속한 단어 목록을 word_id 순으로 조회한다.</summary>
        public async Task<List<WordItem>> GetWordsByUnitIdAsync(int unitId)
        {
            using var conn = new SqliteConnection(ConnectionString);

            // Only four columns are selected, so the other WordItem fields keep their defaults and
            // no build parts are attached.
            const string sql = """
            SELECT word_id AS WordId,
                   unit_id AS UnitId,
                   word    AS Word,
                   meaning AS Meaning
            FROM CONTENT_WORD_LIST
            WHERE unit_id = @unitId
            ORDER BY word_id
            """;
            return (await conn.QueryAsync<WordItem>(sql, new { unitId })).ToList();
        }

        /// <summary>Content.db CONTENT_WORD_PHONICS_UNIT 에서 is_active=1 PhonicsGame 유닛 목록을 단어 COUNT 와 함께 조회한다.</summary>
        public async Task<List<WorksheetWordUnit>> GetVocaPhonicsUnitListForWorksheetAsync()
        {
            using var conn = new SqliteConnection(ConnectionString);
            // This has the same result shape as GetWordUnitListAsync, but is read from the phonics
            // tables and limited to active units.
            const string sql = """
            SELECT u.unit_id        AS UnitId,
                   u.course_id      AS CourseId,
                   u.unit_no        AS UnitNo,
                   u.unit_title     AS UnitTitle,
                   COUNT(w.word_id) AS WordCount
            FROM CONTENT_WORD_PHONICS_UNIT u
            LEFT JOIN CONTENT_WORD_PHONICS_LIST w ON w.unit_id = u.unit_id
            WHERE u.is_active = 1
            GROUP BY u.unit_id
            ORDER BY u.course_id, u.unit_no
            """;
            return (await conn.QueryAsync<WorksheetWordUnit>(sql)).ToList();
        }

        // ────── Grammar (CONTENT_GRAMMAR_*) ──────

        /// <summary>
        /// Content.db CONTENT_GRAMMAR_EXPL_SENTENCE에서 해석+영작 유닛 문답 문장을 line_no 순으로 조회한다.
        /// </summary>
        public async Task<List<GrammarExplSentence>> GetExplSentencesAsync(int unitId)
        {
            using var conn = new SqliteConnection(ConnectionString);

            const string sql = """
            SELECT unit_id   AS UnitId,
                   line_no   AS LineNo,
                   line_type AS LineType,
                   sentence  AS Sentence
            FROM CONTENT_GRAMMAR_EXPL_SENTENCE
            WHERE unit_id = @unitId
            ORDER BY line_no
            """;
            // Rows come back in line_no order; an unknown unit gives an empty list.
            var rows = await conn.QueryAsync<GrammarExplSentence>(sql, new { unitId });
            return rows.ToList();
        }

        /// <summary>Content.db CONTENT_GRAMMAR_UNIT을 unit_id로 조회해 GrammarUnit record를 복원한다.</summary>
        public async Task<GrammarUnit?> GetGrammarUnitByIdAsync(int unitId)
        {
            using var conn = new SqliteConnection(ConnectionString);

            const string sql = """
            SELECT unit_id      AS UnitId,
                   course_id    AS CourseId,
                   unit_no      AS UnitNo,
                   unit_title   AS UnitTitle,
                   unit_type    AS UnitType,
                   video_loc_1  AS VideoLoc1,
                   video_loc_2  AS VideoLoc2,
                   video_loc_3  AS VideoLoc3,
                   order_no     AS OrderNo,
                   tag_code     AS TagCode
            FROM CONTENT_GRAMMAR_UNIT
            WHERE unit_id = @unitId
            """;
            // This returns null when the unit id is absent; unit_id is expected to match at most
            // one row.
            return await conn.QuerySingleOrDefaultAsync<GrammarUnit>(sql, new { unitId });
        }

        /// <summary>
        /// Content.db CONTENT_GRAMMAR_COURSE에서 course_id에 해당하는 과정명을 조회한다.
        /// </summary>
        public async Task<string?> GetGrammarCourseNameAsync(int courseId)
        {
            using var conn = new SqliteConnection(ConnectionString);

            const string sql = """
            SELECT course_title
            FROM CONTENT_GRAMMAR_COURSE
            WHERE course_id = @courseId
            """;
            return await conn.QueryFirstOrDefaultAsync<string>(sql, new { courseId });
        }

        /// <summary>Content.db CONTENT_GRAMMAR_COURSE.level로 필터해 해당 레벨의 첫 유닛(seq_no 최솟값) id를 조회한다.</summary>
        public async Task<int?> GetGrammarLevelFirstUnitIdAsync(int level)
        {
            using var conn = new SqliteConnection(ConnectionString);

            // Ordering by seq_no runs across the units of all courses at this level, so the lowest
            // seq_no overall wins.
            const string sql = """
            SELECT u.unit_id
            FROM CONTENT_GRAMMAR_UNIT u
            JOIN CONTENT_GRAMMAR_COURSE c ON c.course_id = u.course_id
            WHERE c.level = @level
            ORDER BY u.seq_no
            LIMIT 1
            """;
            // Reading into int? makes "no unit at this level" come back as null instead of 0.
            return await conn.QueryFirstOrDefaultAsync<int?>(sql, new { level });
        }

        /// <summary>Content.db CONTENT_GRAMMAR_UNIT에서 unit_id로 해당 유닛이 속한 CONTENT_GRAMMAR_COURSE.level을 조회한다.</summary>
        public async Task<int?> GetGrammarUnitLevelAsync(int unitId)
        {
            using var conn = new SqliteConnection(ConnectionString);
            const string sql = """
            SELECT c.level
            FROM CONTENT_GRAMMAR_UNIT u
            JOIN CONTENT_GRAMMAR_COURSE c ON c.course_id = u.course_id
            WHERE u.unit_id = @unitId
            """;
            // This returns null both when the unit does not exist and when its course has a NULL
            // level.
            return await conn.QueryFirstOrDefaultAsync<int?>(sql, new { unitId });
        }

        // ────── Syntax (CONTENT_SYNTAX_*) ──────

        /// <summary>Content.db CONTENT_SYNTAX_COURSE의 course_id로 과정명(course_title)을 조회한다.</summary>
        public async Task<string?> GetSyntaxCourseNameAsync(int courseId)
        {
            using var conn = new SqliteConnection(ConnectionString);

            const string sql = """
            SELECT course_title
            FROM CONTENT_SYNTAX_COURSE
            WHERE course_id = @courseId
            """;
            return await conn.QueryFirstOrDefaultAsync<string>(sql, new { courseId });
        }

        // ────── Reading (CONTENT_READING_*) ──────

        private const string ReadingBookSelect = """
        SELECT book_id      AS BookId,
               title        AS Title,
               title_kor    AS TitleKor,
               level        AS Level,
               book_no      AS BookNo,
               kind         AS Kind,
               total_units  AS TotalUnits,
               roadmap_ok   AS RoadmapOk,
               is_active    AS IsActive,
               lexile       AS Lexile,
               cover_url    AS CoverUrl
        FROM CONTENT_READING_BOOK
        """;

        /// <summary>
        /// This column-list fragment has no SELECT or FROM, so it only forms a query when placed
        /// inside one that supplies them.
        /// </summary>
        private const string ReadingQuizColumns = """
        quiz_id   AS QuizId,
               unit_id   AS UnitId,
               que_no    AS QueNo,
               quiz_type AS QuizType,
               question  AS Question,
               choice_1  AS Choice1,
               choice_2  AS Choice2,
               choice_3  AS Choice3,
               choice_4  AS Choice4,
               answer    AS Answer
        """;

        /// <summary>
        /// The WHERE clause is added after the shared SELECT; inactive books are still returned
        /// here, and an unknown id gives null.
        /// </summary>
        public async Task<ReadingBook?> GetReadingBookAsync(int bookId)
        {
            using var conn = new SqliteConnection(ConnectionString);
            return await conn.QueryFirstOrDefaultAsync<ReadingBook>(
                $"{ReadingBookSelect} WHERE book_id = @bookId", new { bookId });
        }

        /// <summary>
        /// Only active books are returned, sorted by level, then kind, then book number, with
        /// book_id breaking ties.
        /// </summary>
        public async Task<List<ReadingBook>> GetReadingBooksAsync()
        {
            using var conn = new SqliteConnection(ConnectionString);
            return (await conn.QueryAsync<ReadingBook>(
                $"{ReadingBookSelect} WHERE is_active = 1 ORDER BY level, kind, book_no, book_id")).ToList();
        }

        /// <summary>Content.db CONTENT_READING_STORY에서 BookId에 속한 story 목록을 조회한다.</summary>
        public async Task<List<ReadingStory>> GetReadingStoriesAsync(int bookId)
        {
            // Only active stories of the book are returned, in story_no order; an unknown book
            // gives an empty list.
            using var conn = new SqliteConnection(ConnectionString);

            const string sql = """
            SELECT story_id   AS StoryId,
                   book_id    AS BookId,
                   story_no   AS StoryNo,
                   title      AS Title,
                   title_kor  AS TitleKor,
                   cover_url  AS CoverUrl,
                   unit_count AS UnitCount,
                   is_active  AS IsActive
            FROM CONTENT_READING_STORY
            WHERE book_id = @bookId AND is_active = 1
            ORDER BY story_no
            """;
            var rows = await conn.QueryAsync<ReadingStory>(sql, new { bookId });
            return rows.ToList();
        }
    }
}
