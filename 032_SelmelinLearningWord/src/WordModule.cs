using Microsoft.Extensions.DependencyInjection;
using Selmelin.Learning.Contract;
using Selmelin.Learning.Word.Services;
using Selmelin.Learning.Word.ViewModels;
using Selmelin.Learning.Word.ViewModels.Phases;

namespace Selmelin.Learning.Word;

/// <summary>
/// Module-owned DI wiring. Lifetimes follow the data, not the module.
/// </summary>
public static class WordModule
{
    /// <summary>Demo-build flag, set at registration.</summary>
    public static bool BuildDemo { get; private set; }

    /// <summary>No-audio demo flag, set at registration. Paired with
    /// <see cref="BuildDemo"/>.</summary>
    public static bool NoAudioDemo { get; private set; }

    /// <param name="buildDemo">Enables the demo build.</param>
    /// <param name="noAudioDemo">Enables the no-audio demo.</param>
    public static IServiceCollection AddWordModule(
        this IServiceCollection services,
        bool buildDemo = false,
        bool noAudioDemo = false)
    {
        // Static flags hold the last registration's values for the whole process; a second call
        // overwrites them.
        BuildDemo = buildDemo;
        NoAudioDemo = noAudioDemo;

        // Session service, one per process.
        services.AddSingleton<WordSessionService>();

        // Accumulates results for current attempt.
        // Scoped: one scope = one attempt, so per-scope store = per-attempt store.
        services.AddScoped<WordResultStore>();

        // WordResultStore → IResultOutbox mapping, process-lifetime singleton.
        services.AddSingleton<IResultOutbox, WordResultOutbox>();

        // Singleton screen entry, picked up by the host.
        services.AddSingleton<IScreenEntry, WordEntrance>();

        // Scoped like the learning view model, so both resolve as one instance per scope.
        services.AddScoped<WordIntroViewModel>();

        // Scoped container view model for the learning flow.
        services.AddScoped<WordLearningViewModel>();

        // Returned so registration calls can be chained.
        return services;
    }
}
