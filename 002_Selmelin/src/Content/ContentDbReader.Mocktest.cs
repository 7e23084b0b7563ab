/*
 * Builds a sample mock-test package from the SQLite content database. It picks passage ids with
 * two ranking queries, then loads those passages in the order they were picked and numbers them.
 * It then fills each passage with its sentences, questions and key words. One connection is opened
 * here and passed down to the fill helpers, so every query runs on it. Words are read only when
 * the word table has the etymology columns.
 */
using Dapper;
using Microsoft.Data.Sqlite;
using Selmelin.WPF.Common.Models.Content.Mocktest;

namespace Selmelin.Content;

public partial class ContentDbReader
{
    /// <summary>모의고사 샘플 — Level 과 무관하게 항상 grade 10 모의고사에서 읽는다: 독해 본문 3개(+줄이 가장 많은 본문 1개)와 그 문항 묶음.</summary>
    public async Task<MocktestDayPackage?> GetMocktestLongSampleAsync()
    {
        // 선지가 짧은(200자 이하) 한 문항짜리 독해 — 본문과 선지가 길수록 먼저(선지 글자 수는 두 배로 친다). 줄(개행)이 가장 많은 지문을 하나 더 얹는다.
        const string PickSql =
            @"SELECT p.passage_id   FROM CONTENT_MOCKTEST_PASSAGE p
  JOIN CONTENT_MOCKTEST_EXAM e ON e.exam_id = p.exam_id
  JOIN CONTENT_MOCKTEST_QUESTION q ON q.passage_id = p.passage_id AND q.is_active = 1
 WHERE e.grade = 10 AND e.is_active = 1 AND p.kind = 'READING' AND p.is_active = 1 AND p.que_from = p.que_to
   AND MAX(LENGTH(COALESCE(q.choice_1, '')), LENGTH(COALESCE(q.choice_2, '')), LENGTH(COALESCE(q.choice_3, '')),
           LENGTH(COALESCE(q.choice_4, '')), LENGTH(COALESCE(q.choice_5, ''))) <= 200 ORDER BY LENGTH(COALESCE(p.raw_text, p.clean_text, '')) + 2 * LENGTH(COALESCE(q.choice_1, '') || COALESCE(q.choice_2, '') || COALESCE(q.choice_3, '') || COALESCE(q.choice_4, '') || COALESCE(q.choice_5, '')) DESC LIMIT 3";

        // The connection is disposed at the end of the method, after the fill helper has also used
        // it.
        using var conn = new SqliteConnection(ConnectionString);
        // The score is the passage length plus twice the combined choice length. For example, a
        // 1000-character passage with 300 characters of choices scores 1600. Up to three ids are
        // taken, highest score first.
        var ids = (await conn.QueryAsync<long>(PickSql)).ToList();
        // The line count is the text length minus its length with newline characters removed. For
        // example, 1200 characters with 1180 left after removal means 20 newlines. The result is
        // null when no passage qualifies.
        var byLines = await conn.ExecuteScalarAsync<long?>(
            @"SELECT p.passage_id   FROM CONTENT_MOCKTEST_PASSAGE p
  JOIN CONTENT_MOCKTEST_EXAM e ON e.exam_id = p.exam_id
  JOIN CONTENT_MOCKTEST_QUESTION q ON q.passage_id = p.passage_id AND q.is_active = 1
 WHERE e.grade = 10 AND e.is_active = 1 AND p.kind = 'READING' AND p.is_active = 1 AND p.que_from = p.que_to
   AND MAX(LENGTH(COALESCE(q.choice_1, '')), LENGTH(COALESCE(q.choice_2, '')), LENGTH(COALESCE(q.choice_3, '')),
           LENGTH(COALESCE(q.choice_4, '')), LENGTH(COALESCE(q.choice_5, ''))) <= 200 ORDER BY LENGTH(COALESCE(p.raw_text, p.clean_text, '')) - LENGTH(REPLACE(COALESCE(p.raw_text, p.clean_text, ''), char(10), '')) DESC LIMIT 1");
        // The id is appended only when it is not already among the top three, so the package holds
        // at most four passages and no duplicates.
        if (byLines is long lines && !ids.Contains(lines)) ids.Add(lines);

        // The SQL result has no guaranteed order, so sorting by each id's index in the list
        // restores the pick order, with the line-count pick last.
        var passages = (await conn.QueryAsync<MocktestPassage>(
            @"SELECT p.passage_id               AS PassageId,
       p.exam_id                  AS ExamId,
       e.exam_year                AS ExamYear,
       e.exam_month               AS ExamMonth,
       e.exam_title               AS ExamTitle,
       p.que_from                 AS QueFrom,
       p.que_to                   AS QueTo,
       COALESCE(p.raw_text, p.clean_text, '') AS Text,
       COALESCE(p.footnote, '')   AS Footnote,
       COALESCE(p.word_count, 0)  AS WordCount,
       COALESCE(p.kor_text, '')   AS KorText,
       COALESCE(p.audio_url, '')  AS AudioUrl
  FROM CONTENT_MOCKTEST_PASSAGE p
  JOIN CONTENT_MOCKTEST_EXAM e ON e.exam_id = p.exam_id
 WHERE p.passage_id IN @ids",
            new { ids })).OrderBy(p => ids.IndexOf(p.PassageId)).ToList();
        // SeqNo is one-based and follows the pick order set just above.
        for (var i = 0; i < passages.Count; i++) passages[i].SeqNo = i + 1;

        await FillMocktestPassagesAsync(conn, passages);

        // Zero level and day mark the sample as tied to no level or day.
        return new MocktestDayPackage { LevelNo = 0, DayNo = 0, Passages = passages };
    }

    /// <summary>각 지문에 문장(한 줄 해석 딸림)·유형 문항·핵심단어를 채운다.</summary>
    private static async Task FillMocktestPassagesAsync(SqliteConnection conn, List<MocktestPassage> passages)
    {
        // All per-passage data is fetched with three batched IN queries and then split in memory,
        // rather than queried once per passage.
        var ids = passages.Select(p => p.PassageId).ToList();
        // Rows are ordered by passage and sentence_no, so the per-passage filter below keeps
        // sentences in reading order.
        var sentences = await conn.QueryAsync<MocktestSentence>(
            @"SELECT sentence_id             AS SentenceId,
       passage_id              AS PassageId,
       sentence_no             AS SentenceNo,
       COALESCE(para_no, 1)    AS ParaNo,
       eng_text                AS EngText,
       COALESCE(kor_text, '')  AS KorText,
       COALESCE(eng_chunk, '') AS EngChunk,
       COALESCE(kor_chunk, '') AS KorChunk,
       audio_start             AS AudioStart,
       audio_end               AS AudioEnd
  FROM CONTENT_MOCKTEST_SENTENCE
 WHERE passage_id IN @ids AND is_active = 1
 ORDER BY passage_id, sentence_no",
            new { ids });
        // Questions come back ordered by que_no across all passages. A missing type gives an empty
        // TypeTitle through the left join, and missing points default to 2.
        var questions = await conn.QueryAsync<MocktestQuestion>(
            @"SELECT q.question_id             AS QuestionId,
       q.passage_id              AS PassageId,
       q.que_no                  AS QueNo,
       q.type_code               AS TypeCode,
       COALESCE(t.type_title, '') AS TypeTitle,
       q.direction               AS Direction,
       COALESCE(q.choice_1, '')  AS Choice1,
       COALESCE(q.choice_2, '')  AS Choice2,
       COALESCE(q.choice_3, '')  AS Choice3,
       COALESCE(q.choice_4, '')  AS Choice4,
       COALESCE(q.choice_5, '')  AS Choice5,
       q.answer_no               AS AnswerNo,
       COALESCE(q.points, 2)     AS Points
  FROM CONTENT_MOCKTEST_QUESTION q
  LEFT JOIN CONTENT_MOCKTEST_TYPE t ON t.type_code = q.type_code
 WHERE q.passage_id IN @ids AND q.is_active = 1
 ORDER BY q.que_no",
            new { ids });
        // Runs on the same open connection and may return an empty list.
        var words = await MocktestWordsAsync(conn, ids);

        foreach (var p in passages)
        {
            // Each Where scans the whole result and keeps the query order. A passage with no
            // matching rows gets an empty list, never null.
            p.Sentences = sentences.Where(s => s.PassageId == p.PassageId).ToList();
            p.Questions = questions.Where(q => q.PassageId == p.PassageId).ToList();
            // Words are matched by passage id only. SentenceId is 0 when the word has no sentence.
            p.Words = words.Where(w => w.PassageId == p.PassageId).ToList();
        }
    }

    /// <summary>지문별 핵심단어 — 뜻·어원(분해·힌트·종류·메모)을 딸린다.</summary>
    private static async Task<List<MocktestWord>> MocktestWordsAsync(SqliteConnection conn, List<long> ids)
    {
        // 어원 컬럼이 없는 옛 DB 에서는 단어를 읽지 않는다.
        var hasEtymology = (await conn.QueryAsync<string>(
                "SELECT name FROM pragma_table_info('CONTENT_MOCKTEST_WORD_LIST')"))
            .ToHashSet().Contains("etymology_split");
        // Every passage then gets an empty Words list instead of a query against missing columns.
        if (!hasEtymology) return [];

        return (await conn.QueryAsync<MocktestWord>(
            @"SELECT word_id                         AS WordId,
       passage_id                      AS PassageId,
       word_no                         AS WordNo,
       word                            AS Word,
       meaning                         AS Meaning,
       COALESCE(sentence_id, 0)        AS SentenceId,
       COALESCE(audio_url, '')         AS AudioUrl,
       COALESCE(etymology_split, '')   AS EtymologySplit,
       COALESCE(etymology_hints, '')   AS EtymologyHints,
       COALESCE(etymology_kinds, '')   AS EtymologyKinds,
       COALESCE(etymology_note, '')    AS EtymologyNote
  FROM CONTENT_MOCKTEST_WORD_LIST
 WHERE passage_id IN @ids AND is_active = 1
 ORDER BY passage_id, word_no",
            new { ids })).ToList();
    }
}
