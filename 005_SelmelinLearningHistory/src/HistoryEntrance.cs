/*
 * Builds the history screen for either listed key: resolves the view model from the request's
 * services, initializes it with a mode chosen from the key, then returns a bound view.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Selmelin.Learning.Contract;
using Selmelin.Learning.History.ViewModels;
using Selmelin.Learning.History.Views;

namespace Selmelin.Learning.History;

public sealed class HistoryEntrance : IScreenEntry
{
    public IReadOnlyList<string> Keys => ["HISTORY", "HOMEWORK_ANSWER"];

    public async Task<object> OpenAsync(string key, ScreenRequest request)
    {
        var vm = request.Services.GetRequiredService<LearningHistoryViewModel>();
        // Any key other than HOMEWORK_ANSWER, HISTORY included, initializes the view model in CAL
        // mode.
        await vm.InitializeAsync(key == "HOMEWORK_ANSWER" ? "HOMEWORK" : "CAL");
        return new LearningHistoryView { DataContext = vm };
    }
}
