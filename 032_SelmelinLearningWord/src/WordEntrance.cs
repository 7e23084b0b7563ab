using Microsoft.Extensions.DependencyInjection;
using Selmelin.Learning.Contract;
using Selmelin.Learning.Word.ViewModels;
using Selmelin.Learning.Word.Views;

namespace Selmelin.Learning.Word;

/// <summary>
/// The Learning host's primary seam into a module. Registered as an
/// IScreenEntry singleton, keyed "WORD".
///
/// Flow: resolve the scene VM from request.Services, hand it the request's
/// extra (when it targets this module), initialize it, wrap it in the
/// learning view, return.
/// </summary>
public sealed class WordEntrance : IScreenEntry
{
    /// <summary>
    /// A new array is built on every read; the host matches requests against this single key.
    /// </summary>
    public IReadOnlyList<string> Keys => new[] { "WORD" };

    /// <summary>
    /// Resolves a view model from the request's services per open and
    /// returns the initialized learning view.
    /// </summary>
    public async Task<object> OpenAsync(string key, ScreenRequest request)
    {
        // Pass extra of this module to the view model.
        var viewModel = request.Services.GetRequiredService<WordLearningViewModel>();
        var extra = request.Extra;
        // Extra meant for another module is ignored, leaving the view model's Extra at its own
        // default.
        if (extra != null && extra.Module == "WORD")
            viewModel.Extra = extra; 

        // Initialization completes before the view exists, so first bindings see loaded state.
        await viewModel.InitializeAsync();
        return new WordLearningView { DataContext = viewModel };
    }
}
