using Selmelin.WPF.Common.ViewModels.Base;

namespace Selmelin.Learning.Phonics.ViewModels.Phases;

/// <summary>파이널 테스트 쓰기 — 빈칸에 들어갈 철자 보기 하나.</summary>
public class PhonicsFinalTestChoice : BaseViewModel
{
    public string Text { get; init; } = "";

    private bool _isSelected;
    public bool IsSelected { get => _isSelected; set => SetProperty(ref _isSelected, value); }
}
