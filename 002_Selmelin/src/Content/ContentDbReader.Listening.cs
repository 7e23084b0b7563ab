/*
 * Reads listening content from the SQLite content database through Dapper: a unit's questions
 * ordered by que_no, the sentences for a set of list ids, and a course's blank count. Each query
 * opens and disposes its own connection, and column aliases map rows onto the model properties.
 */
using Dapper;
using Microsoft.Data.Sqlite;
using Selmelin.WPF.Common.Models.Content.Listening;

namespace Selmelin.Content;

public partial class ContentDbReader
{
    /// <summary>유닛의 듣기 문항, que_no 순.</summary>
    public async Task<List<ListeningQuestion>> GetListeningQuestionsByUnitAsync(int unitId)
    {
        await using var conn = new SqliteConnection(ConnectionString);
        var rows = await conn.QueryAsync<ListeningQuestion>(@"
SELECT question_id AS QuestionId,
       list_id     AS ListId,
       que_no      AS QueNo,
       answer_no   AS AnswerNo,
       direction   AS Direction
FROM CONTENT_LISTENING_QUESTION
WHERE unit_id = @unitId
ORDER BY que_no",
            new { unitId });
        return rows.ToList();
    }

    /// <summary>단문 ID 목록의 문장 전체. 순서는 호출자가 정한다.</summary>
    public async Task<List<ListeningSentence>> GetListeningSentencesByListIdsAsync(List<int> listIds)
    {
        // An empty id list returns at once without opening a connection.
        if (listIds.Count == 0) return new List<ListeningSentence>();

        await using var conn = new SqliteConnection(ConnectionString);
        // Rows come back in no guaranteed order, which is why the caller must sort them.
        var rows = await conn.QueryAsync<ListeningSentence>(@"
SELECT sentence_id    AS SentenceId,
       list_id        AS ListId,
       sentence_no    AS SentenceNo,
       sentence_en    AS SentenceEn,
       sentence_ko    AS SentenceKo,
       audio_clip_url AS AudioClipUrl
FROM CONTENT_LISTENING_SENTENCE
WHERE list_id IN @listIds",
            new { listIds = listIds.Distinct() });
        return rows.ToList();
    }

    /// <summary>코스의 받아쓰기 빈칸 수(blank_no). 코스가 없으면 0.</summary>
    public async Task<int> GetListeningBlankNoByCourseAsync(int courseId)
    {
        await using var conn = new SqliteConnection(ConnectionString);
        // Reading as int? turns both a missing course row and a null blank_no into 0, so 0 does
        // not tell the two apart.
        var blankNo = await conn.ExecuteScalarAsync<int?>(
            "SELECT blank_no FROM CONTENT_LISTENING_COURSE WHERE course_id = @courseId",
            new { courseId });
        return blankNo.GetValueOrDefault();
    }
}
