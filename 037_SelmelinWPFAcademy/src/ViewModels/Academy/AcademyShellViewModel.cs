using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Selmelin.WPF.Academy.ViewModels.Academy.Ebooks;
using Selmelin.WPF.Academy.ViewModels.Layout;
using Selmelin.WPF.Common.ViewModels.Base;

namespace Selmelin.WPF.Academy.ViewModels.Academy;

/// <summary>
/// 로그인 뒤의 홈 화면 — 위쪽 헤더와 그 아래 대시보드(CurrentChild: 정규·원어민 반 대시보드나 전자책 선반).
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
        // 이 PC 의 학습 방식(appsettings.json 'LearningMode', 없으면 Regular)이 대시보드를 고른다.
        CurrentChild = _services.GetRequiredService<IConfiguration>().GetValue<LearningMode>("LearningMode") switch
        {
            LearningMode.School => _services.GetRequiredService<AcademySchoolDashboardViewModel>(),
            LearningMode.Ebooks => _services.GetRequiredService<EbooksShelfViewModel>(),
            _ => _services.GetRequiredService<AcademyDashboardViewModel>(),
        };
        await RefreshCurrentChildAsync();
    }

    public async Task RefreshCurrentChildAsync()
    {
        if (CurrentChild is AcademyDashboardViewModel dashboard)
            await dashboard.LoadDashboardAsync();
        else if (CurrentChild is EbooksShelfViewModel shelf)
            await shelf.LoadShelfAsync();
    }
}
