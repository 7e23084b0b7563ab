/*
 * Code-behind for the inline vault: clicks are forwarded to the CoinVaultControl hosted as the
 * Chest element's CoinContent, ending or restarting its animation.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Selmelin.Learning.Points.Views.Controls;

namespace Selmelin.Learning.Points.Views;

public partial class PointVaultView : UserControl
{
    public PointVaultView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Resolved again on each click; null when the content is absent or another type, making the
    /// handlers no-ops.
    /// </summary>
    private CoinVaultControl? Vault => Chest.CoinContent as CoinVaultControl;

    /// <summary>Skip the vault animation to its end.</summary>
    private void OnBoardClick(object sender, MouseButtonEventArgs e)
    {
        Vault?.SkipToEnd();
    }

    /// <summary>Dev/test only — replay the vault animation.</summary>
    private void OnDevReplayClick(object sender, RoutedEventArgs e)
    {
        Vault?.Replay();
    }
}
