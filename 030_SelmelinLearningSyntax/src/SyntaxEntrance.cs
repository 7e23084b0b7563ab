using Microsoft.Extensions.DependencyInjection;
using Selmelin.Learning.Contract;
using Selmelin.Learning.Syntax.ViewModels;
using Selmelin.Learning.Syntax.Views;

namespace Selmelin.Learning.Syntax;

/// <summary>
/// 구문 진입 — ScreenManager 가 호출. 배움터(기존 탑재)에서 열면 ExtraUnit 이 채워져 오고, 단독 실행은 null.
/// </summary>
public sealed class SyntaxEntrance : IScreenEntry
{
    public IReadOnlyList<string> Keys => ["SYNTAX"];

    public async Task<object> OpenAsync(string key, ScreenRequest request)
    {
        var vm = request.Services.GetRequiredService<SyntaxLearningViewModel>();
        var unit = request.Extra;
        // Extra from another module is ignored, so the view model keeps its own default unit.
        if (unit != null && unit.Module == "SYNTAX")
            vm.Extra = unit;
        // ScreenRequest.Dev — 로컬 개발 전용(Launcher).
        if (request.Dev?.Arg is { } devArg && int.TryParse(devArg, out var unitId) && unitId > 0)
            vm.DevUnitId = unitId;
        // Initialization finishes before the view exists, so bindings see a loaded unit on first
        // render.
        await vm.InitializeAsync();
        return new SyntaxLearningView { DataContext = vm };
    }
}
