/*
 * Wraps one awarded recording row for display: award, student, level and duration texts, whether
 * it can be played, and a cover brush chosen from the story's kind and level.
 */
using System.Windows.Media;
using Selmelin.Learning.Library.Services;
using Selmelin.Shared.Academy;
using Selmelin.WPF.Common.ViewModels.Base;

namespace Selmelin.Learning.Portfolio.ViewModels;

/// <summary>
/// 상 받은 곡 한 장 — 커버, 상 이름, 학생 이름, 곡·레벨, 듣기.
/// </summary>
public sealed class PortfolioAwardItem : BaseViewModel
{
    /// <summary>
    /// Backs IsPlaying, which raises change notice through SetProperty so bound playback controls
    /// update.
    /// </summary>
    private bool _isPlaying;

    public PortfolioAwardItem(PortfolioAwardRow row, string title, string chapterText, bool isMine)
    {
        Row = row;
        Title = title;
        ChapterText = chapterText;
        IsMine = isMine;
        // The story id decides fiction or nonfiction; a level of 0 or less is raised to 1, so it
        // gets level 1's color.
        CoverFill = LibraryCoverColors.Cover(
            PortfolioPolicy.IsNonfiction(row.StoryId) ? "NONFICTION" : "FICTION", Math.Max(1, row.Level));
    }

    public PortfolioAwardRow Row { get; }
    public long ResultId => Row.ResultId;

    public string AwardName => Row.AwardName;
    public string StudentName => Row.StudentName;
    public string Title { get; }
    public string ChapterText { get; }
    public string LevelText => $"LEVEL {Row.Level}";
    public string DurationText => PortfolioPolicy.DurationText(Row.DurationSec);
    public bool IsMine { get; }
    public bool CanListen => Row.HasAudio;
    public Brush CoverFill { get; }

    /// <summary>듣기 재생 중인지.</summary>
    public bool IsPlaying { get => _isPlaying; set => SetProperty(ref _isPlaying, value); }
}
