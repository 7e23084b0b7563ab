/*
 * Listening learning screen whose view model can also be passed in through a constructor.
 */
using System.Windows.Controls;
using Selmelin.WPF.Academy.ViewModels.Academy.Listening;

namespace Selmelin.WPF.Academy.Views.Academy.Listening;

public partial class ListeningLearningView : UserControl
{
    public ListeningLearningView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Chains to this() so the XAML is loaded before DataContext is set.
    /// </summary>
    public ListeningLearningView(ListeningLearningViewModel viewModel) : this()
    {
        DataContext = viewModel;
    }
}
