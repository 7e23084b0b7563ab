/*
 * Serves both the library key and the Reading2 key. It resolves LibraryLearningViewModel from the
 * request's services, runs the initializer that matches the key, and returns a LibraryLearningView
 * bound to that view model.
 */
using Microsoft.Extensions.DependencyInjection;
using Selmelin.Learning.Contract;
using Selmelin.Learning.Library.ViewModels;
using Selmelin.Learning.Library.Views;

namespace Selmelin.Learning.Library;

/// <summary>라이브러리(LIBRARY)와 그 모의고사 흐름인 리딩2(READING2)를 연다.</summary>
public sealed class LibraryEntrance : IScreenEntry
{
    /// <summary>
    /// A new array is built on each read.
    /// </summary>
    public IReadOnlyList<string> Keys => new[] { ScreenKeys.Library, ScreenKeys.Reading2 };

    public async Task<object> OpenAsync(string key, ScreenRequest request)
    {
        var vm = request.Services.GetRequiredService<LibraryLearningViewModel>();
        // Any key other than Reading2 takes the plain InitializeAsync path.
        if (key == ScreenKeys.Reading2) await vm.InitializeReading2Async();
        else await vm.InitializeAsync();
        return new LibraryLearningView { DataContext = vm };
    }
}
