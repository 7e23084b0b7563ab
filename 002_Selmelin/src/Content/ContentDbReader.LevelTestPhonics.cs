/*
 * Reads course content from a SQLite database through Dapper, covering writing comments, pattern
 * speaking, listening, level test and phonics, and maps snake_case columns onto model properties
 * with SQL aliases. Each method opens its own connection, runs its query and disposes the
 * connection before it returns. Calls therefore share no state and can be made in any order. The
 * level test word and grammar batch loaders run a second query on the same connection to attach
 * allowed meanings or answers to each item, while the by-ID loaders return only the base rows.
 * Most list-taking methods return an empty list without a query when there is nothing to look up,
 * and only the phonics game loader catches errors.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Microsoft.Data.Sqlite;
using Selmelin.WPF.Common.Models.Content.LevelTest;
using Selmelin.WPF.Common.Models.Content.Listening;
using Selmelin.WPF.Common.Models.Content.Phonics;
using Selmelin.WPF.Common.Models.Content.Writing;

namespace Selmelin.Content
{
    /// <summary>
    /// ContentDb 읽기 전용 — Dapper 기반.
    /// 모든 쿼리 결과는 <see cref="Selmelin.WPF.Common.Models.Content"/> 모델로 반환
    /// </summary>
    public partial class ContentDbReader
    {
        #region 작문 — 코멘트 마스터 / 패턴 스피킹

        /// <summary>
        /// 세션에 등장하는 코멘트 코드들을 한 번에 조회 — 시작 시 prefetch 용
        /// (발화 중 DB 조회 0). 누락된 코드는 결과에서 빠짐.
        /// </summary>
        public async Task<List<WritingCommentMaster>> GetWritingCommentMastersByCodesAsync(
            List<string> commentCodes)
        {
            // A null or empty code list returns a fresh empty list before any connection is
            // created, so callers can pass the collected codes unchecked.
            if (commentCodes == null || commentCodes.Count == 0)
                return new List<WritingCommentMaster>();

            using var conn = new SqliteConnection(ConnectionString);
            // Dapper expands the list bound to @codes into one parameter per element. Duplicate
            // codes still match a row only once, and codes with no row simply produce no entry, so
            // the result can be shorter than the input.
            var rows = await conn.QueryAsync<WritingCommentMaster>(@"
SELECT comment_code   AS CommentCode,
       comment_text   AS CommentText,
       mp3_file_name  AS Mp3FileName
FROM CONTENT_WRITING_COMMENT_LIST
WHERE comment_code IN @codes",
                new { codes = commentCodes });
            return rows.ToList();
        }

        /// <summary>코멘트 코드 하나로 코멘트 마스터 조회. 없으면 null.</summary>
        public async Task<WritingCommentMaster?> GetWritingCommentMasterAsync(string commentCode)
        {
            using var conn = new SqliteConnection(ConnectionString);
            // QuerySingleOrDefault returns null when no row matches but throws if comment_code
            // matches more than one row, so this relies on codes being unique in the table.
            return await conn.QuerySingleOrDefaultAsync<WritingCommentMaster>(@"
SELECT comment_code   AS CommentCode,
       comment_text   AS CommentText,
       mp3_file_name  AS Mp3FileName
FROM CONTENT_WRITING_COMMENT_LIST
WHERE comment_code = @commentCode",
                new { commentCode });
        }

        /// <summary>
        /// 유닛별 패턴 스피킹 문장 조회 — 활성 문장만, sentence_no 순.
        /// </summary>
        public async Task<List<WritingPatternSpeaking>> GetWritingPatternSpeakingByUnitAsync(int unitId)
        {
            using var conn = new SqliteConnection(ConnectionString);
            // Inactive sentences are filtered out in SQL, so the returned list is ordered by
            // sentence_no but may have gaps in the numbering.
            var rows = await conn.QueryAsync<WritingPatternSpeaking>(@"
SELECT pattern_id      AS PatternId,
       course_id       AS CourseId,
       unit_id         AS UnitId,
       sentence_no     AS SentenceNo,
       sentence_en     AS SentenceEn,
       sentence_ko     AS SentenceKo,
       audio_clip_url  AS AudioClipUrl,
       is_active       AS IsActive
FROM CONTENT_WRITING_PATTERN_SPEAKING_LIST
WHERE unit_id   = @unitId
  AND is_active = 1
ORDER BY sentence_no ASC",
                new { unitId });
            return rows.ToList();
        }

        #endregion

        #region Listening

        public async Task<ListeningUnit?> GetListeningUnitByIdAsync(int unitId)
        {
            using var conn = new SqliteConnection(ConnectionString);
            // The is_active filter makes an inactive unit indistinguishable from a missing one,
            // and both return null.
            return await conn.QuerySingleOrDefaultAsync<ListeningUnit>(@"
SELECT unit_id     AS UnitId,
       course_id   AS CourseId,
       unit_no     AS UnitNo,
       unit_title  AS UnitTitle,
       description AS Description,
       is_active   AS IsActive,
       created_dt  AS CreatedDt
FROM CONTENT_LISTENING_UNIT
WHERE unit_id   = @unitId
  AND is_active = 1",
                new { unitId });
        }

        /// <summary>
        /// 문항 ID 목록으로 리스닝 문항 조회 — 0 이하 ID 제외, 중복 제거.
        /// </summary>
        public async Task<List<ListeningQuestion>> GetListeningQuestionsByIdsAsync(
            IEnumerable<long> questionIds)
        {
            // questionIds must not be null, because Where throws on a null source. Non-positive
            // IDs are dropped and duplicates removed before the query, so input such as [5, 0, 5,
            // -1] queries only [5].
            var ids = questionIds.Where(id => id > 0).Distinct().ToList();
            // If filtering leaves nothing, this returns early rather than sending an empty IN
            // list.
            if (ids.Count == 0) return new List<ListeningQuestion>();

            using var conn = new SqliteConnection(ConnectionString);
            var rows = await conn.QueryAsync<ListeningQuestion>(@"
SELECT question_id AS QuestionId,
       exam_id     AS ExamId,
       que_no      AS QueNo,
       direction   AS Direction,
       answer_no   AS AnswerNo
FROM CONTENT_MOCKTEST_QUESTION
WHERE question_id IN @ids",
                new { ids });
            return rows.ToList();
        }

        #endregion

        #region LevelTest

        /// <summary>특정 레벨 (+ 배치) 단어 문제 조회 (기본 액세스 경로)</summary>
        public async Task<List<LevelTestWordItem>> GetLevelTestWordsByLevelAndBatchAsync(
            int level, int batchNo)
        {
            using var conn = new SqliteConnection(ConnectionString);
            // The items come back in word_id order with AllowedMeanings not yet set, and the loop
            // below fills them in.
            var words = (await conn.QueryAsync<LevelTestWordItem>(@"
SELECT word_id         AS WordId,
       level           AS Level,
       word            AS Word,
       primary_meaning AS PrimaryMeaning
FROM CONTENT_LEVELTEST_WORD
WHERE level    = @level
  AND batch_no = @batchNo
ORDER BY word_id ASC",
                new { level, batchNo })).ToList();

            // With no words for this level and batch, the meaning query is skipped and the empty
            // list is returned as is.
            if (words.Count == 0) return words;

            var ids = words.Select(w => w.WordId).ToList();
            // Dapper maps value tuples by column position, not by name, so word_id must stay first
            // and meaning second in this SELECT.
            var rows = await conn.QueryAsync<(int WordId, string Meaning)>(@"
SELECT word_id AS WordId,
       meaning AS Meaning
FROM CONTENT_LEVELTEST_WORD_MEANING
WHERE word_id IN @ids",
                new { ids });

            // Groups meaning rows per word. For example, rows (10,"a"), (10,"b") and (12,"c") give
            // 10 → [a,b] and 12 → [c].
            var map = rows
                .GroupBy(m => m.WordId)
                .ToDictionary(
                    g => g.Key,
                    g => g.Select(m => m.Meaning).ToList());

            foreach (var word in words)
            {
                // A word with no meaning rows gets a new empty list, so after this loop
                // AllowedMeanings is never null. In the example above, word 11 gets [].
                word.AllowedMeanings = map.TryGetValue(word.WordId, out var meanings)
                    ? meanings
                    : new List<string>();
            }

            return words;
        }

        /// <summary>특정 레벨 (+ 배치) 문법 문제 조회</summary>
        public async Task<List<LevelTestGrammarItem>> GetLevelTestGrammarByLevelAndBatchAsync(
            int level, int batchNo)
        {
            using var conn = new SqliteConnection(ConnectionString);
            // Items are ordered by question_no within the level and batch, and AllowedAnswers is
            // filled by the second query below.
            var rows = (await conn.QueryAsync<LevelTestGrammarItem>(@"
SELECT grammar_id     AS GrammarId,
       level          AS Level,
       batch_no       AS BatchNo,
       question_no    AS QuestionNo,
       question_type  AS QuestionType,
       direction      AS Direction,
       question_text  AS QuestionText,
       primary_answer AS PrimaryAnswer
FROM CONTENT_LEVELTEST_GRAMMAR
WHERE level    = @level
  AND batch_no = @batchNo
ORDER BY question_no ASC",
                new { level, batchNo })).ToList();

            // An empty batch returns before the answer query runs.
            if (rows.Count == 0) return rows;

            var ids = rows.Select(r => r.GrammarId).ToList();
            // Tuple mapping is positional here too, so grammar_id must precede answer in the
            // column list.
            var answers = await conn.QueryAsync<(int GrammarId, string Answer)>(@"
SELECT grammar_id AS GrammarId,
       answer     AS Answer
FROM CONTENT_LEVELTEST_GRAMMAR_ANSWER
WHERE grammar_id IN @ids",
                new { ids });

            var map = answers
                .GroupBy(a => a.GrammarId)
                .ToDictionary(
                    g => g.Key,
                    g => g.Select(a => a.Answer).ToList());

            foreach (var item in rows)
            {
                // Items without answer rows receive an empty list rather than null, matching the
                // word loader's behaviour.
                item.AllowedAnswers = map.TryGetValue(item.GrammarId, out var allowed)
                    ? allowed
                    : new List<string>();
            }

            return rows;
        }

        /// <summary>
        /// 독해 문항 조회 — level 기준 상위 priority 순 (기본 5문제)
        /// </summary>
        public async Task<List<LevelTestReadingItem>> GetLevelTestReadingByLevelAsync(
            int level, int count = 5)
        {
            using var conn = new SqliteConnection(ConnectionString);
            // Lower priority values come first, and reading_id breaks ties so the same rows are
            // chosen on every call. A count of 0 returns nothing, and SQLite treats a negative
            // LIMIT as no limit.
            var rows = await conn.QueryAsync<LevelTestReadingItem>(@"
SELECT reading_id          AS ReadingId,
       level               AS Level,
       priority            AS Priority,
       sentence            AS Sentence,
       primary_translation AS PrimaryTranslation
FROM CONTENT_LEVELTEST_READING
WHERE level = @level
ORDER BY priority ASC, reading_id ASC
LIMIT @count",
                new { level, count });
            return rows.ToList();
        }

        /// <summary>특정 단어 ID 목록으로 문제 조회 (틀린 문제 다시풀기)</summary>
        public async Task<List<LevelTestWordItem>> GetLevelTestWordsByIdsAsync(
            List<int> wordIds)
        {
            // Null or empty input returns an empty list without opening a connection.
            if (wordIds == null || wordIds.Count == 0)
                return new List<LevelTestWordItem>();

            using var conn = new SqliteConnection(ConnectionString);
            // No ORDER BY is applied, so rows come back in SQLite's order rather than the order of
            // wordIds. Duplicate IDs yield one row each, and AllowedMeanings is not populated by
            // this method.
            var rows = await conn.QueryAsync<LevelTestWordItem>(@"
SELECT word_id         AS WordId,
       level           AS Level,
       word            AS Word,
       primary_meaning AS PrimaryMeaning
FROM CONTENT_LEVELTEST_WORD
WHERE word_id IN @ids",
                new { ids = wordIds });
            return rows.ToList();
        }

        /// <summary>특정 문법 ID 목록으로 문제 조회 (틀린 문제 다시풀기)</summary>
        public async Task<List<LevelTestGrammarItem>> GetLevelTestGrammarByIdsAsync(
            List<int> grammarIds)
        {
            if (grammarIds == null || grammarIds.Count == 0)
                return new List<LevelTestGrammarItem>();

            using var conn = new SqliteConnection(ConnectionString);
            // As with the word lookup, the order is not tied to grammarIds and AllowedAnswers is
            // not filled here. The column list matches the batch loader so both produce the same
            // fields.
            var rows = await conn.QueryAsync<LevelTestGrammarItem>(@"
SELECT grammar_id     AS GrammarId,
       level          AS Level,
       batch_no       AS BatchNo,
       question_no    AS QuestionNo,
       question_type  AS QuestionType,
       direction      AS Direction,
       question_text  AS QuestionText,
       primary_answer AS PrimaryAnswer
FROM CONTENT_LEVELTEST_GRAMMAR
WHERE grammar_id IN @ids",
                new { ids = grammarIds });
            return rows.ToList();
        }

        /// <summary>특정 독해 ID 목록으로 문제 조회 (틀린 문제 다시풀기)</summary>
        public async Task<List<LevelTestReadingItem>> GetLevelTestReadingByIdsAsync(
            List<int> readingIds)
        {
            if (readingIds == null || readingIds.Count == 0)
                return new List<LevelTestReadingItem>();

            using var conn = new SqliteConnection(ConnectionString);
            // Rows come back unordered by input and each matching reading_id appears once,
            // whatever the duplicates in readingIds.
            var rows = await conn.QueryAsync<LevelTestReadingItem>(@"
SELECT reading_id          AS ReadingId,
       level               AS Level,
       priority            AS Priority,
       sentence            AS Sentence,
       primary_translation AS PrimaryTranslation
FROM CONTENT_LEVELTEST_READING
WHERE reading_id IN @ids",
                new { ids = readingIds });
            return rows.ToList();
        }

        #endregion

        #region Phonics

        public async Task<List<PhonicsCourse>> GetPhonicsCoursesAsync()
        {
            using var conn = new SqliteConnection(ConnectionString);
            // Only active courses are returned, in book_order sequence. No parameters are bound
            // because the query takes none.
            var rows = await conn.QueryAsync<PhonicsCourse>(@"
SELECT course_id    AS CourseId,
       course_title AS CourseTitle,
       level        AS Level,
       book_order   AS BookOrder,
       total_units  AS TotalUnits
FROM CONTENT_PHONICS_COURSE
WHERE is_active = 1
ORDER BY book_order ASC");
            return rows.ToList();
        }

        public async Task<List<PhonicsUnit>> GetPhonicsUnitsByCourseAsync(long courseId)
        {
            using var conn = new SqliteConnection(ConnectionString);
            // Inactive units are excluded and the rest are ordered by unit_no within the course.
            var rows = await conn.QueryAsync<PhonicsUnit>(@"
SELECT unit_id    AS UnitId,
       course_id  AS CourseId,
       unit_no    AS UnitNo,
       unit_title AS UnitTitle,
       unit_type  AS UnitType,
       page       AS Page
FROM CONTENT_PHONICS_UNIT
WHERE course_id = @courseId
  AND is_active = 1
ORDER BY unit_no ASC",
                new { courseId });
            return rows.ToList();
        }

        public async Task<PhonicsUnit?> GetPhonicsUnitAsync(long unitId)
        {
            using var conn = new SqliteConnection(ConnectionString);
            // Unlike the course listing, there is no is_active filter here, so an inactive unit is
            // still returned by ID. QueryFirstOrDefault returns the first row or null and does not
            // throw on extra rows.
            return await conn.QueryFirstOrDefaultAsync<PhonicsUnit>(@"
SELECT unit_id    AS UnitId,
       course_id  AS CourseId,
       unit_no    AS UnitNo,
       unit_title AS UnitTitle,
       unit_type  AS UnitType,
       page       AS Page
FROM CONTENT_PHONICS_UNIT
WHERE unit_id = @unitId",
                new { unitId });
        }

        public async Task<List<PhonicsStep>> GetPhonicsStepsByUnitAsync(long unitId)
        {
            using var conn = new SqliteConnection(ConnectionString);
            // Every step of the unit is returned regardless of any active flag, ordered by
            // step_no, which fixes the sequence the steps are read in.
            var rows = await conn.QueryAsync<PhonicsStep>(@"
SELECT step_id    AS StepId,
       unit_id    AS UnitId,
       step_no    AS StepNo,
       page       AS Page,
       study_type AS StudyType,
       direction  AS Direction,
       val        AS Val,
       example    AS Example,
       is_book    AS IsBook,
       unit_end   AS UnitEnd
FROM CONTENT_PHONICS_STEP
WHERE unit_id = @unitId
ORDER BY step_no ASC",
                new { unitId });
            return rows.ToList();
        }

        public async Task<List<PhonicsData>> GetPhonicsDataByStepAsync(long stepId)
        {
            using var conn = new SqliteConnection(ConnectionString);
            // Word rows for one step come back ordered by word_no.
            var rows = await conn.QueryAsync<PhonicsData>(@"
SELECT word_id     AS WordId,
       step_id     AS StepId,
       word_no     AS WordNo,
       word        AS Word,
       word_red    AS WordRed,
       word_choice AS WordChoice,
       meaning     AS Meaning
FROM CONTENT_PHONICS_DATA
WHERE step_id = @stepId
ORDER BY word_no ASC",
                new { stepId });
            return rows.ToList();
        }

        public async Task<List<PhonicsFinalTestQuestion>> GetPhonicsFinalTestAsync(long courseId)
        {
            using var conn = new SqliteConnection(ConnectionString);
            // Only active questions are returned, sorted by question_no. Choices and word_mask are
            // passed through as stored, without parsing.
            var rows = await conn.QueryAsync<PhonicsFinalTestQuestion>(@"
SELECT finaltest_id  AS FinalTestId,
       course_id     AS CourseId,
       question_no   AS QuestionNo,
       question_type AS QuestionType,
       question      AS Question,
       answer        AS Answer,
       word_mask     AS WordMask,
       choices       AS Choices,
       sound_file    AS SoundFile,
       is_active     AS IsActive
FROM CONTENT_PHONICS_FINALTEST
WHERE course_id = @courseId AND is_active = 1
ORDER BY question_no ASC",
                new { courseId });
            return rows.ToList();
        }

        /// <summary>파닉스 게임 문제 — groupCode 전용</summary>
        public async Task<List<PhonicsGameItem>> GetPhonicsGameItemsAsync(string groupCode)
        {
            // Every exception from opening the connection, running the query or mapping rows lands
            // in the catch below. A failure therefore looks the same to callers as a group with no
            // items.
            try
            {
                using var conn = new SqliteConnection(ConnectionString);
                // sort_order sets the play order, and game_id breaks ties between items that share
                // a sort_order.
                var rows = await conn.QueryAsync<PhonicsGameItem>(@"
SELECT game_id     AS GameId,
       group_code  AS GroupCode,
       item_type   AS ItemType,
       answer      AS Answer,
       sound_key   AS SoundKey,
       sound_group AS SoundGroup,
       options     AS Options
FROM CONTENT_PHONICS_GAME
WHERE group_code = @groupCode AND is_active = 1
ORDER BY sort_order ASC, game_id ASC",
                    new { groupCode });
                return rows.ToList();
            }
            catch (System.Exception ex)
            {
                // 게임 문제 읽기 오류 시 경고 후 빈 목록으로 지속(크래시 금지).
                _warn("[ContentDb] 게임 문제 읽기 실패 — 넘어감 — " + groupCode, ex);
                // The empty list returned here is new on each failure, so callers may modify it
                // freely.
                return new List<PhonicsGameItem>();
            }
        }

        #endregion
    }
}
