/*
 * Reads learning content from a SQLite database through Dapper: reading stories and units, writing
 * and listening course titles, grammar groups, items, answers and review items, next-unit
 * navigation, and syntax units, sentences and expected Korean answers. Each method that runs a
 * query creates its own SqliteConnection from ConnectionString, runs one or two parameterized
 * queries, maps columns to model properties through AS aliases, and disposes the connection when
 * it returns. Many queries drop inactive or soft-deleted rows with is_active = 1 or del_flag =
 * 'N'. Lookups that need two steps call another reader method for the first step, so each step
 * works on its own connection.
 */
using System.Data.Common;
using Dapper;
using Microsoft.Data.Sqlite;
using Selmelin.WPF.Common.Models.Content.Grammar;
using Selmelin.WPF.Common.Models.Content.Reading;
using Selmelin.WPF.Common.Models.Content.Syntax;

namespace Selmelin.Content;

/// <summary>
/// 콘텐츠 DB를 Dapper로 조회하는 클래스.
/// </summary>
public partial class ContentDbReader
{
    #region 독해(Reading)

    /// <summary>
    /// 독해 서적의 스토리 목록을 조회합니다. (CONTENT_READING_BOOK 연계 검증 포함)
    /// </summary>
    public async Task<List<ReadingStory>> GetReadingStoriesAllAsync()
    {
        // The connection is never opened explicitly; Dapper opens a closed connection for the
        // query and closes it again, and await using disposes it when the method ends.
        await using var conn = new SqliteConnection(ConnectionString);
        // The inner JOIN also drops stories whose book row is missing or inactive, even if the
        // story itself is active. Sorting by book and then story number keeps each book's stories
        // together in reading order.
        const string sql = @"SELECT s.story_id   AS StoryId,
       s.book_id    AS BookId,
       s.story_no   AS StoryNo,
       s.title      AS Title,
       s.title_kor  AS TitleKor,
       s.cover_url  AS CoverUrl,
       s.unit_count AS UnitCount,
       s.is_active  AS IsActive
FROM CONTENT_READING_STORY s
JOIN CONTENT_READING_BOOK b ON b.book_id = s.book_id
WHERE s.is_active = 1 AND b.is_active = 1
ORDER BY s.book_id, s.story_no";

        return (await conn.QueryAsync<ReadingStory>(sql)).ToList();
    }

    /// <summary>
    /// 특정 서적·회차의 독해 유닛을 조회합니다. (유닛ID를 알 수 없는 경우 책ID+회차로 조회)
    /// </summary>
    public async Task<ReadingUnit?> GetReadingUnitAsync(int bookId, int unitNo)
    {
        await using var conn = new SqliteConnection(ConnectionString);
        const string sql = @"SELECT unit_id FROM CONTENT_READING_UNIT WHERE book_id = @bookId AND unit_no = @unitNo AND is_active = 1";
        // Reading the result as int? turns "no matching unit" into null rather than 0. If several
        // active rows share the same book and unit number, the first one SQLite returns is used.
        var unitId = await conn.QueryFirstOrDefaultAsync<int?>(sql, new { bookId, unitNo });
        // The full unit is loaded by GetReadingUnitByIdAsync, which is given only the id and does
        // not use this connection. A missing unit id short-circuits to null, and that second call
        // is skipped.
        return unitId.HasValue ? await GetReadingUnitByIdAsync(unitId.Value) : null;
    }

    #endregion

    #region 문법(Grammar)

    /// <summary>
    /// Returns the title of one writing course, or null when no row has that id; there is no
    /// active-flag filter, so inactive courses are found too.
    /// </summary>
    public async Task<string?> GetWritingCourseNameAsync(int courseId)
    {
        await using var conn = new SqliteConnection(ConnectionString);
        const string sql = @"SELECT course_title
FROM CONTENT_WRITING_COURSE
WHERE course_id = @courseId";
        return await conn.QueryFirstOrDefaultAsync<string?>(sql, new { courseId });
    }

    /// <summary>
    /// Lists every listening course, active or not, ordered by id.
    /// </summary>
    public async Task<List<(int CourseId, string CourseTitle, int Grade, bool IsActive)>> GetListeningCoursesAsync()
    {
        await using var conn = new SqliteConnection(ConnectionString);
        const string sql = @"SELECT course_id, course_title, grade, is_active
FROM CONTENT_LISTENING_COURSE
ORDER BY course_id";
        var rows = await conn.QueryAsync<(int CourseId, string CourseTitle, int Grade, int IsActive)>(sql);
        // is_active is read as an integer and becomes true only when it equals exactly 1; for
        // example, 0 or 2 both map to false.
        return rows.Select(r => (r.CourseId, r.CourseTitle, r.Grade, r.IsActive == 1)).ToList();
    }

    /// <summary>
    /// Same lookup as the writing course title, against the listening course table; null means the
    /// id was not found.
    /// </summary>
    public async Task<string?> GetListeningCourseNameAsync(int courseId)
    {
        await using var conn = new SqliteConnection(ConnectionString);
        const string sql = @"SELECT course_title
FROM CONTENT_LISTENING_COURSE
WHERE course_id = @courseId";
        return await conn.QueryFirstOrDefaultAsync<string?>(sql, new { courseId });
    }

    /// <summary>
    /// Loads the grammar groups whose tag code is in the given list. A null or empty list returns
    /// an empty list at once, without opening a connection.
    /// </summary>
    public async Task<List<GrammarGroup>> GetGroupsByTagsAsync(List<string> tagCodes)
    {
        if (tagCodes is null || tagCodes.Count == 0)
            return new List<GrammarGroup>();

        await using var conn = new SqliteConnection(ConnectionString);
        // Dapper expands IN @tagCodes into one parameter per list element. There is no ORDER BY,
        // so callers cannot rely on the order of the groups.
        const string sql = @"SELECT group_no     AS GroupNo,
       tag_code     AS TagCode,
       c_num        AS CNum,
       total_count  AS TotalCount,
       description  AS Description
FROM CONTENT_GRAMMAR_GROUP
WHERE tag_code IN @tagCodes";
        return (await conn.QueryAsync<GrammarGroup>(sql, new { tagCodes })).ToList();
    }

    /// <summary>
    /// Returns every non-deleted grammar item in one group, with the full column set including
    /// question number, tags and registration data, in no guaranteed order.
    /// </summary>
    public async Task<List<GrammarItem>> GetItemsByGroupAsync(int groupNo)
    {
        await using var conn = new SqliteConnection(ConnectionString);
        const string sql = @"SELECT grammar_id  AS GrammarId,
       tag_code    AS TagCode,
       c_num       AS CNum,
       group_no    AS GroupNo,
       que_no      AS QueNo,
       direction   AS Direction,
       example     AS Example,
       choice_1    AS Choice1,
       choice_2    AS Choice2,
       choice_3    AS Choice3,
       choice_4    AS Choice4,
       choice_5    AS Choice5,
       tag_2       AS Tag2,
       tag_3       AS Tag3,
       tag_4       AS Tag4,
       tag_5       AS Tag5,
       comment_2   AS Comment2,
       comment_3   AS Comment3,
       comment_4   AS Comment4,
       comment_5   AS Comment5,
       answer      AS Answer,
       reg_date    AS RegDate,
       del_flag    AS DelFlag
FROM CONTENT_GRAMMAR_LIST
WHERE group_no = @groupNo
  AND del_flag = 'N'";
        return (await conn.QueryAsync<GrammarItem>(sql, new { groupNo })).ToList();
    }

    /// <summary>
    /// Returns the accepted answer texts stored for one grammar item; no rows gives an empty list.
    /// </summary>
    public async Task<List<GrammarAnswer>> GetAnswersByItemIdAsync(int grammarId)
    {
        await using var conn = new SqliteConnection(ConnectionString);
        const string sql = @"SELECT answer_id    AS AnswerId,
       grammar_id   AS GrammarId,
       answer_text  AS AnswerText
FROM CONTENT_GRAMMAR_ANSWER
WHERE grammar_id = @grammarId";
        return (await conn.QueryAsync<GrammarAnswer>(sql, new { grammarId })).ToList();
    }

    public async Task<List<GrammarAnswer>> GetAnswersByReviewItemIdAsync(int reviewId)
    {
        await using var conn = new SqliteConnection(ConnectionString);
        // review_id is aliased as GrammarId so review answers fill the same GrammarAnswer type as
        // regular item answers; the id then refers to a review item, not a grammar item.
        const string sql = @"SELECT answer_id    AS AnswerId,
       review_id    AS GrammarId,
       answer_text  AS AnswerText
FROM CONTENT_GRAMMAR_REVIEW_ANSWER
WHERE review_id = @reviewId";
        return (await conn.QueryAsync<GrammarAnswer>(sql, new { reviewId })).ToList();
    }

    /// <summary>
    /// Picks a random sample of non-deleted review items for one tag and difficulty.
    /// </summary>
    public async Task<List<GrammarReviewItem>> GetReviewItemsByTagAndDifficultyAsync(string tagCode, int difficulty, int count)
    {
        await using var conn = new SqliteConnection(ConnectionString);
        // ORDER BY RANDOM() with LIMIT @count gives a fresh random subset on each call; if fewer
        // rows match, all of them come back. For example, count = 5 with 3 matching rows returns
        // those 3 in shuffled order. In SQLite a negative LIMIT means no limit.
        const string sql = @"SELECT review_id   AS ReviewId,
       tag_code    AS TagCode,
       difficulty  AS Difficulty,
       c_num       AS CNum,
       direction   AS Direction,
       example     AS Example,
       choice_1    AS Choice1,
       choice_2    AS Choice2,
       choice_3    AS Choice3,
       choice_4    AS Choice4,
       choice_5    AS Choice5,
       comment_2   AS Comment2,
       comment_3   AS Comment3,
       comment_4   AS Comment4,
       comment_5   AS Comment5,
       answer      AS Answer
FROM CONTENT_GRAMMAR_REVIEW_LIST
WHERE tag_code  = @tagCode
  AND difficulty = @difficulty
  AND del_flag  = 'N'
ORDER BY RANDOM()
LIMIT @count";
        return (await conn.QueryAsync<GrammarReviewItem>(sql, new { tagCode, difficulty, count })).ToList();
    }

    /// <summary>
    /// grammarIds must not be null, because Count is read before any check; an empty list returns
    /// an empty result without querying.
    /// </summary>
    public async Task<List<GrammarItem>> GetItemsByIdsAsync(List<int> grammarIds)
    {
        if (grammarIds.Count == 0)
            return new List<GrammarItem>();

        await using var conn = new SqliteConnection(ConnectionString);
        // This column set is smaller than GetItemsByGroupAsync: que_no, tag_2 to tag_5, reg_date
        // and del_flag are not selected, so those properties keep their default values. Rows are
        // not returned in the order of the input ids, and a duplicated id still yields a single
        // row.
        const string sql = @"SELECT grammar_id  AS GrammarId,
       tag_code    AS TagCode,
       c_num       AS CNum,
       group_no    AS GroupNo,
       direction   AS Direction,
       example     AS Example,
       choice_1    AS Choice1,
       choice_2    AS Choice2,
       choice_3    AS Choice3,
       choice_4    AS Choice4,
       choice_5    AS Choice5,
       comment_2   AS Comment2,
       comment_3   AS Comment3,
       comment_4   AS Comment4,
       comment_5   AS Comment5,
       answer      AS Answer
FROM CONTENT_GRAMMAR_LIST
WHERE grammar_id IN @ids
  AND del_flag = 'N'";
        return (await conn.QueryAsync<GrammarItem>(sql, new { ids = grammarIds })).ToList();
    }

    #endregion

    #region 유닛 이동

    /// <summary>
    /// 현재 문법 유닛 다음 순서 유닛ID를 반환합니다. (없으면 null)
    /// </summary>
    public async Task<int?> GetNextUnitIdAsync(int currentUnitId)
    {
        await using var conn = new SqliteConnection(ConnectionString);
        // The current unit is read first to learn its course and order; an unknown id returns null
        // before the next-unit query runs.
        var current = await GetGrammarUnitByIdAsync(currentUnitId);
        if (current is null) return null;

        // Picks the unit with the smallest order_no greater than the current one in the same
        // course, so gaps are skipped. For example, with orders 1, 2 and 5, unit 2 leads to unit
        // 5, and unit 5 gives null as the last unit.
        const string sql = @"SELECT unit_id
FROM CONTENT_GRAMMAR_UNIT
WHERE course_id = @courseId
  AND order_no  > @orderNo
ORDER BY order_no ASC
LIMIT 1";
        return await conn.QueryFirstOrDefaultAsync<int?>(sql, new { courseId = current.CourseId, orderNo = current.OrderNo });
    }

    /// <summary>
    /// 다음 순서 구문 유닛ID — CONTENT_SYNTAX_UNIT은 unit_no 순번제.
    /// </summary>
    public async Task<int?> GetNextSyntaxUnitIdAsync(int currentUnitId)
    {
        await using var conn = new SqliteConnection(ConnectionString);
        // Same two-step lookup as GetNextUnitIdAsync, but it steps by unit_no within the course
        // rather than by order_no.
        var current = await GetSyntaxUnitByIdAsync(currentUnitId);
        if (current is null) return null;

        const string sql = @"SELECT unit_id
FROM CONTENT_SYNTAX_UNIT
WHERE course_id = @courseId
  AND unit_no   > @unitNo
ORDER BY unit_no ASC
LIMIT 1";
        return await conn.QueryFirstOrDefaultAsync<int?>(sql, new { courseId = current.CourseId, unitNo = current.UnitNo });
    }

    #endregion

    #region 구문학습(Syntax)

    /// <summary>
    /// 독해용 구문 문장 — 테이블 CONTENT_READING_SYNTAX_LIST. 스키마 방어 포함.
    /// </summary>
    public async Task<List<SyntaxSentence>> GetReadingSyntaxSentencesAsync(int unitId)
    {
        await using var conn = new SqliteConnection(ConnectionString);
        var hasMAsk = (await conn.QueryAsync<string>(
            "SELECT name FROM pragma_table_info('CONTENT_READING_SYNTAX_LIST')")).ToHashSet().Contains("m_ask");
        // When the column is missing, an empty string literal takes its place, so the query still
        // runs and MAsk is always a non-null string.
        var mAskExpr = hasMAsk ? "COALESCE(m_ask, '')" : "''";
        // Only the fixed expression chosen above is concatenated into the SQL; unitId stays a
        // bound parameter. This table has no tag column in the query, so TagCode is always an
        // empty string.
        var sql = @"SELECT sentence_id   AS SentenceId,
       unit_id       AS UnitId,
       usage_type    AS UsageType,
       que_no        AS QueNo,
       ''            AS TagCode,
       eng_text      AS EngText,
       eng_chunk     AS EngChunk,
       kor_text      AS KorText,
       kor_chunk     AS KorChunk,
       syntax_chunk  AS SyntaxChunk,
       COALESCE(sc_kind, '') AS ScKind,
       COALESCE(m_kind, '')  AS MKind,
       COALESCE(s_kind, '')  AS SKind,
       COALESCE(v_kind, '')  AS VKind,
       " + mAskExpr + @"                  AS MAsk,
       is_active     AS IsActive,
       created_dt    AS CreatedDt
FROM CONTENT_READING_SYNTAX_LIST
WHERE unit_id   = @unitId
  AND is_active = 1
ORDER BY que_no ASC";
        return (await conn.QueryAsync<SyntaxSentence>(sql, new { unitId })).ToList();
    }

    /// <summary>
    /// 구문 유닛 단건 조회 (CONTENT_SYNTAX_UNIT).
    /// </summary>
    public async Task<SyntaxUnit?> GetSyntaxUnitByIdAsync(int unitId)
    {
        await using var conn = new SqliteConnection(ConnectionString);
        const string sql = @"SELECT unit_id     AS UnitId,
       course_id   AS CourseId,
       unit_no     AS UnitNo,
       seq_no      AS SeqNo,
       unit_title  AS UnitTitle,
       unit_kind   AS UnitKind,
       COALESCE(tag_code, '') AS TagCode,
       description AS Description,
       COALESCE(teach_roles, '') AS TeachRoles,
       created_dt  AS CreatedDt
FROM CONTENT_SYNTAX_UNIT
WHERE unit_id = @unitId";
        // QuerySingleOrDefault returns null for no row but throws if more than one row has this
        // unit_id.
        return await conn.QuerySingleOrDefaultAsync<SyntaxUnit>(sql, new { unitId });
    }

    /// <summary>
    /// 특정 코스의 구문 유닛 목록 (순번 순) — 생성 패널 진행 표시용.
    /// </summary>
    public async Task<List<SyntaxUnit>> GetSyntaxUnitsOfCourseAsync(int courseId)
    {
        await using var conn = new SqliteConnection(ConnectionString);
        const string sql = @"SELECT unit_id     AS UnitId,
       course_id   AS CourseId,
       unit_no     AS UnitNo,
       seq_no      AS SeqNo,
       unit_title  AS UnitTitle,
       unit_kind   AS UnitKind,
       COALESCE(tag_code, '') AS TagCode,
       description AS Description,
       COALESCE(teach_roles, '') AS TeachRoles,
       created_dt  AS CreatedDt
FROM CONTENT_SYNTAX_UNIT
WHERE course_id = @courseId
ORDER BY unit_no ASC";
        // Ordering by unit_no matches the order GetNextSyntaxUnitIdAsync walks, so the list and
        // the next-unit navigation agree.
        return (await conn.QueryAsync<SyntaxUnit>(sql, new { courseId })).ToList();
    }

    /// <summary>
    /// 전체수업 순번(seq_no)으로 구문 유닛ID 조회 — 전체 순번 계산 후 실제 유닛 탐색용.
    /// </summary>
    public async Task<int?> GetSyntaxUnitIdOfSeqAsync(int seqNo)
    {
        await using var conn = new SqliteConnection(ConnectionString);
        // seq_no is a sequence across the whole course set rather than within one course. Without
        // ORDER BY, if several units shared a seq_no, whichever row SQLite returns first would
        // win; no match gives null.
        const string sql = @"SELECT unit_id
FROM CONTENT_SYNTAX_UNIT
WHERE seq_no = @seqNo";
        return await conn.QueryFirstOrDefaultAsync<int?>(sql, new { seqNo });
    }

    /// <summary>
    /// 수업용 구문 문장 조회 (usage_type='STUDY').
    /// </summary>
    public async Task<List<SyntaxSentence>> GetSyntaxStudySentencesAsync(int unitId)
    {
        await using var conn = new SqliteConnection(ConnectionString);
        // SyntaxOptionalColumnsAsync is given this connection and returns three SQL expressions.
        // They are placed into the SELECT as the MKind, SKind and VKind columns, which keeps one
        // query shape for different table schemas.
        var (mExpr, sExpr, vExpr) = await SyntaxOptionalColumnsAsync(conn);
        // Interpolation inserts only the three expressions returned above; unitId stays a bound
        // parameter. This query and the exam query differ only in the usage_type filter.
        var sql = $@"SELECT sentence_id   AS SentenceId,
       unit_id       AS UnitId,
       usage_type    AS UsageType,
       que_no        AS QueNo,
       COALESCE(tag_code, '') AS TagCode,
       eng_text      AS EngText,
       eng_chunk     AS EngChunk,
       kor_text      AS KorText,
       kor_chunk     AS KorChunk,
       syntax_chunk  AS SyntaxChunk,
       COALESCE(sc_kind, '') AS ScKind,
       {mExpr}                  AS MKind,
       {sExpr}                  AS SKind,
       {vExpr}                  AS VKind,
       is_active     AS IsActive,
       created_dt    AS CreatedDt
FROM CONTENT_SYNTAX_LIST
WHERE unit_id    = @unitId
  AND usage_type = 'STUDY'
  AND is_active  = 1
ORDER BY que_no ASC";
        return (await conn.QueryAsync<SyntaxSentence>(sql, new { unitId })).ToList();
    }

    /// <summary>
    /// 평가용 구문 문장 조회 (usage_type='EXAM').
    /// </summary>
    public async Task<List<SyntaxSentence>> GetSyntaxExamSentencesAsync(int unitId)
    {
        await using var conn = new SqliteConnection(ConnectionString);
        var (mExpr, sExpr, vExpr) = await SyntaxOptionalColumnsAsync(conn);
        // Identical to the study query apart from usage_type = 'EXAM', so a change to the column
        // list should be made in both.
        var sql = $@"SELECT sentence_id   AS SentenceId,
       unit_id       AS UnitId,
       usage_type    AS UsageType,
       que_no        AS QueNo,
       COALESCE(tag_code, '') AS TagCode,
       eng_text      AS EngText,
       eng_chunk     AS EngChunk,
       kor_text      AS KorText,
       kor_chunk     AS KorChunk,
       syntax_chunk  AS SyntaxChunk,
       COALESCE(sc_kind, '') AS ScKind,
       {mExpr}                  AS MKind,
       {sExpr}                  AS SKind,
       {vExpr}                  AS VKind,
       is_active     AS IsActive,
       created_dt    AS CreatedDt
FROM CONTENT_SYNTAX_LIST
WHERE unit_id    = @unitId
  AND usage_type = 'EXAM'
  AND is_active  = 1
ORDER BY que_no ASC";
        return (await conn.QueryAsync<SyntaxSentence>(sql, new { unitId })).ToList();
    }

    /// <summary>
    /// 구문 복습 문장 조회 (타입별)
    /// </summary>
    public async Task<List<SyntaxReviewSentence>> GetSyntaxReviewSentencesByTagAsync(string tagCode)
    {
        await using var conn = new SqliteConnection(ConnectionString);
        // Filters only by tag and active flag. Difficulty is selected but not filtered, and with
        // no ORDER BY the row order is whatever SQLite returns.
        const string sql = @"SELECT sentence_id   AS SentenceId,
       unit_id       AS UnitId,
       tag_code      AS TagCode,
       eng_text      AS EngText,
       eng_chunk     AS EngChunk,
       kor_text      AS KorText,
       kor_chunk     AS KorChunk,
       syntax_chunk  AS SyntaxChunk,
       difficulty    AS Difficulty,
       is_active     AS IsActive,
       created_dt    AS CreatedDt
FROM CONTENT_SYNTAX_REVIEW_LIST
WHERE tag_code  = @tagCode
  AND is_active = 1";
        return (await conn.QueryAsync<SyntaxReviewSentence>(sql, new { tagCode })).ToList();
    }

    /// <summary>
    /// 구문 조각별 예상답안 조회 (표준 테이블)
    /// </summary>
    public async Task<List<SyntaxKorAnswer>> GetSyntaxKorAnswersAsync(int sentenceId)
    {
        await using var conn = new SqliteConnection(ConnectionString);
        // Sorting by chunk_idx and then seq groups all expected inputs for one chunk together in
        // entry order, for example chunk 0 (seq 3, seq 7) and then chunk 1 (seq 2).
        const string sql = @"SELECT seq          AS Seq,
       sentence_id  AS SentenceId,
       chunk_idx    AS ChunkIdx,
       kor_input    AS KorInput,
       created_dt   AS CreatedDt
FROM CONTENT_SYNTAX_KOR_ANSWER
WHERE sentence_id = @sentenceId
ORDER BY chunk_idx, seq";
        return (await conn.QueryAsync<SyntaxKorAnswer>(sql, new { sentenceId })).ToList();
    }

    /// <summary>
    /// 구문 복습 조각별 예상답안 조회
    /// </summary>
    public async Task<List<SyntaxKorAnswer>> GetSyntaxReviewKorAnswersAsync(int sentenceId)
    {
        await using var conn = new SqliteConnection(ConnectionString);
        // Same shape and ordering as GetSyntaxKorAnswersAsync but read from the review answer
        // table, so sentenceId here refers to a review sentence.
        const string sql = @"SELECT seq          AS Seq,
       sentence_id  AS SentenceId,
       chunk_idx    AS ChunkIdx,
       kor_input    AS KorInput,
       created_dt   AS CreatedDt
FROM CONTENT_SYNTAX_REVIEW_ANSWER
WHERE sentence_id = @sentenceId
ORDER BY chunk_idx, seq";
        return (await conn.QueryAsync<SyntaxKorAnswer>(sql, new { sentenceId })).ToList();
    }

    #endregion
}
