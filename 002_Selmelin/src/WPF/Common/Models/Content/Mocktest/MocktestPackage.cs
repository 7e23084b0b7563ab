/*
 * Models mock-test content and results. A day package groups the passages for one level and day,
 * and each passage carries its sentences, questions and vocabulary words. Sentences reuse
 * LibraryPackageJson.ReadArray to expose JSON-text chunks as arrays, and words split dot-separated
 * etymology strings into parts. Day records store the test score, per-question answers and
 * per-passage step records whose logs reuse the library log type.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Selmelin.WPF.Common.Models.Content.Library;

namespace Selmelin.WPF.Common.Models.Content.Mocktest;

public class MocktestShelfDay
{
    public int LevelNo { get; set; }
    public int DayNo { get; set; }
    public int PassageCount { get; set; }
    public int QuestionCount { get; set; }
    public string TypeTitles { get; set; } = "";
}

public class MocktestDayPackage
{
    public int LevelNo { get; set; }
    public int DayNo { get; set; }
    public List<MocktestPassage> Passages { get; set; } = new();
}

/// <summary>
/// One etymology piece: the text of the part with its matching hint and kind.
/// </summary>
public record MocktestWordPart(string Text, string Hint, string Kind);

public class MocktestPassage
{
    public long PassageId { get; set; }
    public int ExamId { get; set; }
    public string ExamTitle { get; set; } = "";
    public int ExamYear { get; set; }
    public int ExamMonth { get; set; }
    public int SeqNo { get; set; }
    public int QueFrom { get; set; }
    public int QueTo { get; set; }
    public int WordCount { get; set; }
    public string Text { get; set; } = "";
    public string Footnote { get; set; } = "";
    public string KorText { get; set; } = "";
    public string AudioUrl { get; set; } = "";
    public List<MocktestSentence> Sentences { get; set; } = new();
    public List<MocktestQuestion> Questions { get; set; } = new();
    public List<MocktestWord> Words { get; set; } = new();
}

public class MocktestWord
{
    public long WordId { get; set; }
    public long PassageId { get; set; }
    public int WordNo { get; set; }
    public long SentenceId { get; set; }
    public string Word { get; set; } = "";
    public string Meaning { get; set; } = "";
    public string AudioUrl { get; set; } = "";
    public string EtymologySplit { get; set; } = "";
    public string EtymologyHints { get; set; } = "";
    public string EtymologyKinds { get; set; } = "";
    public string EtymologyNote { get; set; } = "";

    /// <summary>
    /// Since Parts is empty unless there are at least two pieces, this is true exactly when Parts
    /// has any entries; each check rebuilds Parts.
    /// </summary>
    public bool IsSplit => Parts.Count >= 2;

    public IReadOnlyList<MocktestWordPart> Parts
    {
        get
        {
            // No split text means no parts, regardless of hints and kinds.
            if (string.IsNullOrWhiteSpace(EtymologySplit)) return System.Array.Empty<MocktestWordPart>();
            var splits = EtymologySplit.Split('.');
            var hints = EtymologyHints.Split('.');
            var kinds = EtymologyKinds.Split('.');
            // All three strings must split into the same number of pieces, at least two; "un.do"
            // with hints "a.b" and kinds "p.r" gives two parts, while hints "a.b.c" gives none. An
            // empty hint string splits into one piece, so it also yields nothing.
            if (splits.Length < 2 || hints.Length != splits.Length || kinds.Length != splits.Length)
                return System.Array.Empty<MocktestWordPart>();
            // Pairs pieces by position and builds a new list on every access.
            return splits.Select((t, i) => new MocktestWordPart(t, hints[i], kinds[i])).ToList();
        }
    }
}

public class MocktestSentence
{
    public long SentenceId { get; set; }
    public long PassageId { get; set; }
    public int SentenceNo { get; set; }
    public int ParaNo { get; set; }
    public string EngText { get; set; } = "";
    public string KorText { get; set; } = "";
    /// <summary>
    /// Unlike LibrarySentence, these array properties have no explicit JSON names, so they follow
    /// the serializer's naming policy; the raw text fields below are ignored.
    /// </summary>
    public string[] EngChunks
    {
        get => LibraryPackageJson.ReadArray(EngChunk);
        set => EngChunk = JsonSerializer.Serialize(value ?? System.Array.Empty<string>());
    }

    public string[] KorChunks
    {
        get => LibraryPackageJson.ReadArray(KorChunk);
        set => KorChunk = JsonSerializer.Serialize(value ?? System.Array.Empty<string>());
    }

    /// <summary>
    /// Default to empty text, which ReadArray turns into an empty array.
    /// </summary>
    [JsonIgnore] public string EngChunk { get; set; } = "";
    [JsonIgnore] public string KorChunk { get; set; } = "";

    /// <summary>
    /// True only when both sides have chunks and the counts match, so each English chunk has a
    /// Korean partner; each call parses both texts.
    /// </summary>
    [JsonIgnore]
    public bool HasChunks => EngChunks.Length > 0 && EngChunks.Length == KorChunks.Length;

    public double? AudioStart { get; set; }
    public double? AudioEnd { get; set; }
}

public class MocktestQuestion
{
    public long QuestionId { get; set; }
    public long PassageId { get; set; }
    public int QueNo { get; set; }
    public string TypeCode { get; set; } = "";
    public string TypeTitle { get; set; } = "";
    public string Direction { get; set; } = "";
    public int AnswerNo { get; set; }
    public string Choice1 { get; set; } = "";
    public string Choice2 { get; set; } = "";
    public string Choice3 { get; set; } = "";
    public string Choice4 { get; set; } = "";
    public string Choice5 { get; set; } = "";
    public int Points { get; set; }

    /// <summary>
    /// Always five entries in fixed order, empty strings included, in a new array on each access.
    /// </summary>
    public IReadOnlyList<string> Choices => new[] { Choice1, Choice2, Choice3, Choice4, Choice5 };
}

public class MocktestDayRecord
{
    public int LevelNo { get; set; }
    public int DayNo { get; set; }

    /// <summary>
    /// The test counts as taken once a score is set, including a score of 0.
    /// </summary>
    public bool TestDone => TestScore.HasValue;
    public int? TestScore { get; set; }
    public int TestTotal { get; set; }
    public int TestCorrect { get; set; }
    public int TestSec { get; set; }
    public int LastStepNo { get; set; }
    public bool IsCompleted { get; set; }
    public string ResultUid { get; set; } = "";
    public List<MocktestQuestionRecord> Questions { get; set; } = new();
    public List<MocktestStepRecord> Steps { get; set; } = new();
}

public class MocktestQuestionRecord
{
    public long QuestionId { get; set; }
    public long PassageId { get; set; }
    public int MyAnswer { get; set; }
    public bool IsCorrect { get; set; }
    public int SolveSec { get; set; }
}

public class MocktestStepRecord
{
    public long PassageId { get; set; }
    public string StepCode { get; set; } = "";
    public int? BestScore { get; set; }
    public int? ReadSec { get; set; }
    public int? Wpm { get; set; }
    public int Tries { get; set; }
    /// <summary>
    /// Reuses the library log shape, so chunk-level answer logs look the same for both content
    /// types.
    /// </summary>
    public List<Content.Library.LibraryLogRecord> Logs { get; set; } = new();
}
