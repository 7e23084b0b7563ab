/*
 * Seeds a throwaway SQLite file with hand-made content tables and reads it back through
 * ContentDbReader. The word test covers course-number lookup, the word range, build parts and a
 * reading unit. The syntax test runs once with and once without the m_kind, s_kind and v_kind
 * columns to show the reader copes with both table shapes. Each test class instance gets its own
 * temp folder, removed in Dispose.
 */
using Dapper;
using Microsoft.Data.Sqlite;
using Selmelin.Content;

namespace Selmelin.Tests.Content;

public sealed class ContentDbReaderTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("selmelin-content-").FullName;
    private string DbPath => Path.Combine(_dir, "Content.db");

    /// <summary>
    /// Connection pools hold the file open; clearing them first lets the folder be deleted.
    /// </summary>
    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        Directory.Delete(_dir, recursive: true);
    }

    private void Seed(string sql)
    {
        // Dapper opens the closed connection for the call, and the file is created on that first
        // open.
        using var conn = new SqliteConnection($"Data Source={DbPath}");
        conn.Execute(sql);
    }

    [Fact]
    public async Task Reads_word_range_with_build_parts_and_reading_unit()
    {
        // Course number 3001 maps to course_id 1 and unit 10, while dog sits in course 3002. The
        // build parts of return are inserted with attach_order 2 first.
        Seed("""
            CREATE TABLE CONTENT_WORD_COURSE (course_id INTEGER, course INTEGER);
            CREATE TABLE CONTENT_WORD_UNIT (unit_id INTEGER, course_id INTEGER);
            CREATE TABLE CONTENT_WORD_LIST (word_id INTEGER, unit_id INTEGER, word TEXT, meaning TEXT,
                part_of_speech TEXT, audio_url TEXT, image_url TEXT, video_url TEXT, etymology_split TEXT,
                etymology_hints TEXT, syllable_split TEXT, build_body TEXT, build_body_gloss TEXT);
            CREATE TABLE CONTENT_WORD_BUILD_PART (word_id INTEGER, attach_order INTEGER, part_text TEXT,
                part_gloss TEXT, side TEXT, surface_after TEXT, literal_meaning TEXT, polished_meaning TEXT);
            CREATE TABLE CONTENT_READING_UNIT (unit_id INTEGER, book_id INTEGER, unit_no INTEGER, unit_title TEXT,
                pdf_url TEXT, image_url TEXT, audio_url TEXT, total_sentences INTEGER, is_active INTEGER,
                created_dt TEXT, story_id INTEGER, story_unit_no INTEGER);
            INSERT INTO CONTENT_WORD_COURSE VALUES (1, 3001), (2, 3002);
            INSERT INTO CONTENT_WORD_UNIT VALUES (10, 1), (20, 2);
            INSERT INTO CONTENT_WORD_LIST (word_id, unit_id, word, meaning, part_of_speech, etymology_split, build_body)
            VALUES (1, 10, 'apple', '사과', 'n', NULL, NULL),
                   (2, 10, 'return', '돌아오다', 'v', 're.turn', 'turn'),
                   (3, 10, 'cat', '고양이', 'n', NULL, NULL),
                   (4, 20, 'dog', '개', 'n', NULL, NULL);
            INSERT INTO CONTENT_WORD_BUILD_PART VALUES (2, 2, 's', '복수', 'R', 'turns', 'x', NULL),
                                                       (2, 1, 're', '다시', 'L', 'return', '다시 돌다', NULL);
            INSERT INTO CONTENT_READING_UNIT VALUES (7, 3, 2, 'The Fox', NULL, NULL, 'a.mp3', 12, 1, '2024-01-01', NULL, NULL);
            """);
        var reader = new ContentDbReader(DbPath);

        // For course number 3001 and range 2 to 5, return and cat (words 2 and 3) fall inside.
        // Apple (1) falls below the range, and dog belongs to course 3002.
        var words = await reader.GetWordsByRangeAsync(3001, 2, 5);

        Assert.Equal(["return", "cat"], words.Select(w => w.Word));
        var ret = words[0];
        Assert.Equal((2, 10, "돌아오다", "v", "re.turn"), (ret.WordId, ret.UnitId, ret.Meaning, ret.PartOfSpeech, ret.EtymologySplit));
        // Parts come back by attach_order, so re (1) comes before s (2) despite the insert order.
        Assert.Equal(["re", "s"], ret.BuildParts.Select(p => p.PartText));
        // Side 'L' reads as a prefix.
        Assert.True(ret.BuildParts[0].IsPrefix);
        Assert.Equal("return", ret.BuildParts[0].SurfaceAfter);
        // A word with no build parts gets an empty list, not null.
        Assert.Empty(words[1].BuildParts);

        var unit = await reader.GetReadingUnitByIdAsync(7);
        Assert.NotNull(unit);
        Assert.Equal((3, 2, "The Fox", "a.mp3", 12), (unit.BookId, unit.UnitNo, unit.UnitTitle, unit.AudioUrl, unit.TotalSentences));
        // A NULL story_id comes back as null.
        Assert.Null(unit.StoryId);
        // An unknown unit id yields null.
        Assert.Null(await reader.GetReadingUnitByIdAsync(8));
    }

    [Theory]
    [InlineData("", "''", "")]
    [InlineData(", m_kind TEXT, s_kind TEXT, v_kind TEXT", "NULL, 'S1', 'V2'", "S1V2")]
    public async Task Syntax_sentences_read_with_and_without_kind_columns(string kindColumns, string kindValues, string expectedKinds)
    {
        // With no kind columns, both the column list and the values are empty, so the ''
        // kindValues of the first case is not used.
        var cols = kindColumns.Length == 0 ? "" : ", m_kind, s_kind, v_kind";
        var values = kindColumns.Length == 0 ? "" : ", " + kindValues;
        Seed($"""
            CREATE TABLE CONTENT_SYNTAX_LIST (sentence_id INTEGER, unit_id INTEGER, usage_type TEXT, que_no INTEGER,
                tag_code TEXT, eng_text TEXT, eng_chunk TEXT, kor_text TEXT, kor_chunk TEXT, syntax_chunk TEXT,
                sc_kind TEXT, is_active INTEGER, created_dt TEXT{kindColumns});
            INSERT INTO CONTENT_SYNTAX_LIST (sentence_id, unit_id, usage_type, que_no, tag_code, eng_text, eng_chunk,
                kor_text, kor_chunk, syntax_chunk, sc_kind, is_active, created_dt{cols})
            VALUES (2, 5, 'STUDY', 2, NULL, 'We left.', 'We / left', '우리는 떠났다.', '우리는 / 떠났다', 'S / V', NULL, 1, '' {values}),
                   (1, 5, 'STUDY', 1, 'T1', 'Go.', 'Go', '가라.', '가라', 'V', 'C', 1, '' {values}),
                   (3, 5, 'EXAM', 1, NULL, 'x', 'x', 'x', 'x', 'x', NULL, 1, '' {values}),
                   (4, 5, 'STUDY', 3, NULL, 'x', 'x', 'x', 'x', 'x', NULL, 0, '' {values});
            """);

        // Unit 5 holds four rows; only the active STUDY ones, 1 and 2, are expected.
        var sentences = await new ContentDbReader(DbPath).GetSyntaxStudySentencesAsync(5);

        // The rows are ordered by que_no, so sentence 1 comes first although sentence 2 was
        // inserted first.
        Assert.Equal([1, 2], sentences.Select(s => s.SentenceId));
        // "We / left" splits on the slash with the spaces trimmed.
        Assert.Equal(["We", "left"], sentences[1].GetEngChunks());
        // NULL tag_code and sc_kind come back as empty strings.
        Assert.Equal(("", ""), (sentences[1].TagCode, sentences[1].ScKind));
        // Without the columns, the three kinds join to an empty string. With them, the NULL m_kind
        // adds nothing and S1 and V2 give S1V2.
        Assert.All(sentences, s => Assert.Equal(expectedKinds, s.MKind + s.SKind + s.VKind));
    }
}
