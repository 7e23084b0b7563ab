using Microsoft.Extensions.DependencyInjection;
using Selmelin.WPF.Academy.ViewModels.Layout;
using Selmelin.WPF.Common.ViewModels.Base;

namespace Selmelin.WPF.Academy.ViewModels.Academy;

/// <summary>
/// 로그인 뒤의 홈 화면 — 위쪽 헤더와 그 아래 대시보드(CurrentChild).
/// 학습을 마친 화면은 RefreshCurrentChildAsync 로 대시보드를 새로 읽힌 뒤 이리 돌아온다.
/// </summary>
public class AcademyShellViewModel : BaseViewModel
{
    private readonly IServiceProvider _services;
    private BaseViewModel? _currentChild;

    public AppHeaderViewModel HeaderVm { get; }

    public BaseViewModel? CurrentChild
    {
        get => _currentChild;
        private set => SetProperty(ref _currentChild, value);
    }

    public AcademyShellViewModel(AppHeaderViewModel headerVm, IServiceProvider services)
    {
        HeaderVm = headerVm;
        _services = services;
    }

    /// <summary>새 학생이 로그인했다 — 대시보드를 그 학생 것으로 다시 읽는다.</summary>
    public async Task ResetForNewLoginAsync()
    {
        CurrentChild = _services.GetRequiredService<AcademyDashboardViewModel>();
        await RefreshCurrentChildAsync();
    }

    public async Task RefreshCurrentChildAsync()
    {
        if (CurrentChild is AcademyDashboardViewModel dashboard)
            await dashboard.LoadDashboardAsync();
    }
}
