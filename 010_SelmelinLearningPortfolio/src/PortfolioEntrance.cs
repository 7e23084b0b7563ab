using Microsoft.Extensions.DependencyInjection;
using Selmelin.Learning.Contract;
using Selmelin.Learning.Portfolio.ViewModels;
using Selmelin.Learning.Portfolio.Views;

namespace Selmelin.Learning.Portfolio;

/// <summary>
/// "PORTFOLIO" 화면을 여는 진입점 — 뷰모델을 초기화한 뒤 포트폴리오 화면에 꽂아 돌려줘요.
/// </summary>
public sealed class PortfolioEntrance : IScreenEntry
{
    public IReadOnlyList<string> Keys => new[] { "PORTFOLIO" };

    public async Task<object> OpenAsync(string key, ScreenRequest request)
    {
        // Resolved from the request's provider, so a scoped view model comes from the caller's
        // scope.
        var vm = request.Services.GetRequiredService<PortfolioViewModel>();
        // Initialize before attaching, so the view first binds to loaded data.
        await vm.InitializeAsync();
        var view = new PortfolioView();
        view.DataContext = vm;
        return view;
    }
}
