using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Selmelin.Learning.Contract;
using Selmelin.Learning.Points.ViewModels;
using Selmelin.WPF.Common.Services.Network.ApiClients;

namespace Selmelin.Learning.Points;

/// <summary>Registers the Points app's entries and services.</summary>
public static class PointsModule
{
    /// <summary>Dev/test replay mode.</summary>
    public static bool DevReplay { get; private set; }

    /// <summary>
    /// Dev/test override: when &gt; 0, the reward vault shows this many coins whenever it
    /// would otherwise open with nothing to show.
    /// </summary>
    public static int DevDemoCoins { get; private set; }

    public static IServiceCollection AddPointsModule(
        this IServiceCollection services,
        bool devReplay = false,
        int devDemoCoins = 0)
    {
        // Stored statically, so the last registration wins for every entrance in the process.
        DevReplay = devReplay;
        DevDemoCoins = devDemoCoins;

        // Registered as a singleton; it keeps no state, so one instance serves every open.
        services.AddSingleton<IScreenEntry, PointsEntrance>();
        // Scoped: one overview view model per service scope, shared across opens within that
        // scope.
        services.AddScoped<PointsViewModel>();
        // Transient: a fresh instance per vault.
        services.AddTransient<PointVaultViewModel>();
        services.TryAddSingleton<PointsApiClient>();
        return services;
    }
}
