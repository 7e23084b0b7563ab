/*
 * Registers the writing module's services, plus a screen entry for the key WRITING. That entry
 * resolves the view model, passes on any extra request data whose Module is WRITING, initializes
 * the view model, and returns a view bound to it.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Selmelin.Learning.Contract;
using Selmelin.Learning.Kit.Scoring;
using Selmelin.Learning.Writing.Services;
using Selmelin.Learning.Writing.ViewModels;
using Selmelin.Learning.Writing.Views;

namespace Selmelin.Learning.Writing;

public sealed class WritingEntrance : IScreenEntry
{
    public IReadOnlyList<string> Keys => ["WRITING"];

    public async Task<object> OpenAsync(string key, ScreenRequest request)
    {
        var vm = request.Services.GetRequiredService<WritingLearningViewModel>();
        // Extra data meant for another module is ignored.
        if (request.Extra is { Module: "WRITING" } extra) vm.Extra = extra;
        await vm.InitializeAsync();
        return new WritingLearningView { DataContext = vm };
    }
}

public static class WritingModule
{
    public static IServiceCollection AddWritingModule(this IServiceCollection services)
    {
        services.AddScoped<WritingResultStore>();
        services.AddSingleton<IResultOutbox, WritingResultOutbox>();
        services.AddSingleton<IScreenEntry, WritingEntrance>();
        services.AddScoped<WritingLearningViewModel>();

        // TryAdd keeps any grader registered earlier; otherwise the ScoringService instance also
        // acts as the grader.
        services.TryAddSingleton<IWritingAnswerGrader>(sp => sp.GetRequiredService<ScoringService>());
        services.AddTransient<ViewModels.Phases.WritingStep4_TestViewModel>();
        services.AddTransient<ViewModels.Phases.WritingStep5_ResultViewModel>();

        return services;
    }
}
