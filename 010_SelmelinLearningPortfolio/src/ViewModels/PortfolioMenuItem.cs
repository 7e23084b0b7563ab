using Selmelin.Learning.Contract;
using Selmelin.WPF.Common.ViewModels.Base;

namespace Selmelin.Learning.Portfolio.ViewModels;

/// <summary>
/// 포트폴리오 메뉴 하나.
/// </summary>
public sealed class PortfolioMenuItem : BaseViewModel
{
    /// <summary>메뉴를 가리키는 키.</summary>
    public string Key { get; init; } = "";

    /// <summary>
    /// Text shown for the menu; Key, not this, identifies the item.
    /// </summary>
    public string Label { get; init; } = "";

    /// <summary>아이콘을 고르는 추상 키.</summary>
    public string IconKey { get; init; } = "";

    private bool _isOn;
    /// <summary>현재 보고 있는 메뉴인지.</summary>
    public bool IsOn
    {
        get => _isOn;
        // Raises change only when the value differs, so setting the same value twice is quiet.
        set => SetProperty(ref _isOn, value);
    }
}
