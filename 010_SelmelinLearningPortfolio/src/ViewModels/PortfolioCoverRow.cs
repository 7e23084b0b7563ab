using System.Windows.Media;
using Selmelin.Learning.Library.Services;
using Selmelin.Shared.Academy;
using Selmelin.WPF.Common.ViewModels.Base;

namespace Selmelin.Learning.Portfolio.ViewModels;

/// <summary>
/// 커버가 붙는 행의 공통 부분 — 기본 커버 색과 받아 온 커버 이미지.
/// </summary>
public abstract class PortfolioCoverRow : BaseViewModel
{
    private ImageSource? _cover;

    protected PortfolioCoverRow(int storyId, int level)
    {
        // Nonfiction is decided from the story id; level is clamped to at least 1 so a 0 or
        // negative level still picks a colour.
        CoverFill = LibraryCoverColors.Cover(
            PortfolioPolicy.IsNonfiction(storyId) ? "NONFICTION" : "FICTION", Math.Max(1, level));
    }

    public Brush CoverFill { get; }

    /// <summary>커버 이미지. 없으면 null → <c>CoverFill</c>.</summary>
    public ImageSource? Cover { get => _cover; set { SetProperty(ref _cover, value); OnPropertyChanged(nameof(HasCover)); } }
    public bool HasCover => Cover is not null;
}
