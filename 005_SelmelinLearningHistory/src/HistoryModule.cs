using Microsoft.Extensions.DependencyInjection;
using Selmelin.Learning.Contract;
using Selmelin.Learning.History.ViewModels;

namespace Selmelin.Learning.History;

public static class HistoryModule
{
    /// <summary>
    /// The view model is scoped, so each scope gets its own instance; the entrance is a singleton
    /// holding no state of its own.
    /// </summary>
    public static IServiceCollection AddHistoryModule(this IServiceCollection services)
    {
        services.AddScoped<LearningHistoryViewModel>();
        services.AddSingleton<IScreenEntry, HistoryEntrance>();
        return services;
    }
}
