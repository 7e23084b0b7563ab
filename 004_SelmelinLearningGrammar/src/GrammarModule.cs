/*
 * Registers the grammar module's services, result outbox, screen entry and view model, returning
 * the collection for chaining.
 */
using Microsoft.Extensions.DependencyInjection;
using Selmelin.Learning.Contract;
using Selmelin.Learning.Grammar.Services;
using Selmelin.Learning.Grammar.ViewModels;

namespace Selmelin.Learning.Grammar;

public static class GrammarModule
{
    public static IServiceCollection AddGrammarModule(this IServiceCollection services)
    {
        services.AddSingleton<GrammarSessionService>();
        // The store and view model are scoped, so each scope gets its own instance.
        services.AddScoped<GrammarResultStore>();
        services.AddSingleton<IResultOutbox, GrammarResultOutbox>();
        services.AddSingleton<IScreenEntry, GrammarEntrance>();

        services.AddScoped<GrammarLearningViewModel>();

        return services;
    }
}
