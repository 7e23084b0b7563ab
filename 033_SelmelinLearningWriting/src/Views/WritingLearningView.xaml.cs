/*
 * Hosts the writing learning screen; one constructor also sets the given view model as its
 * DataContext.
 */
using Selmelin.Learning.Writing.ViewModels;

namespace Selmelin.Learning.Writing.Views;

public partial class WritingLearningView : System.Windows.Controls.UserControl
{
    public WritingLearningView()
    {
        InitializeComponent();
    }

    public WritingLearningView(WritingLearningViewModel viewModel) : this()
    {
        DataContext = viewModel;
    }
}
