/*
 * Resolves the grammar view model from the request's services, attaches the extra only when it is
 * an ExtraUnit for GRAMMAR, initializes the model and returns a new view bound to it.
 */
using Microsoft.Extensions.DependencyInjection;
using Selmelin.Learning.Contract;
using Selmelin.Learning.Grammar.ViewModels;
using Selmelin.Learning.Grammar.Views;

namespace Selmelin.Learning.Grammar;

/// <summary>文法学习模块入口点。</summary>
public sealed class GrammarEntrance : IScreenEntry
{
    public IReadOnlyList<string> Keys => new[] { "GRAMMAR" };

    public async Task<object> OpenAsync(string key, ScreenRequest request)
    {
        var vm = request.Services.GetRequiredService<GrammarLearningViewModel>();

        // 注入 ExtraUnit（如存在）
        if (request.Extra is ExtraUnit grammarExtra && grammarExtra.Module == "GRAMMAR")
            vm.Extra = grammarExtra;

        // Initialization is awaited before the view is created, so binding starts only after
        // InitializeAsync completes.
        await vm.InitializeAsync();
        return new GrammarLearningView { DataContext = vm };
    }
}
