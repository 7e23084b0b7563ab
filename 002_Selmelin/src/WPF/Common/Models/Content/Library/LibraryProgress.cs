/*
 * Tracks a student's library progress as per-book records, each holding step records with best
 * scores, tries and per-item answer logs down to chunk-level scores. Lookups go by book id and by
 * step code. LibraryStepCodes fixes the five steps in their order and maps each to its index,
 * whether it is scored, and its display name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using Selmelin.Shared.Academy;

namespace Selmelin.WPF.Common.Models.Content.Library;

public class LibraryStudentRecords
{
    public List<LibraryBookRecord> Books { get; set; } = new();

    public List<int> AssignedBookIds { get; set; } = new();

    /// <summary>
    /// Returns the first matching record, or null when the book has none.
    /// </summary>
    public LibraryBookRecord? Of(int bookId) => Books.FirstOrDefault(b => b.BookId == bookId);

    /// <summary>
    /// Counts only completed records whose ids are chapters of the given story; for story
    /// 1_001_001, completed records 10_010_011 and 10_010_012 give 2.
    /// </summary>
    public int DoneChaptersOf(int storyId)
        => Books.Count(b => b.IsCompleted && LibraryBookIds.IsChapter(b.BookId) && LibraryBookIds.StoryOf(b.BookId) == storyId);
}

public class LibraryBookRecord
{
    public int BookId { get; set; }

    public int BookRev { get; set; }

    public int BookLevel { get; set; }
    public string ResultUid { get; set; } = "";
    public int LastStepNo { get; set; }
    public bool IsCompleted { get; set; }
    public List<LibraryStepRecord> Steps { get; set; } = new();

    public LibraryStepRecord? StepOf(string code) => Steps.FirstOrDefault(s => s.StepCode == code);
    /// <summary>
    /// A step counts as done as soon as any record for its code exists, whatever its score.
    /// </summary>
    public bool IsDone(string code) => StepOf(code) is not null;
    /// <summary>
    /// Null both when the step has no record and when its record has no best score.
    /// </summary>
    public int? BestOf(string code) => StepOf(code)?.BestScore;
}

public class LibraryStepRecord
{
    public string StepCode { get; set; } = "";
    public int? BestScore { get; set; }
    public int Tries { get; set; }
    public List<LibraryLogRecord> Logs { get; set; } = new();
}

public class LibraryLogRecord
{
    public string StepCode { get; set; } = "";
    public int ItemNo { get; set; }
    public string ItemText { get; set; } = "";
    public string? MyAnswer { get; set; }
    public string? Answer { get; set; }
    public bool? IsCorrect { get; set; }
    public int? Score { get; set; }
    public string AnsweredAt { get; set; } = "";
    public List<LibraryLogChunkRecord> Chunks { get; set; } = new();
}

public class LibraryLogChunkRecord
{
    public int ChunkNo { get; set; }
    public string EngText { get; set; } = "";
    public string? MyAnswer { get; set; }
    public string? Answer { get; set; }
    public int Score { get; set; }
}

public static class LibraryStepCodes
{
    public const string Read = "READ";
    public const string ReadAlong = "READALONG";
    public const string Words = "WORD";
    public const string Translate = "TRANSLATE";
    public const string Quiz = "QUIZ";

    public static readonly IReadOnlyList<string> InOrder = new[] { Read, ReadAlong, Words, Translate, Quiz };

    /// <summary>
    /// Maps a zero-based position to its code, e.g. 2 gives WORD; positions outside 0–4 throw.
    /// </summary>
    public static string Of(int step) => InOrder[step];

    /// <summary>
    /// The cast works because InOrder is backed by a string array; an unknown code returns -1.
    /// </summary>
    public static int IndexOf(string code) => Array.IndexOf((string[])InOrder, code);

    /// <summary>
    /// Every step except READ is scored.
    /// </summary>
    public static bool HasScore(string code) => code != Read;

    /// <summary>
    /// Unknown codes are returned unchanged; the WORD label comes from ModuleCatalog rather than a
    /// fixed string.
    /// </summary>
    public static string NameOf(string code) => code switch
    {
        Read => "읽기",
        ReadAlong => "따라 읽기",
        Words => ModuleCatalog.Label(Words),
        Translate => "해석",
        Quiz => "퀴즈",
        _ => code,
    };
}
