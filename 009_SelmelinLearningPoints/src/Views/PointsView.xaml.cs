/*
 * Code-behind for the points view; PointsEntrance supplies its initialized view model as
 * DataContext.
 */
using System.Windows.Controls;

namespace Selmelin.Learning.Points.Views;

public partial class PointsView : UserControl
{
    public PointsView()
    {
        InitializeComponent();
    }
}
