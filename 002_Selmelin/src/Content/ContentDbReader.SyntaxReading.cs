/*
 * Reads course content from a SQLite database with Dapper and maps each result row onto a model
 * object through column aliases that match property names. It covers syntax sentences and helper
 * messages, Korean and English word lists, and reading units, words, quizzes, sentences, grammar
 * lines and grammar cards. Every method opens its own SqliteConnection from the shared
 * ConnectionString, runs one query and disposes the connection when it returns, so no connection
 * state carries over between calls. GetNextReadingUnitIdAsync is the only method that builds on
 * another method here: it looks up the current unit first and then queries for the next one.
 * Lookups by id lists let Dapper expand the list into an IN clause and skip the database when the
 * list is null or empty.
 */
using Dapper;
using Microsoft.Data.Sqlite;
using Selmelin.WPF.Common.Models.Content.Common;
using Selmelin.WPF.Common.Models.Content.Reading;
using Selmelin.WPF.Common.Models.Content.Syntax;
using Selmelin.WPF.Common.Models.Content.Word;

namespace Selmelin.Content;

public partial class ContentDbReader
{
    /// <summary>
    /// Loads syntax sentences for the given ids. Three of the selected expressions are decided at
    /// run time from the open connection. Ids with no matching row are left out of the result.
    /// There is no ORDER BY, so rows come back in whatever order SQLite produces, not in the order
    /// of sentenceIds, and is_active is not filtered.
    /// </summary>
    public async Task<List<SyntaxSentence>> GetSyntaxSentencesByIdsAsync(List<int> sentenceIds)
    {
        // A null or empty id list returns a new empty list without opening a connection or sending
        // a query.
        if (sentenceIds == null || sentenceIds.Count == 0)
            return [];

        await using var conn = new SqliteConnection(ConnectionString);
        // SyntaxOptionalColumnsAsync receives the connection and returns three SQL fragments.
        // These fill the MKind, SKind and VKind slots of the query, so the query can change with
        // what that helper finds on this connection.
        var (mKindCol, sKindCol, vKindCol) = await SyntaxOptionalColumnsAsync(conn);
        // This raw string is not interpolated, so {0}, {1} and {2} stay literal until
        // string.Format fills them. Any other brace added to this text would make string.Format
        // throw a FormatException. COALESCE turns NULL tag_code and sc_kind into empty strings, so
        // those properties are never null.
        const string sql = """
            SELECT sentence_id   AS SentenceId,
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
                   {0}                  AS MKind,
                   {1}                  AS SKind,
                   {2}                  AS VKind,
                   is_active     AS IsActive,
                   created_dt    AS CreatedDt
            FROM CONTENT_SYNTAX_LIST
            WHERE sentence_id IN @ids
            """;
        // The column fragments are spliced into the SQL text, while the id list still goes in as a
        // Dapper parameter.
        var sqlFormatted = string.Format(sql, mKindCol, sKindCol, vKindCol);
        // Dapper expands "IN @ids" into one parameter per list element. For example, ids [3, 7]
        // become IN (@ids1, @ids2). Duplicate ids do not duplicate rows, because IN only tests
        // membership.
        var result = await conn.QueryAsync<SyntaxSentence>(
            sqlFormatted,
            new { ids = sentenceIds });
        return result.ToList();
    }


    /// <summary>
    /// Same lookup shape as GetSyntaxSentencesByIdsAsync, but against the review table with a fixed
    /// column list that includes difficulty. Unlike the syntax query, a NULL tag_code is passed
    /// through as null. No activity filter or ordering is applied.
    /// </summary>
    public async Task<List<SyntaxReviewSentence>> GetSyntaxReviewSentencesByIdsAsync(List<int> sentenceIds)
    {
        if (sentenceIds == null || sentenceIds.Count == 0)
            return [];

        const string sql = """
                           SELECT sentence_id   AS SentenceId,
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
                           WHERE sentence_id IN @ids
                           """;

        await using var conn = new SqliteConnection(ConnectionString);
        var result = await conn.QueryAsync<SyntaxReviewSentence>(
            sql,
            new { ids = sentenceIds });
        return result.ToList();
    }

    /// <summary>
    /// Returns a course-wide helper message for a chunk code and message type, or null when none is
    /// active. Only rows with a NULL sentence_id qualify, so helpers tied to a specific sentence
    /// are never returned here. LIMIT 1 has no ORDER BY, so if several rows match, which one comes
    /// back is not defined. A null chunkCode or messageType never matches, because "= NULL" is
    /// never true in SQL.
    /// </summary>
    public async Task<SyntaxHelper?> GetSyntaxHelperAsync(int courseId, string chunkCode, string messageType)
    {
        const string sql = """
            SELECT helper_id      AS HelperId,
                   course_id      AS CourseId,
                   unit_id        AS UnitId,
                   sentence_id    AS SentenceId,
                   chunk_idx      AS ChunkIdx,
                   chunk_code     AS ChunkCode,
                   message_type   AS MessageType,
                   student_input  AS StudentInput,
                   message_text   AS MessageText,
                   is_active      AS IsActive,
                   created_dt     AS CreatedDt
            FROM CONTENT_SYNTAX_HELPER
            WHERE course_id    = @courseId
              AND sentence_id IS NULL
              AND chunk_code   = @chunkCode
              AND message_type = @messageType
              AND is_active    = 1
            LIMIT 1
            """;

        await using var conn = new SqliteConnection(ConnectionString);
        return await conn.QueryFirstOrDefaultAsync<SyntaxHelper>(
            sql,
            new { courseId, chunkCode, messageType });
    }

    /// <summary>
    /// Returns the whole Korean morph table. Rows are grouped by type, and within a type the
    /// longest words come first. For example, a three-character word sorts ahead of a two-character
    /// one, and seq breaks ties between equal lengths. LENGTH counts characters for text values,
    /// not bytes.
    /// </summary>
    public async Task<List<MorphEntry>> GetMorphDataAsync()
    {
        const string sql = """
            SELECT seq        AS Seq,
                   type       AS Type,
                   word       AS Word,
                   group_id   AS GroupId,
                   group_name AS GroupName
            FROM CONTENT_KOREAN_MORPH_DATA
            ORDER BY type, LENGTH(word) DESC, seq
            """;

        await using var conn = new SqliteConnection(ConnectionString);
        var result = await conn.QueryAsync<MorphEntry>(sql);
        return result.ToList();
    }

    /// <summary>
    /// Returns every Korean synonym row with its group id, unfiltered and unordered. Rows sharing a
    /// GroupId belong to one group.
    /// </summary>
    public async Task<List<KoreanMeaningSynEntry>> GetMeaningSynEntriesAsync()
    {
        const string sql = """
            SELECT group_id AS GroupId,
                   word     AS Word
            FROM CONTENT_KOREAN_MEANING_SYN
            """;

        await using var conn = new SqliteConnection(ConnectionString);
        var result = await conn.QueryAsync<KoreanMeaningSynEntry>(sql);
        return result.ToList();
    }

    /// <summary>
    /// English counterpart of GetMeaningSynEntriesAsync: every row from the English synonym table,
    /// unfiltered and unordered.
    /// </summary>
    public async Task<List<EnglishMeaningSynEntry>> GetEnglishMeaningSynEntriesAsync()
    {
        const string sql = """
            SELECT group_id AS GroupId,
                   word     AS Word
            FROM CONTENT_ENGLISH_MEANING_SYN
            """;

        await using var conn = new SqliteConnection(ConnectionString);
        var result = await conn.QueryAsync<EnglishMeaningSynEntry>(sql);
        return result.ToList();
    }

    /// <summary>
    /// Looks up one reading unit by id without checking is_active, so inactive units are found too.
    /// Returns null when no row matches. QuerySingleOrDefaultAsync throws if more than one row has
    /// this unit_id.
    /// </summary>
    public async Task<ReadingUnit?> GetReadingUnitByIdAsync(int unitId)
    {
        const string sql = """
            SELECT unit_id          AS UnitId,
                   book_id          AS BookId,
                   unit_no          AS UnitNo,
                   unit_title       AS UnitTitle,
                   pdf_url          AS PdfUrl,
                   image_url        AS ImageUrl,
                   audio_url        AS AudioUrl,
                   total_sentences  AS TotalSentences,
                   is_active        AS IsActive,
                   created_dt       AS CreatedDt,
                   story_id         AS StoryId,
                   story_unit_no    AS StoryUnitNo
            FROM CONTENT_READING_UNIT
            WHERE unit_id = @unitId
            """;

        await using var conn = new SqliteConnection(ConnectionString);
        return await conn.QuerySingleOrDefaultAsync<ReadingUnit>(sql, new { unitId });
    }

    /// <summary>스토리 ID로 해당 스토리의 유닛 목록을 조회합니다 (story_unit_no 순).</summary>
    public async Task<List<ReadingUnit>> GetReadingUnitsByStoryAsync(int storyId)
    {
        // Only the unit's own is_active is checked here. A unit whose book is inactive still
        // appears, unlike in GetReadingUnitsAllAsync. Rows come back in story_unit_no order.
        const string sql = """
            SELECT unit_id          AS UnitId,
                   book_id          AS BookId,
                   unit_no          AS UnitNo,
                   unit_title       AS UnitTitle,
                   pdf_url          AS PdfUrl,
                   image_url        AS ImageUrl,
                   audio_url        AS AudioUrl,
                   total_sentences  AS TotalSentences,
                   is_active        AS IsActive,
                   created_dt       AS CreatedDt,
                   story_id         AS StoryId,
                   story_unit_no    AS StoryUnitNo
            FROM CONTENT_READING_UNIT
            WHERE story_id = @storyId AND is_active = 1
            ORDER BY story_unit_no
            """;

        await using var conn = new SqliteConnection(ConnectionString);
        var result = await conn.QueryAsync<ReadingUnit>(sql, new { storyId });
        return result.ToList();
    }

    /// <summary>활성 교재의 모든 활성 유닛을 book_id, unit_no 순서로 반환한다.</summary>
    public async Task<List<ReadingUnit>> GetReadingUnitsAllAsync()
    {
        // The inner join drops units whose book_id has no matching book row, as well as units
        // whose book is inactive.
        const string sql = """
            SELECT u.unit_id          AS UnitId,
                   u.book_id          AS BookId,
                   u.unit_no          AS UnitNo,
                   u.unit_title       AS UnitTitle,
                   u.pdf_url          AS PdfUrl,
                   u.image_url        AS ImageUrl,
                   u.audio_url        AS AudioUrl,
                   u.total_sentences  AS TotalSentences,
                   u.is_active        AS IsActive,
                   u.created_dt       AS CreatedDt,
                   u.story_id         AS StoryId,
                   u.story_unit_no    AS StoryUnitNo
            FROM CONTENT_READING_UNIT u
            JOIN CONTENT_READING_BOOK b ON b.book_id = u.book_id
            WHERE u.is_active = 1 AND b.is_active = 1
            ORDER BY u.book_id, u.unit_no
            """;

        await using var conn = new SqliteConnection(ConnectionString);
        var result = await conn.QueryAsync<ReadingUnit>(sql);
        return result.ToList();
    }

    /// <summary>
    /// Finds the next active unit in the same book by unit_no and returns its id, or null. Example:
    /// the current unit has unit_no 3 and the book has active units 4 and 6, so the id of unit 4 is
    /// returned; if unit 4 is inactive, unit 6's id comes back instead. The current unit itself may
    /// be inactive, because the first lookup does not filter on is_active.
    /// </summary>
    public async Task<int?> GetNextReadingUnitIdAsync(int currentUnitId)
    {
        // The book and position come from a separate query on its own connection before the second
        // connection is opened.
        var unit = await GetReadingUnitByIdAsync(currentUnitId);
        // An unknown currentUnitId yields null without running the second query.
        if (unit == null) return null;

        const string sql = """
            SELECT unit_id
            FROM CONTENT_READING_UNIT
            WHERE book_id   = @bookId
              AND unit_no   > @unitNo
              AND is_active = 1
            ORDER BY unit_no ASC
            LIMIT 1
            """;

        await using var conn = new SqliteConnection(ConnectionString);
        // Using int? lets an empty result come back as null rather than 0.
        return await conn.QueryFirstOrDefaultAsync<int?>(sql,
            new { bookId = unit.BookId, unitNo = unit.UnitNo });
    }

    /// <summary>
    /// Looks up words by id across all units, with no activity filter or ordering. This query
    /// selects fewer columns than GetReadingWordsByUnitAsync. SentenceId, WordIndex, WordType and
    /// Decomp are not read, so on these items those properties keep whatever default the model
    /// gives them.
    /// </summary>
    public async Task<List<ReadingWordItem>> GetReadingWordsByIdsAsync(List<int> wordIds)
    {
        if (wordIds == null || wordIds.Count == 0)
            return [];

        const string sql = """
            SELECT word_id    AS WordId,
                   unit_id    AS UnitId,
                   word_no    AS WordNo,
                   word       AS Word,
                   meaning    AS Meaning,
                   pos        AS Pos,
                   audio_url  AS AudioUrl,
                   is_active  AS IsActive,
                   created_dt AS CreatedDt
            FROM CONTENT_READING_WORD_LIST
            WHERE word_id IN @ids
            """;

        await using var conn = new SqliteConnection(ConnectionString);
        var result = await conn.QueryAsync<ReadingWordItem>(
            sql,
            new { ids = wordIds });
        return result.ToList();
    }

    /// <summary>
    /// Returns the active quizzes of one unit in question-number order. An empty list means the
    /// unit has no active quiz.
    /// </summary>
    public async Task<List<ReadingQuiz>> GetReadingQuizzesByUnitAsync(int unitId)
    {
        const string sql = """
            SELECT quiz_id   AS QuizId,
                   unit_id   AS UnitId,
                   que_no    AS QueNo,
                   quiz_type AS QuizType,
                   question  AS Question,
                   choice_1  AS Choice1,
                   choice_2  AS Choice2,
                   choice_3  AS Choice3,
                   choice_4  AS Choice4,
                   answer    AS Answer
            FROM CONTENT_READING_QUIZ_LIST
            WHERE unit_id   = @unitId
              AND is_active = 1
            ORDER BY que_no ASC
            """;

        await using var conn = new SqliteConnection(ConnectionString);
        var result = await conn.QueryAsync<ReadingQuiz>(sql, new { unitId });
        return result.ToList();
    }

    /// <summary>
    /// Quiz lookup by id list. Inactive quizzes are included, and the result order is not tied to
    /// the order of quizIds.
    /// </summary>
    public async Task<List<ReadingQuiz>> GetReadingQuizzesByIdsAsync(List<int> quizIds)
    {
        if (quizIds == null || quizIds.Count == 0)
            return [];

        const string sql = """
            SELECT quiz_id   AS QuizId,
                   unit_id   AS UnitId,
                   que_no    AS QueNo,
                   quiz_type AS QuizType,
                   question  AS Question,
                   choice_1  AS Choice1,
                   choice_2  AS Choice2,
                   choice_3  AS Choice3,
                   choice_4  AS Choice4,
                   answer    AS Answer
            FROM CONTENT_READING_QUIZ_LIST
            WHERE quiz_id IN @ids
            """;

        await using var conn = new SqliteConnection(ConnectionString);
        var result = await conn.QueryAsync<ReadingQuiz>(
            sql,
            new { ids = quizIds });
        return result.ToList();
    }

    /// <summary>
    /// Returns a unit's active words ordered by word_no, including the sentence link, word index,
    /// type and decomposition columns that the by-id lookup leaves out.
    /// </summary>
    public async Task<List<ReadingWordItem>> GetReadingWordsByUnitAsync(int unitId)
    {
        const string sql = """
            SELECT word_id     AS WordId,
                   unit_id     AS UnitId,
                   word_no     AS WordNo,
                   word        AS Word,
                   meaning     AS Meaning,
                   pos         AS Pos,
                   sentence_id AS SentenceId,
                   word_index  AS WordIndex,
                   word_type   AS WordType,
                   decomp      AS Decomp,
                   audio_url   AS AudioUrl,
                   is_active   AS IsActive,
                   created_dt  AS CreatedDt
            FROM CONTENT_READING_WORD_LIST
            WHERE unit_id    = @unitId
              AND is_active  = 1
            ORDER BY word_no ASC
            """;

        await using var conn = new SqliteConnection(ConnectionString);
        var result = await conn.QueryAsync<ReadingWordItem>(sql, new { unitId });
        return result.ToList();
    }

    /// <summary>
    /// Returns the active wrong-answer meanings for one word, ordered by w_num. The match is exact
    /// text equality, so under SQLite's default binary collation it is case-sensitive.
    /// </summary>
    public async Task<List<WordWrongChoice>> GetWordWrongChoicesAsync(string word)
    {
        const string sql = """
            SELECT wrong_id       AS WrongId,
                   word           AS Word,
                   w_num          AS WNum,
                   wrong_meaning  AS WrongMeaning,
                   is_active      AS IsActive,
                   created_dt     AS CreatedDt
            FROM CONTENT_WORD_WRONG_LIST
            WHERE word      = @word
              AND is_active = 1
            ORDER BY w_num ASC
            """;

        await using var conn = new SqliteConnection(ConnectionString);
        var result = await conn.QueryAsync<WordWrongChoice>(sql, new { word });
        return result.ToList();
    }

    /// <summary>
    /// Returns a unit's active sentences in que_no order, with their audio start and end values and
    /// word_plus.
    /// </summary>
    public async Task<List<ReadingSentence>> GetReadingSentencesByUnitAsync(int unitId)
    {
        const string sql = """
            SELECT sentence_id   AS SentenceId,
                   unit_id       AS UnitId,
                   que_no        AS QueNo,
                   eng_text      AS EngText,
                   eng_chunk     AS EngChunk,
                   kor_text      AS KorText,
                   kor_chunk     AS KorChunk,
                   syntax_chunk  AS SyntaxChunk,
                   audio_start   AS AudioStart,
                   audio_end     AS AudioEnd,
                   word_plus     AS WordPlus,
                   is_active     AS IsActive,
                   created_dt    AS CreatedDt
            FROM CONTENT_READING_SENTENCE_LIST
            WHERE unit_id    = @unitId
              AND is_active  = 1
            ORDER BY que_no ASC
            """;

        await using var conn = new SqliteConnection(ConnectionString);
        var result = await conn.QueryAsync<ReadingSentence>(sql, new { unitId });
        return result.ToList();
    }

    /// <summary>
    /// Same column set as GetReadingSentencesByUnitAsync, selected by id instead of unit. Inactive
    /// sentences are included, and no ordering is applied.
    /// </summary>
    public async Task<List<ReadingSentence>> GetReadingSentencesByIdsAsync(List<int> sentenceIds)
    {
        if (sentenceIds == null || sentenceIds.Count == 0)
            return [];

        const string sql = """
            SELECT sentence_id   AS SentenceId,
                   unit_id       AS UnitId,
                   que_no        AS QueNo,
                   eng_text      AS EngText,
                   eng_chunk     AS EngChunk,
                   kor_text      AS KorText,
                   kor_chunk     AS KorChunk,
                   syntax_chunk  AS SyntaxChunk,
                   audio_start   AS AudioStart,
                   audio_end     AS AudioEnd,
                   word_plus     AS WordPlus,
                   is_active     AS IsActive,
                   created_dt    AS CreatedDt
            FROM CONTENT_READING_SENTENCE_LIST
            WHERE sentence_id IN @ids
            """;

        await using var conn = new SqliteConnection(ConnectionString);
        var result = await conn.QueryAsync<ReadingSentence>(
            sql,
            new { ids = sentenceIds });
        return result.ToList();
    }

    /// <summary>
    /// Returns the active grammar explanation lines of a unit in line_no order, each with its line
    /// type and content.
    /// </summary>
    public async Task<List<ReadingGrammarExpl>> GetReadingGrammarExplAsync(int unitId)
    {
        const string sql = """
            SELECT grammar_id  AS GrammarId,
                   unit_id     AS UnitId,
                   line_no     AS LineNo,
                   line_type   AS LineType,
                   content     AS Content,
                   is_active   AS IsActive,
                   created_dt  AS CreatedDt
            FROM CONTENT_READING_GRAMMAR_LIST
            WHERE unit_id    = @unitId
              AND is_active  = 1
            ORDER BY line_no ASC
            """;

        await using var conn = new SqliteConnection(ConnectionString);
        var result = await conn.QueryAsync<ReadingGrammarExpl>(sql, new { unitId });
        return result.ToList();
    }

    /// <summary>
    /// Finds a helper message for one exact case: a book, a sentence, a chunk index and the
    /// student's input text all have to match. The input is compared as exact text. With no active
    /// match the result is null. If several rows match, LIMIT 1 without ORDER BY returns an
    /// unspecified one.
    /// </summary>
    public async Task<ReadingSyntaxHelper?> GetReadingHelperByCaseAsync(int bookId, int sentenceId, int chunkIdx, string studentInput)
    {
        const string sql = """
            SELECT helper_id      AS HelperId,
                   book_id        AS BookId,
                   sentence_id    AS SentenceId,
                   chunk_idx      AS ChunkIdx,
                   chunk_code     AS ChunkCode,
                   student_input  AS StudentInput,
                   message        AS Message,
                   is_active      AS IsActive,
                   created_dt     AS CreatedDt
            FROM CONTENT_READING_SYNTAX_HELPER
            WHERE book_id       = @bookId
              AND sentence_id   = @sentenceId
              AND chunk_idx     = @chunkIdx
              AND student_input = @studentInput
              AND is_active     = 1
            LIMIT 1
            """;

        await using var conn = new SqliteConnection(ConnectionString);
        return await conn.QueryFirstOrDefaultAsync<ReadingSyntaxHelper>(
            sql,
            new { bookId, sentenceId, chunkIdx, studentInput });
    }

    /// <summary>
    /// Finds a book-level helper for a chunk code: only rows with a NULL sentence_id qualify, the
    /// counterpart of the sentence-specific match in GetReadingHelperByCaseAsync. Returns null when
    /// no active default exists.
    /// </summary>
    public async Task<ReadingSyntaxHelper?> GetReadingHelperByDefaultAsync(int bookId, string chunkCode)
    {
        const string sql = """
            SELECT helper_id      AS HelperId,
                   book_id        AS BookId,
                   sentence_id    AS SentenceId,
                   chunk_idx      AS ChunkIdx,
                   chunk_code     AS ChunkCode,
                   student_input  AS StudentInput,
                   message        AS Message,
                   is_active      AS IsActive,
                   created_dt     AS CreatedDt
            FROM CONTENT_READING_SYNTAX_HELPER
            WHERE book_id      = @bookId
              AND sentence_id IS NULL
              AND chunk_code   = @chunkCode
              AND is_active    = 1
            LIMIT 1
            """;

        await using var conn = new SqliteConnection(ConnectionString);
        return await conn.QueryFirstOrDefaultAsync<ReadingSyntaxHelper>(
            sql,
            new { bookId, chunkCode });
    }

    /// <summary>
    /// Returns one active grammar card for the unit, or null. Word timings, blank indices and blank
    /// choices are mapped as raw text: blank_word_indices is aliased to BlankWordIndicesJson so it
    /// lands on the JSON-text property. If a unit has several active cards, LIMIT 1 without ORDER
    /// BY picks an unspecified one.
    /// </summary>
    public async Task<ReadingGrammarCard?> GetReadingGrammarCardAsync(int unitId)
    {
        const string sql = """
            SELECT card_id              AS CardId,
                   unit_id              AS UnitId,
                   card_text            AS CardText,
                   audio_url            AS AudioUrl,
                   word_timing_json     AS WordTimingJson,
                   blank_word_indices   AS BlankWordIndicesJson,
                   blank_choices_json   AS BlankChoicesJson,
                   is_active            AS IsActive,
                   created_dt           AS CreatedDt
            FROM CONTENT_READING_GRAMMAR_CARD
            WHERE unit_id   = @unitId
              AND is_active = 1
            LIMIT 1
            """;

        await using var conn = new SqliteConnection(ConnectionString);
        return await conn.QueryFirstOrDefaultAsync<ReadingGrammarCard>(sql, new { unitId });
    }
}
