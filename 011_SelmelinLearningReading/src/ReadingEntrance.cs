/*
 * Opens the reading screen by timing from entry, resolving the view model from the request's
 * services and handing it any extra data meant for READING. It then awaits the view model's
 * initialization and returns a new view bound to it.
 */
using System.Diagnostics;
using Microsoft.Extensions.DependencyInjection;
using Selmelin.Learning.Contract;
using Selmelin.Learning.Reading.ViewModels;
using Selmelin.Learning.Reading.Views;

namespace Selmelin.Learning.Reading;

public sealed class ReadingEntrance : IScreenEntry
{
    public IReadOnlyList<string> Keys => ["READING"];

    public async Task<object> OpenAsync(string key, ScreenRequest request)
    {
        var clock = new Stopwatch();
        clock.Start();

        var viewModel = request.Services.GetRequiredService<ReadingLearningViewModel>();
        viewModel.EntryClock = clock;
        // Extra data addressed to another module is dropped, so the view model sees null.
        viewModel.Extra = request.Extra?.Module == "READING" ? request.Extra : null;
        await viewModel.InitializeAsync();

        return new ReadingLearningView
        {
            DataContext = viewModel,
        };
    }
}
