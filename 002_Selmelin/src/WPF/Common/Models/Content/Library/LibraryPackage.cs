/*
 * Models a library book package, which is book metadata together with its sentences, words and
 * quizzes, and reads and writes it as JSON. LibraryBookIds decodes numeric ids: ids at or above
 * ChapterMin are chapters whose digits also yield a story and book number, and smaller ids get an
 * EX- code. LibraryPackageJson holds one shared set of serializer options used by ReadBook,
 * ReadShelves and Write. It also has helpers that LibrarySentence uses to turn its JSON-text chunk
 * fields into arrays, so chunks are kept as text on the object but appear in package JSON as real
 * arrays.
 */
using System;
using System.Collections.Generic;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using Selmelin.Shared.Academy;

namespace Selmelin.WPF.Common.Models.Content.Library;

public static class LibraryBookIds
{
    public const int ChapterMin = 10_000_000;

    public static bool IsChapter(int bookId) => bookId >= ChapterMin;
    public static int StoryOf(int chapterId) => chapterId / 10;
    /// <summary>
    /// Because only the last digit is taken, a chapter number within its story is always 0–9.
    /// </summary>
    public static int ChapterNoOf(int chapterId) => chapterId % 10;

    public static int BookOf(int storyId) => storyId / 10000;

    public static int StoryNoOf(int storyId) => storyId % 10000 - 1000;

    /// <summary>
    /// Worked example: chapter id 10_010_012 gives story 1_001_001 (divide by 10), book 100 (story
    /// / 10000), story number 1 (1001 - 1000) and chapter 2 (last digit), so the label is "TALE
    /// 100-1 · CH 2"; a non-chapter id 42 becomes "EX-0042".
    /// </summary>
    public static string LabelOf(int bookId)
        => IsChapter(bookId) ? $"TALE {BookOf(StoryOf(bookId))}-{StoryNoOf(StoryOf(bookId))} · CH {ChapterNoOf(bookId)}" : $"EX-{bookId:0000}";
}

public class LibraryBookPackage
{
    public LibraryBook Book { get; set; } = new();
    public List<LibrarySentence> Sentences { get; set; } = new();
    public List<LibraryWord> Words { get; set; } = new();
    public List<LibraryQuiz> Quizzes { get; set; } = new();
}

public class LibraryBook
{
    public int BookId { get; set; }
    public int Rev { get; set; }
    public int Level { get; set; }
    public int ShelfId { get; set; }
    public string Form { get; set; } = "";
    public string BookKind { get; set; } = "NONFICTION";
    public string Title { get; set; } = "";
    public string TitleKor { get; set; } = "";
    public string? AudioUrl { get; set; }
    public string? ImageUrl { get; set; }
    public string? UpdatedDt { get; set; }
    public int IsActive { get; set; } = 1;

    /// <summary>
    /// Always uses the EX- form padded to at least four digits, even for ids that LabelOf would
    /// label as chapters.
    /// </summary>
    [JsonIgnore]
    public string DisplayCode => $"EX-{BookId:0000}";
}

public static class LibraryForms
{
    public const string Explain = "EXPLAIN";
    public const string Qna = "QNA";
    public const string Person = "PERSON";
    public const string HowTo = "HOWTO";
    public const string Article = "ARTICLE";
    public const string Opinion = "OPINION";

    public static readonly IReadOnlyList<string> All = new[] { Explain, Qna, Person, HowTo, Article, Opinion };
}

public static class LibraryBookKinds
{
    public const string Fiction = "FICTION";
    public const string NonFiction = "NONFICTION";

    public static readonly IReadOnlyList<string> All = new[] { Fiction, NonFiction };
}

public static class LibraryPackageJson
{
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = true,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    public static LibraryBookPackage? ReadBook(string json) => JsonSerializer.Deserialize<LibraryBookPackage>(json, Options);

    public static LibraryShelfPackage? ReadShelves(string json) => JsonSerializer.Deserialize<LibraryShelfPackage>(json, Options);

    public static string Write<T>(T package) => JsonSerializer.Serialize(package, Options);

    /// <summary>
    /// Turns JSON array text into strings; blank input, a JSON null or malformed JSON all give an
    /// empty array instead of throwing. It uses default serializer options, not Options.
    /// </summary>
    internal static string[] ReadArray(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) return Array.Empty<string>();
        try
        {
            return JsonSerializer.Deserialize<string[]>(json) ?? Array.Empty<string>();
        }
        catch (JsonException)
        {
            return Array.Empty<string>();
        }
    }

    /// <summary>
    /// Unlike ReadArray it has no blank check, so an empty string falls into the JsonException
    /// catch and returns an empty array; KorAccepts tests for blank before calling it.
    /// </summary>
    internal static string[][] ReadNested(string json)
    {
        try
        {
            return JsonSerializer.Deserialize<string[][]>(json) ?? Array.Empty<string[]>();
        }
        catch (JsonException)
        {
            return Array.Empty<string[]>();
        }
    }
}

public class LibrarySentence
{
    public int SentenceId { get; set; }
    public int BookId { get; set; }
    public int SentenceNo { get; set; }

    /// <summary>
    /// Hold the chunk arrays as JSON text and are hidden from package JSON; the array properties
    /// below are what gets read and written, and each get re-parses the text.
    /// </summary>
    [JsonIgnore] public string EngChunk { get; set; } = "[]";
    [JsonIgnore] public string KorChunk { get; set; } = "[]";
    [JsonIgnore] public string? KorAccept { get; set; }

    public double? AudioStart { get; set; }
    public double? AudioEnd { get; set; }

    public string EngText { get; set; } = "";
    public string KorText { get; set; } = "";

    [JsonPropertyName("eng_chunk")]
    public string[] EngChunks
    {
        get => LibraryPackageJson.ReadArray(EngChunk);
        // A null array is stored as "[]", so this setter never leaves the text field null.
        set => EngChunk = JsonSerializer.Serialize(value ?? Array.Empty<string>());
    }

    [JsonPropertyName("kor_chunk")]
    public string[] KorChunks
    {
        get => LibraryPackageJson.ReadArray(KorChunk);
        set => KorChunk = JsonSerializer.Serialize(value ?? Array.Empty<string>());
    }

    /// <summary>
    /// Blank KorAccept reads as null, which WhenWritingNull then omits; setting null or an empty
    /// array clears the text to null, so an empty list never reaches the JSON.
    /// </summary>
    [JsonPropertyName("kor_accept")]
    public string[][]? KorAccepts
    {
        get => string.IsNullOrWhiteSpace(KorAccept) ? null : LibraryPackageJson.ReadNested(KorAccept);
        set => KorAccept = value is { Length: > 0 } ? JsonSerializer.Serialize(value) : null;
    }
}

public class LibraryWord
{
    public int BookId { get; set; }
    public int WordNo { get; set; }

    public int? WordId { get; set; }

    public string? Word { get; set; }

    public string? Meaning { get; set; }

    public string? AudioUrl { get; set; }

    public string? Pos { get; set; }

    public int IsKey { get; set; }
    public int? SentenceNo { get; set; }
}

public class LibraryQuiz
{
    public int BookId { get; set; }
    public int QuizNo { get; set; }
    public string QuizType { get; set; } = "";
    public string Question { get; set; } = "";
    public string Answer { get; set; } = "";
    /// <summary>
    /// Explicit names fix the choice keys as choice_1 to choice_4 regardless of the naming policy.
    /// </summary>
    [JsonPropertyName("choice_1")] public string? Choice1 { get; set; }
    [JsonPropertyName("choice_2")] public string? Choice2 { get; set; }
    [JsonPropertyName("choice_3")] public string? Choice3 { get; set; }
    [JsonPropertyName("choice_4")] public string? Choice4 { get; set; }
}
