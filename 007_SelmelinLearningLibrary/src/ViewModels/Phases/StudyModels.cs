/*
 * Shared display records: LibraryShelfRow is one named row of cards, and LibraryCoverCard is the
 * face that a nonfiction LibraryBookCard or a fiction ReadingStory becomes through its two Of
 * overloads.
 */
using System;
using System.Collections.Generic;
using Selmelin.WPF.Common.Models.Content.Library;
using Selmelin.WPF.Common.Models.Content.Reading;

namespace Selmelin.Learning.Library.ViewModels.Phases;

/// <summary>책장의 한 칸 — 픽션의 챕터·논픽션의 주제가 같은 무늬를 쓴다.</summary>
public sealed record LibraryShelfRow(
    string ShelfName,
    IReadOnlyList<LibraryBookCardItem> Books,
    string Unit = "권")
{
    /// <summary>
    /// LibraryShelfRow.Empty has no books and no name, so it never shows a sign.
    /// </summary>
    public bool HasSign => Books.Count > 0 && ShelfName.Length > 0;
    /// <summary>
    /// With 3 books and the default unit, this gives "3권".
    /// </summary>
    public string CountText => $"{Books.Count}{Unit}";
    public static LibraryShelfRow Empty { get; } = new("", Array.Empty<LibraryBookCardItem>(), "권");
}

/// <summary>책 한 권을 도서관이 그리는 얼굴 — 픽션의 <see cref="ReadingStory"/>도 이것이 된다.</summary>
public sealed record LibraryCoverCard(
    int Id, int Level, string Kind, string Title, string TitleKor,
    string ImageUrl, string Code, string ArtWord, bool IsReady, string Detail,
    string Lexile = "")
{
    /// <summary>
    /// A book counts as ready only with at least one sentence. ArtWord is empty when the shelf is
    /// missing.
    /// </summary>
    public static LibraryCoverCard Of(LibraryBookCard b, LibraryShelf? shelf) => new(
        b.BookId, b.Level, b.BookKind, b.Title, b.TitleKor, b.ImageUrl,
        b.DisplayCode, shelf?.ShelfNameEn ?? "", b.SentenceCount > 0, $"{b.SentenceCount}문장");

    /// <summary>
    /// A fiction card is always ready, has an empty code and reuses its title as ArtWord.
    /// </summary>
    public static LibraryCoverCard Of(ReadingStory s, ReadingBook book) => new(
        s.StoryId, book.Level, "FICTION", s.Title, s.TitleKor, s.CoverUrl, "", s.Title,
        true, $"{s.UnitCount}챕터", book.LexileText);
}
