/*
 * View model for one book cover card in a library list. It wraps a LibraryCoverCard and an
 * optional LibraryBookRecord, and turns them into display text, cover brushes, a tooltip and an
 * open command. The command can run only while the card is ready and not locked. Lock, pick and
 * chapter-progress values arrive through init properties after the constructor. The constructor
 * starts loading the cover image in the background; if that fails, Cover stays null and HasCover
 * stays false.
 */
using System.Windows.Input;
using System.Windows.Media;
using Selmelin.Learning.Library.Services;
using Selmelin.WPF.Common.Models.Content.Library;
using Selmelin.WPF.Common.ViewModels.Base;

namespace Selmelin.Learning.Library.ViewModels.Phases;

public sealed class LibraryBookCardItem : BaseViewModel
{
    public const string TipLocked = "잠김 · 내 레벨 책만 읽을 수 있어요";
    private ImageSource? _cover;

    public LibraryBookCardItem(
         LibraryCoverCard card
        , Func<Task> open
        , Func<string, Task<ImageSource?>> loadImage
        , LibraryBookRecord? record = null
    )
    {
        Card = card;
        Record = record;
        IsDone = record?.IsCompleted ?? false;
        // The can-execute lambda reads IsLocked and IsReady each time it is asked, so an IsLocked
        // value set later in an object initializer still disables opening.
        OpenCommand = new RelayCommand(open, () => IsReady && !IsLocked);

        if (!string.IsNullOrWhiteSpace(card.ImageUrl))
        {
            var task = loadImage(card.ImageUrl);
            // The loader may return null instead of a task; in that case no cover load is started.
            if (task != null)
                _ = ShowCoverAsync(task);
        }
    }

    public LibraryCoverCard Card { get; }
    public string Code => Card.Code;
    public string Title => Card.Title;
    public string TitleKor => Card.TitleKor;
    public string ArtWord => Card.ArtWord;
    public string Lexile => Card.Lexile;
    public bool HasLexile => Card.Lexile.Length > 0;
    public bool IsLocked { get; init; }
    public LibraryBookRecord? Record { get; }

    public bool IsReady => Card.IsReady;
    public bool IsPending => !IsReady;

    /// <summary>
    /// Parts that are null or empty are dropped before joining. The status part is the locked text
    /// when locked, otherwise RecordText when ready, otherwise the pending text.
    /// </summary>
    public string Tip => string.Join(" · ", new[]{Card.TitleKor, Card.Code, Card.Detail
                                                , IsLocked ? TipLocked : IsReady ? RecordText : "준비 중"}
                                                .Where(s => !string.IsNullOrEmpty(s)));

    private string RecordText
    {
        get
        {
            // Chapter counts win over step records. For example, 5 chapters with 2 done and not
            // finished gives the reading text with "2 / 5".
            if (HasChapterProgress)
                return IsDone ? "다 읽음" : ChaptersDone != 0 ? $"읽는 중 · {ChaptersDone} / {ChaptersTotal} 챕터" : "안 읽음";

            if (Record == null || Record.Steps.Count == 0) return "안 읽음";
            // Only steps that have a best score are averaged; for 3 steps with 2 scored, the
            // average of those 2 is appended, while the step count stays 3.
            var scores = Record.Steps.Where(s => s.BestScore != null).Select(s => s.BestScore!.Value).ToList();
            var best = scores.Count > 0 ? " · 최고 " + LibraryBookStartViewModel.PointText(Selmelin.Shared.Scoring.ScorePercent.AverageOf(scores)) : "";
            return IsDone ? "다 읽음" + best : $"읽는 중 · {Record.Steps.Count} 활동{best}";
        }
    }
    public bool IsDone { get; init; }
    public int ChaptersDone { get; init; }
    public int ChaptersTotal { get; init; }
    public bool HasChapterProgress => ChaptersTotal > 0;
    public string ChapterProgressText => $"{ChaptersDone} / {ChaptersTotal}";
    /// <summary>
    /// A finished book shows the full cover brush and an unfinished one shows the strip brush,
    /// while OpenCoverFill always uses the full cover brush.
    /// </summary>
    public Brush CoverFill => IsDone ? LibraryCoverColors.Cover(Card.Kind, Card.Level) : LibraryCoverColors.Strip(Card.Kind, Card.Level);
    public Brush OpenCoverFill => LibraryCoverColors.Cover(Card.Kind, Card.Level);
    public string KindLabel => LibraryCoverColors.KindLabel(Card.Kind);

    public bool IsPicked { get; init; }

    public bool ShowPick => IsPicked && !IsDone;

    public ImageSource? Cover
    {
        get => _cover;
        // HasCover is computed from Cover, so it needs its own change notice for bindings to
        // refresh.
        private set { SetProperty(ref _cover, value); OnPropertyChanged(nameof(HasCover)); }
    }

    public bool HasCover => Cover != null;

    /// <summary>
    /// The task is not awaited by the constructor, so its errors are caught and logged here. On
    /// failure Cover keeps its null value.
    /// </summary>
    private async Task ShowCoverAsync(Task<ImageSource?> task)
    {
        try
        {
            Cover = await task;
        }
        catch (Exception ex)
        {
            Selmelin.WPF.Common.Services.System.AppLog.Warn($"[Library] 표지 그림 못 받음 — 칸 이름으로 ({Card.ImageUrl})", ex);
        }
    }

    public ICommand OpenCommand { get; }
}
