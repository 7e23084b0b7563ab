/*
 * Registers the portfolio screen entry, the recording stores, the result outbox, the API client
 * and the view model with dependency injection, so that the entrance can resolve the view model
 * from the request's services.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Selmelin.Learning.Contract;
using Selmelin.Learning.Kit.Audio.Recording;
using Selmelin.Learning.Portfolio.Services;
using Selmelin.Learning.Portfolio.ViewModels;
using Selmelin.WPF.Common.Services.Network.ApiClients;

namespace Selmelin.Learning.Portfolio;

/// <summary>
/// 포트폴리오 모듈 — 한 달 동안 읽고 녹음한 기록을 기간별로 다시 열어 보여줘요.
/// </summary>
public static class PortfolioModule
{
    public static IServiceCollection AddPortfolioModule(this IServiceCollection services)
    {
        services.AddSingleton<IScreenEntry, PortfolioEntrance>();
        // TryAdd keeps any recording store registered earlier, so the file-based store is used
        // only when none exists.
        services.TryAddSingleton<IRecordingStore, FileRecordingStore>();
        services.AddSingleton<PortfolioRecordingStore>();

        services.AddSingleton<IResultOutbox, PortfolioResultOutbox>();

        // Scoped, so each service scope gets its own client and view model.
        services.AddScoped<PortfolioApiClient>();
        services.AddScoped<PortfolioViewModel>();

        return services;
    }
}
