/*
 * Registers the level test services, screen entry, resource dictionary and view models, and stores
 * two options as static flags. The API client, session service and outbox are singletons shared by
 * every opening of the screen. Each view model is transient, so every resolution gives a fresh
 * instance.
 */
using Microsoft.Extensions.DependencyInjection;
using Selmelin.Learning.Contract;
using Selmelin.Learning.LevelTest.Services;
using Selmelin.Learning.LevelTest.ViewModels;
using Selmelin.Learning.LevelTest.ViewModels.Phases;

namespace Selmelin.Learning.LevelTest;

public static class LevelTestModule
{
    public static bool SkipPanel { get; private set; }

    /// <summary>When set, the exam view renders inside the desktop window frame.</summary>
    public static bool Windowed { get; private set; }

    public static IServiceCollection AddLevelTestModule(
        this IServiceCollection services,
        bool skipPanel = false,
        bool windowed = false)
    {
        // These flags are static, so each call overwrites the values from the previous call.
        // LevelTestLearningView reads Windowed when it loads, so this registration must run before
        // then.
        SkipPanel = skipPanel;
        Windowed = windowed;

        services.AddSingleton<LevelTestApiClient>();
        services.AddSingleton<LevelTestSessionService>();
        services.AddSingleton<IResultOutbox, Services.LevelTestOutbox>();

        services.AddSingleton<IScreenEntry, LevelTestEntrance>();
        services.AddSingleton<IScreenDictionary, LevelTestDictionary>();

        services.AddTransient<LevelTestLearningViewModel>();
        services.AddTransient<LevelTestSessionStartViewModel>();
        services.AddTransient<LevelTestIntroViewModel>();
        services.AddTransient<LevelTestWordViewModel>();
        services.AddTransient<LevelTestGrammarViewModel>();
        services.AddTransient<LevelTestReadingViewModel>();
        services.AddTransient<LevelTestResultViewModel>();

        return services;
    }
}
