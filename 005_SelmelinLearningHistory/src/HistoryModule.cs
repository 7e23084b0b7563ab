/*
 * Registers the history screen's services: a view model per scope, this entrance as an
 * IScreenEntry singleton beside any others, and the two API clients it needs.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Selmelin.Learning.Contract;
using Selmelin.Learning.History.ViewModels;
using Selmelin.WPF.Common.Services.Network.ApiClients;

namespace Selmelin.Learning.History;

public static class HistoryModule
{
    public static IServiceCollection AddHistoryModule(this IServiceCollection services)
    {
        services.AddScoped<LearningHistoryViewModel>();
        services.AddSingleton<IScreenEntry, HistoryEntrance>();
        // TryAdd keeps an existing registration of each client rather than adding a second one.
        services.TryAddSingleton<StudentRecordApiClient>();
        services.TryAddSingleton<HomeworkAnswerApiClient>();
        return services;
    }
}
