/*
 * Registers the reading module with dependency injection. The view model and its services are
 * scoped, so each scope gets its own instances. The outbox, screen entry and dictionary are
 * singletons exposed through their contract interfaces.
 */
using Microsoft.Extensions.DependencyInjection;
using Selmelin.Learning.Contract;
using Selmelin.Learning.Reading.Services;
using Selmelin.Learning.Reading.ViewModels;

namespace Selmelin.Learning.Reading;

public static class ReadingModule
{
    public static IServiceCollection AddReadingModule(this IServiceCollection services)
    {
        services.AddScoped<ReadingResultStore>();
        services.AddScoped<ReadingSyntaxRule>();
        services.AddScoped<ReadingSyntaxNarrator>();
        services.AddSingleton<IResultOutbox, ReadingResultOutbox>();
        services.AddSingleton<IScreenEntry, ReadingEntrance>();
        services.AddSingleton<IScreenDictionary, ReadingDictionary>();
        services.AddScoped<ReadingLearningViewModel>();
        return services;
    }
}
