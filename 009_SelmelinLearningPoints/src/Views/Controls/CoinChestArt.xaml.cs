/*
 * Code-behind for the treasure chest artwork, which only loads its XAML.
 */
using System.Windows.Controls;

namespace Selmelin.Learning.Points.Views.Controls;

/// <summary>Treasure chest artwork.</summary>
public partial class CoinChestArt : UserControl
{
    public CoinChestArt()
    {
        InitializeComponent();
    }
}
