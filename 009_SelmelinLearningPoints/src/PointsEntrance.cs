using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Selmelin.Learning.Contract;
using Selmelin.Learning.Points.ViewModels;
using Selmelin.Learning.Points.Views;
using Selmelin.Learning.Points.Views.Controls;

namespace Selmelin.Learning.Points;

/// <summary>
/// Screen entry for the Points app.
///
/// Two keys:
///   "POINTS"        → the points view (PointsView)
///   "POINT_VAULT"   → the coin vault, shown inline (PointVaultView) or as a popup (PointVaultPopupView)
/// </summary>
public sealed class PointsEntrance : IScreenEntry
{
    public IReadOnlyList<string> Keys => new[] { "POINTS", "POINT_VAULT" };

    public async Task<object> OpenAsync(string key, ScreenRequest request)
    {
        // Any key other than "POINTS" falls through to the vault, including unknown keys.
        if (key == "POINTS")
        {
            var pointsVm = request.Services.GetRequiredService<PointsViewModel>();
            // "ALL" selects every point category for the overview.
            await pointsVm.InitializeAsync("ALL");
            return new PointsView { DataContext = pointsVm };
        }

        // POINT_VAULT
        var vm = request.Services.GetRequiredService<PointVaultViewModel>();
        // The handler is attached before initialization so a close raised during InitializeAsync
        // still reaches the caller; a fresh transient instance means handlers never pile up across
        // opens.
        if (request.OnClose is { } onClose) vm.RequestClose += onClose;
        // Vault may be null; both values then pass as null and the view model decides what an
        // empty reward shows.
        await vm.InitializeAsync(request.Vault?.Coins, request.Vault?.Animate);

        // Dev/test override: PointsModule.DevDemoCoins forces a demo reward when the
        // vault opens with nothing to show.
        if (request.Dev is not null && vm.EarnedPoints <= 0 && PointsModule.DevDemoCoins > 0)
        {
            // Re-initializes the same instance, so the demo amount replaces the empty state and
            // the animation always plays.
            await vm.InitializeAsync(PointsModule.DevDemoCoins, true);
        }

        // Popup requested: host the popup presentation. Otherwise show the inline vault.
        return request.Vault?.Popup == true
            ? new PointVaultPopupView { DataContext = vm }
            : new PointVaultView { DataContext = vm };
    }
}
