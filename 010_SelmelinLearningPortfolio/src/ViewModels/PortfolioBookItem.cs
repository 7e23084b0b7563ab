using System.Windows.Media;
using Selmelin.Learning.Library.Services;
using Selmelin.WPF.Common.Models.Content.Library;
using Selmelin.WPF.Common.Models.Content.Reading;
using Selmelin.WPF.Common.ViewModels.Base;

namespace Selmelin.Learning.Portfolio.ViewModels;

/// <summary>
/// 서재 왼쪽 단 한 행 — Reading 은 이야기(책+레벨), 논픽션은 책 카드.
/// </summary>
public sealed class PortfolioBookItem : BaseViewModel
{
    private int _recordedCount;
    private bool _isSelected;
    private ImageSource? _cover;

    /// <summary>Reading — 이 이야기(<see cref="ReadingStory"/>).</summary>
    public PortfolioBookItem(ReadingStory story, ReadingBook book)
    {
        Story = story;
        StoryId = story.StoryId;
        BookId = book.BookId;
        Level = book.Level;
        Title = story.Title;
        TitleKor = story.TitleKor;
        // Progress reads "recorded / UnitCount", e.g. 2 recordings in an 8-chapter story show "2 /
        // 8".
        TotalChapters = story.UnitCount;        // 이 이야기의 챕터 수
        CoverUrl = story.CoverUrl;
        // Reading stories always use the FICTION palette at the book's level.
        CoverFill = LibraryCoverColors.Cover("FICTION", book.Level);
        BandFill = LibraryCoverColors.Strip("FICTION", book.Level);
    }

    /// <summary>논픽션 — <see cref="LibraryBookCard"/>.</summary>
    public PortfolioBookItem(LibraryBookCard card)
    {
        Card = card;
        BookId = card.BookId;
        Level = card.Level;
        Title = card.Title;
        TitleKor = card.TitleKor;
        // With one chapter, a nonfiction book shows "0 / 1" or "1 / 1" until more recordings pile
        // up.
        TotalChapters = 1;               // 논픽션은 책 전체가 한 곡
        CoverUrl = card.ImageUrl;
        // Nonfiction colours follow the card's own BookKind rather than a fixed kind.
        CoverFill = LibraryCoverColors.Cover(card.BookKind, card.Level);
        BandFill = LibraryCoverColors.Strip(card.BookKind, card.Level);
    }

    /// <summary>Reading 이야기 원본 — 논픽션이면 null.</summary>
    public ReadingStory? Story { get; }

    /// <summary>논픽션 책 원본 — Reading 이면 null.</summary>
    public LibraryBookCard? Card { get; }
    /// <summary>
    /// A card-built item has Card set and Story null, so this splits the two constructors.
    /// </summary>
    public bool IsNonfiction => Card is not null;

    /// <summary>이야기 식별(Reading: story_id).</summary>
    public int StoryId { get; }

    /// <summary>책 식별 — Reading=레벨 책 id, 논픽션=book_id.</summary>
    public int BookId { get; }

    public int Level { get; }

    public string Title { get; }
    public string TitleKor { get; }
    public string CoverUrl { get; }
    public string LevelText => $"LEVEL {Level}";
    public int TotalChapters { get; }

    public Brush CoverFill { get; }
    public Brush BandFill { get; }

    /// <summary>이 책에 쌓인 녹음 수.</summary>
    public int RecordedCount
    {
        get => _recordedCount;
        set
        {
            // Progress and HasRecording derive from this count, so both are re-announced on every
            // set.
            SetProperty(ref _recordedCount, value);
            OnPropertyChanged(nameof(ProgressText));
            OnPropertyChanged(nameof(HasRecording));
        }
    }

    /// <summary>'녹음 수 / 총 챕터'(예: 2 / 8).</summary>
    public string ProgressText => $"{RecordedCount} / {TotalChapters}";
    public bool HasRecording => RecordedCount > 0;

    /// <summary>지금 고른 책인지.</summary>
    public bool IsSelected { get => _isSelected; set => SetProperty(ref _isSelected, value); }

    /// <summary>커버 이미지. 없으면 null → <c>CoverFill</c>.</summary>
    public ImageSource? Cover { get => _cover; set { SetProperty(ref _cover, value); OnPropertyChanged(nameof(HasCover)); } }
    public bool HasCover => Cover is not null;

    /// <summary>한 줄 설명 — '한글 제목 · 챕터 수 · 녹음 수'.</summary>
    public string Tip => string.Join(" · ", new[] { TitleKor, $"{TotalChapters}챕터",
        HasRecording ? $"녹음 {RecordedCount}" : "녹음 없음" }.Where(s => s.Length > 0));
}
