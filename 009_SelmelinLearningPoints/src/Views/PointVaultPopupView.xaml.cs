/*
 * Code-behind for the popup vault presentation: its click handlers reach the CoinVaultControl
 * placed in the Chest element's CoinContent and skip or replay its animation.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Selmelin.Learning.Points.Views.Controls;

namespace Selmelin.Learning.Points.Views;

public partial class PointVaultPopupView : UserControl
{
    public PointVaultPopupView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Null when CoinContent is empty or not a CoinVaultControl, so both handlers then do nothing.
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
