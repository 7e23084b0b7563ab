/*
 * Opens the level test screen for the LEVELTEST key by resolving a view model, initializing it and
 * returning a new view bound to it.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Selmelin.Learning.Contract;
using Selmelin.Learning.LevelTest.ViewModels;
using Selmelin.Learning.LevelTest.Views;

namespace Selmelin.Learning.LevelTest;

public sealed class LevelTestEntrance : IScreenEntry
{
    public IReadOnlyList<string> Keys => new[] { "LEVELTEST" };

    public async Task<object?> OpenAsync(string key, ScreenRequest request)
    {
        LevelTestLearningViewModel viewModel = request.Services.GetRequiredService<LevelTestLearningViewModel>();
        // The call is awaited before the view is created, so the view binds to a view model that
        // has finished initializing.
        await viewModel.InitializeAsync();

        return new LevelTestLearningView { DataContext = viewModel };
    }
}
