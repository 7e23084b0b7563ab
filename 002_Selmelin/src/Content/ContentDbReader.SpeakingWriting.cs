/*
 * Reads reading-grammar test, speaking and writing course content from a SQLite database through
 * Dapper. Every method builds its own connection from the class's ConnectionString, and that
 * connection is disposed when the method returns. Each query aliases snake_case columns to model
 * property names so that Dapper can map rows by name. Most queries keep only rows with is_active =
 * 1 and sort by a sequence column, so callers get items in display order. The phoneme loaders
 * fetch every candidate for one track and recognizer version in a single query and group them by
 * sentence id. The methods share no state beyond the connection string, so they can be called in
 * any order.
 */
using Dapper;
using Microsoft.Data.Sqlite;
using Selmelin.WPF.Common.Models.Content.Reading;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Selmelin.WPF.Common.Models.Content.Speaking;
using Selmelin.WPF.Common.Models.Content.Writing;

namespace Selmelin.Content
{
    public partial class ContentDbReader
    {
        // [READING_GRAMMAR] 카드별 테스트 문항 조회
        public async Task<List<ReadingGrammarTestQuestion>> GetReadingGrammarTestQuestionsAsync(int cardId)
        {
            // The connection starts closed. Dapper opens it for the query, and the using
            // declaration disposes it at the end of the method, so no connection outlives a call.
            using var conn = new SqliteConnection(ConnectionString);
            // Only active questions are returned, sorted by que_no, so list position follows
            // question order. A cardId with no rows gives an empty list, not null.
            var sql = @"SELECT test_id        AS TestId,
       card_id        AS CardId,
       que_no         AS QueNo,
       question_text  AS QuestionText,
       option1        AS Option1,
       option2        AS Option2,
       answer         AS Answer,
       explanation    AS Explanation,
       is_active      AS IsActive,
       created_dt     AS CreatedDt
FROM CONTENT_READING_GRAMMAR_TEST
WHERE card_id   = @cardId
  AND is_active = 1
ORDER BY que_no ASC";
            // The anonymous object's property name cardId must match the @cardId placeholder,
            // because Dapper binds parameters by name.
            var result = await conn.QueryAsync<ReadingGrammarTestQuestion>(sql, new { cardId });
            // ToList materializes the rows before the method returns, so the caller never
            // enumerates against the disposed connection.
            return result.ToList();
        }

        // [SPEAKING] 유닛별 문장 목록 조회
        public async Task<List<SpeakingSentence>> GetSpeakingSentencesByUnitAsync(int unitId)
        {
            using var conn = new SqliteConnection(ConnectionString);
            // created_dt is aliased to CreatedAt here rather than CreatedDt. If either the alias
            // or the property is renamed without the other, Dapper leaves that property at its
            // default and raises no error.
            var sql = @"SELECT sentence_id        AS SentenceId,
       unit_id             AS UnitId,
       sentence_no         AS SentenceNo,
       sentence_en         AS SentenceEn,
       sentence_ko         AS SentenceKo,
       situation_question  AS SituationQuestion,
       video_clip_url      AS VideoClipUrl,
       audio_clip_url      AS AudioClipUrl,
       clip_width          AS ClipWidth,
       clip_height         AS ClipHeight,
       pitch_curve         AS PitchCurve,
       pitch_words         AS PitchWords,
       speech_start_ms     AS SpeechStartMs,
       speech_end_ms       AS SpeechEndMs,
       created_dt          AS CreatedAt
FROM CONTENT_SPEAKING_LIST
WHERE unit_id   = @unitId
  AND is_active = 1
ORDER BY sentence_no ASC";
            var result = await conn.QueryAsync<SpeakingSentence>(sql, new { unitId });
            return result.ToList();
        }

        // [SPEAKING] ID 목록으로 문장 조회
        public async Task<List<SpeakingSentence>> GetSpeakingSentencesByIdsAsync(List<int> sentenceIds)
        {
            // A null or empty id list returns an empty list at once, without opening a connection
            // or sending an IN clause with nothing in it.
            if (sentenceIds == null || sentenceIds.Count == 0) return new List<SpeakingSentence>();

            using var conn = new SqliteConnection(ConnectionString);
            // Unlike the by-unit query, this one has no is_active filter, so inactive sentences
            // are still returned when asked for by id. There is also no ORDER BY, so result order
            // need not follow the order of sentenceIds.
            var sql = @"SELECT sentence_id        AS SentenceId,
       unit_id             AS UnitId,
       sentence_no         AS SentenceNo,
       sentence_en         AS SentenceEn,
       sentence_ko         AS SentenceKo,
       situation_question  AS SituationQuestion,
       video_clip_url      AS VideoClipUrl,
       audio_clip_url      AS AudioClipUrl,
       clip_width          AS ClipWidth,
       clip_height         AS ClipHeight,
       pitch_curve         AS PitchCurve,
       pitch_words         AS PitchWords,
       speech_start_ms     AS SpeechStartMs,
       speech_end_ms       AS SpeechEndMs,
       created_dt          AS CreatedAt
FROM CONTENT_SPEAKING_LIST
WHERE sentence_id IN @ids";
            // Dapper expands the list bound to @ids into one parameter per element, so three ids
            // produce an IN clause with three placeholders.
            var result = await conn.QueryAsync<SpeakingSentence>(sql, new { ids = sentenceIds });
            return result.ToList();
        }

        // [SPEAKING] 레벨별 총 유닛 수 조회
        public async Task<int> GetSpeakingTotalUnitsByLevelAsync(int level)
        {
            using var conn = new SqliteConnection(ConnectionString);
            // LIMIT 1 keeps a single row even if several active courses share the same level.
            var sql = @"SELECT total_units
FROM CONTENT_SPEAKING_COURSE
WHERE level     = @level
  AND is_active = 1
LIMIT 1";
            // Reading as int? lets a missing row come back as null. That case, or a NULL
            // total_units, falls back to 80. A stored value of 0 is returned as 0.
            var result = await conn.QueryFirstOrDefaultAsync<int?>(sql, new { level });
            return result ?? 80; // 기본값 80
        }

        // [SPEAKING] 레벨 + unitNo로 유닛 조회
        public async Task<SpeakingUnit?> GetSpeakingUnitByCourseNoAsync(int level, int unitNo)
        {
            using var conn = new SqliteConnection(ConnectionString);
            // The level argument is compared with course_id in this query, while the course
            // queries compare it with the level column.
            var sql = @"SELECT unit_id     AS UnitId,
       course_id   AS CourseId,
       unit_no     AS UnitNo,
       unit_title  AS UnitTitle,
       is_test     AS IsTest,
       description AS Description,
       created_dt  AS CreatedDt
FROM CONTENT_SPEAKING_UNIT
WHERE course_id = @level
  AND unit_no   = @unitNo
  AND is_active = 1
LIMIT 1";
            // Returns null when no active unit has this course_id and unit_no.
            return await conn.QueryFirstOrDefaultAsync<SpeakingUnit>(sql, new { level, unitNo });
        }

        // [SPEAKING] 레벨별 과정명 조회
        public async Task<string?> GetSpeakingCourseNameByLevelAsync(int level)
        {
            using var conn = new SqliteConnection(ConnectionString);
            // Returns null when no active course exists for the level. LIMIT 1 picks one title if
            // several match.
            var sql = @"SELECT course_title
FROM CONTENT_SPEAKING_COURSE
WHERE level     = @level
  AND is_active = 1
LIMIT 1";
            return await conn.QueryFirstOrDefaultAsync<string>(sql, new { level });
        }

        // [SPEAKING] 클래스룸 Expression 전체 조회 (order_no 순)
        public async Task<List<ClassroomExpression>> GetClassroomExpressionsAsync()
        {
            using var conn = new SqliteConnection(ConnectionString);
            // Takes no parameters and returns every active expression, sorted by order_no.
            var sql = @"SELECT expression_id       AS ExpressionId,
       order_no            AS OrderNo,
       expr_type           AS ExprType,
       speech_type         AS SpeechType,
       chunk_category      AS ChunkCategory,
       sentence_en         AS SentenceEn,
       sentence_ko         AS SentenceKo,
       situation_question  AS SituationQuestion,
       teacher_prompt      AS TeacherPrompt,
       stage               AS Stage,
       audio_url           AS AudioUrl
FROM CONTENT_SPEAKING_CLASSROOM
WHERE is_active = 1
ORDER BY order_no ASC";
            var result = await conn.QueryAsync<ClassroomExpression>(sql);
            return result.ToList();
        }

        // [SPEAKING] 클래스룸 Dialogue 전체 조회 (Expression 조인으로 학생 정보 포함, order_no 순)
        public async Task<List<ClassroomDialogue>> GetClassroomDialoguesAsync()
        {
            using var conn = new SqliteConnection(ConnectionString);
            // Student text, audio, stage and situation come from the joined expression e, while
            // teacher and friend lines come from the dialogue row d. The inner join drops any
            // dialogue whose expression is missing or inactive.
            var sql = @"SELECT d.dialogue_id         AS DialogueId,
       d.expression_id       AS ExpressionId,
       d.order_no            AS OrderNo,
       d.dialogue_kind       AS DialogueKind,
       e.stage               AS Stage,
       e.situation_question  AS SituationQuestion,
       e.sentence_en         AS StudentEn,
       e.sentence_ko         AS StudentKo,
       e.audio_url           AS StudentAudioUrl,
       d.teacher_en          AS TeacherEn,
       d.teacher_ko          AS TeacherKo,
       d.teacher_audio_url   AS TeacherAudioUrl,
       d.friend_en           AS FriendEn,
       d.friend_ko           AS FriendKo,
       d.friend_audio_url    AS FriendAudioUrl
FROM CONTENT_SPEAKING_CLASSROOM_DIALOGUE d
JOIN CONTENT_SPEAKING_CLASSROOM e ON e.expression_id = d.expression_id
WHERE d.is_active = 1 AND e.is_active = 1
ORDER BY d.order_no ASC";
            var result = await conn.QueryAsync<ClassroomDialogue>(sql);
            return result.ToList();
        }

        // [SPEAKING PHONEME] CLASSROOM 트랙 음소 후보 일괄 로드 — sentence_id → candidate list
        public async Task<Dictionary<int, List<string>>> GetClassroomPhonemeCandidatesAsync(string recognizerVersion)
        {
            using var conn = new SqliteConnection(ConnectionString);
            // A sentence may have several rows for one track and version. Each row is one
            // acceptable phoneme sequence for that sentence.
            var sql = @"SELECT sentence_id AS SentenceId,
       phoneme_seq AS PhonemeSeq
FROM CONTENT_SPEAKING_PHONEME
WHERE track = 'CLASSROOM' AND recognizer_version = @recognizerVersion";
            // The catch covers every SqliteException, not only a missing table, and any such error
            // turns into an empty dictionary.
            try
            {
                // sentence_id is read as long to match SQLite's 64-bit INTEGER values and is
                // narrowed to int when grouping.
                var rows = await conn.QueryAsync<(long SentenceId, string PhonemeSeq)>(sql, new { recognizerVersion });
                // Rows (5,"a"), (5,"b"), (7,"c") become {5:["a","b"], 7:["c"]}. The query has no
                // ORDER BY, so candidate order inside a list is whatever order SQLite returns.
                return rows.GroupBy(r => (int)r.SentenceId)
                           .ToDictionary(g => g.Key, g => g.Select(r => r.PhonemeSeq).ToList());
            }
            catch (SqliteException)
            {
                // 테이블 없는 DB (마이그레이션·복원 직후 등) — 음소 데이터 없이 진행
                return new Dictionary<int, List<string>>();
            }
        }

        // [SPEAKING PHONEME] MOVIE 트랙 음소 후보 일괄 로드 — sentence_id → candidate list
        public async Task<Dictionary<int, List<string>>> GetMoviePhonemeCandidatesAsync(string recognizerVersion)
        {
            using var conn = new SqliteConnection(ConnectionString);
            // Same shape as the classroom loader, but only for the MOVIE track.
            var sql = @"SELECT sentence_id AS SentenceId,
       phoneme_seq AS PhonemeSeq
FROM CONTENT_SPEAKING_PHONEME
WHERE track = 'MOVIE' AND recognizer_version = @recognizerVersion";
            try
            {
                var rows = await conn.QueryAsync<(long SentenceId, string PhonemeSeq)>(sql, new { recognizerVersion });
                // Groups by sentence id narrowed to int, as in the classroom loader.
                return rows.GroupBy(r => (int)r.SentenceId)
                           .ToDictionary(g => g.Key, g => g.Select(r => r.PhonemeSeq).ToList());
            }
            catch (SqliteException)
            {
                // 테이블 없는 DB (마이그레이션·복원 직후 등) — 음소 데이터 없이 진행
                return new Dictionary<int, List<string>>();
            }
        }

        // [SPEAKING PHONEME] VOCAPHONICS 트랙 음소 후보 일괄 로드
        public async Task<Dictionary<int, List<string>>> GetVocaPhonicsPhonemeCandidatesAsync(string recognizerVersion)
        {
            using var conn = new SqliteConnection(ConnectionString);
            // Same query for the VOCAPHONICS track. Its keys are also narrowed to int.
            var sql = @"SELECT sentence_id AS SentenceId,
       phoneme_seq AS PhonemeSeq
FROM CONTENT_SPEAKING_PHONEME
WHERE track = 'VOCAPHONICS' AND recognizer_version = @recognizerVersion";
            try
            {
                var rows = await conn.QueryAsync<(long SentenceId, string PhonemeSeq)>(sql, new { recognizerVersion });
                // Duplicate phoneme sequences for one sentence are kept, not merged.
                return rows.GroupBy(r => (int)r.SentenceId)
                           .ToDictionary(g => g.Key, g => g.Select(r => r.PhonemeSeq).ToList());
            }
            catch (SqliteException)
            {
                // 테이블 없는 DB (마이그레이션·복원 직후 등) — 음소 데이터 없이 진행
                return new Dictionary<int, List<string>>();
            }
        }

        // [SPEAKING PHONEME] PHONICSFINAL 트랙 음소 후보 일괄 로드 — sentence_id(long) → candidate list
        public async Task<Dictionary<long, List<string>>> GetPhonicsFinalPhonemeCandidatesAsync(string recognizerVersion)
        {
            using var conn = new SqliteConnection(ConnectionString);
            // This track's loader returns long keys, so callers look up sentences with a long id.
            var sql = @"SELECT sentence_id AS SentenceId,
       phoneme_seq AS PhonemeSeq
FROM CONTENT_SPEAKING_PHONEME
WHERE track = 'PHONICSFINAL' AND recognizer_version = @recognizerVersion";
            try
            {
                var rows = await conn.QueryAsync<(long SentenceId, string PhonemeSeq)>(sql, new { recognizerVersion });
                // No cast is applied here, so sentence ids above the int range keep their exact
                // value.
                return rows.GroupBy(r => r.SentenceId)
                           .ToDictionary(g => g.Key, g => g.Select(r => r.PhonemeSeq).ToList());
            }
            catch (SqliteException)
            {
                // 테이블 없는 DB (마이그레이션·복원 직후 등) — 음소 데이터 없이 진행
                return new Dictionary<long, List<string>>();
            }
        }

        // [SPEAKING PHONEME] GRADETEST 트랙 음소 후보 일괄 로드
        public async Task<Dictionary<int, List<string>>> GetGradeTestPhonemeCandidatesAsync(string recognizerVersion)
        {
            using var conn = new SqliteConnection(ConnectionString);
            // GRADETEST loader. It reads sentence_id directly as int instead of going through
            // long.
            var sql = @"SELECT sentence_id AS SentenceId,
       phoneme_seq AS PhonemeSeq
FROM CONTENT_SPEAKING_PHONEME
WHERE track = 'GRADETEST' AND recognizer_version = @recognizerVersion";
            try
            {
                var rows = await conn.QueryAsync<(int SentenceId, string PhonemeSeq)>(sql, new { recognizerVersion });
                return rows.GroupBy(r => r.SentenceId)
                           .ToDictionary(g => g.Key, g => g.Select(r => r.PhonemeSeq).ToList());
            }
            catch (SqliteException)
            {
                // With no usable table, the caller gets an empty map and continues without phoneme
                // candidates.
                return new Dictionary<int, List<string>>();
            }
        }

        #region

        // [WRITING] 유닛 ID로 유닛 조회
        public async Task<WritingUnit?> GetWritingUnitByIdAsync(int unitId)
        {
            using var conn = new SqliteConnection(ConnectionString);
            // The query keeps only an active unit with the given id.
            var sql = @"SELECT unit_id     AS UnitId,
       course_id   AS CourseId,
       unit_no     AS UnitNo,
       unit_title  AS UnitTitle,
       tag_code    AS TagCode,
       video_url   AS VideoUrl,
       img         AS Img,
       description AS Description,
       is_active   AS IsActive,
       created_dt  AS CreatedDt
FROM CONTENT_WRITING_UNIT
WHERE unit_id   = @unitId
  AND is_active = 1";
            // QuerySingleOrDefault returns null when no row matches and throws if more than one
            // row comes back.
            return await conn.QuerySingleOrDefaultAsync<WritingUnit>(sql, new { unitId });
        }

        // [WRITING] 유닛별 단어 리스트 조회 (word_no ASC)
        public async Task<List<WritingWordItem>> GetWritingWordsByUnitIdAsync(int unitId)
        {
            using var conn = new SqliteConnection(ConnectionString);
            // Active words for one unit, sorted by word_no so list order matches word order.
            var sql = @"SELECT word_id    AS WordId,
       unit_id    AS UnitId,
       word_no    AS WordNo,
       word       AS Word,
       meaning    AS Meaning,
       img        AS Img,
       is_active  AS IsActive,
       created_dt AS CreatedDt
FROM CONTENT_WRITING_WORD_LIST
WHERE unit_id   = @unitId
  AND is_active = 1
ORDER BY word_no ASC";
            // A unit with no active words gives an empty list.
            var result = await conn.QueryAsync<WritingWordItem>(sql, new { unitId });
            return result.ToList();
        }

        // [WRITING] 유닛·usage_type별 문장 목록 조회 (que_no ASC, line_no ASC)
        public async Task<List<WritingSentenceLine>> GetWritingSentencesByUnitAsync(int unitId, string usageType)
        {
            using var conn = new SqliteConnection(ConnectionString);
            // Sorting by que_no and then line_no keeps each question's lines together and in
            // order, for example (1,1), (1,2), (2,1).
            var sql = @"SELECT sentence_id  AS SentenceId,
       unit_id      AS UnitId,
       que_no       AS QueNo,
       line_no      AS LineNo,
       usage_type   AS UsageType,
       kor_text     AS KorText,
       eng_text     AS EngText,
       img          AS Img,
       is_active    AS IsActive,
       created_dt   AS CreatedDt
FROM CONTENT_WRITING_SENTENCE_LIST
WHERE unit_id    = @unitId
  AND usage_type = @usageType
  AND is_active  = 1
ORDER BY que_no ASC, line_no ASC";
            // usageType must match the stored usage_type exactly. An unmatched value gives an
            // empty list.
            var result = await conn.QueryAsync<WritingSentenceLine>(sql, new { unitId, usageType });
            return result.ToList();
        }

        // [WRITING] 단어별 모듈 경로 조회
        public async Task<List<WritingModuleWord>> GetWritingModulePathsAsync(string word)
        {
            using var conn = new SqliteConnection(ConnectionString);
            // No is_active filter applies here. Rows are sorted by word_repl and then module_no,
            // so the modules for each replacement form come out in sequence.
            var sql = @"SELECT word        AS Word,
       word_repl   AS WordRepl,
       module_no   AS ModuleNo,
       words       AS Words
FROM CONTENT_WRITING_MODULE_LIST
WHERE word = @word
ORDER BY word_repl ASC, module_no ASC";
            // A word with no modules gives an empty list.
            var result = await conn.QueryAsync<WritingModuleWord>(sql, new { word });
            return result.ToList();
        }

        // [WRITING] 유닛별 문장 전체 오답 목록 조회 (Translate 모드용 — 문장별 비교)
        public async Task<List<WritingLineWrongWord>> GetLineWrongWordsByUnitAsync(int unitId, string usageType)
        {
            using var conn = new SqliteConnection(ConnectionString);
            // The inner join lets wrong-word rows be filtered by the owning sentence's unit, usage
            // type and active flag. The rows carry no ordering, so callers match them by
            // SentenceId and Position.
            var sql = @"SELECT lw.sentence_id  AS SentenceId,
       lw.position     AS Position,
       lw.case_text    AS CaseText,
       lw.comment_code AS CommentCode
FROM CONTENT_WRITING_LINE_WRONG_WORD lw
INNER JOIN CONTENT_WRITING_SENTENCE_LIST s
    ON s.sentence_id = lw.sentence_id
WHERE s.unit_id    = @unitId
  AND s.usage_type = @usageType
  AND s.is_active  = 1";
            // The unitId and usageType arguments follow the same rules as in
            // GetWritingSentencesByUnitAsync, so the two results line up sentence by sentence.
            var result = await conn.QueryAsync<WritingLineWrongWord>(sql, new { unitId, usageType });
            return result.ToList();
        }

        // [WRITING] 단어별 오답 후보 전체 조회 (Listen 모드용)
        public async Task<List<WritingModuleWrongWord>> GetModuleWrongWordsByWordAsync(string word)
        {
            using var conn = new SqliteConnection(ConnectionString);
            // Returns every wrong candidate for the word across all word_repl and module_no
            // values, unsorted. The caller picks the entries for the module it shows.
            var sql = @"SELECT word         AS Word,
       word_repl    AS WordRepl,
       module_no    AS ModuleNo,
       case_text    AS CaseText,
       comment_code AS CommentCode
FROM CONTENT_WRITING_MODULE_WRONG_WORD
WHERE word = @word";
            // A word with no wrong candidates gives an empty list.
            var result = await conn.QueryAsync<WritingModuleWrongWord>(sql, new { word });
            return result.ToList();
        }

        #endregion
    }
}
