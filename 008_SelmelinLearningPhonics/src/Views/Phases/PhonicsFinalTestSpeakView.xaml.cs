using System.Windows;
using System.Windows.Controls;
using Selmelin.Learning.Phonics.ViewModels.Phases;

namespace Selmelin.Learning.Phonics.Views.Phases;

/// <summary>
/// Final Test Speak panel. Bridges the view model and the shared
/// PhonicsCubeBoard: the VM's Set/Roll delegates are wired to the board's
/// methods.
/// </summary>
public partial class PhonicsFinalTestSpeakView : UserControl
{
    public PhonicsFinalTestSpeakView()
    {
        InitializeComponent();

        // Attached again on Loaded, so OnViewLoaded can run more than once for the same view
        // model.
        DataContextChanged += (_, _) => AttachViewModel();
    }

    private PhonicsFinalTestSpeakViewModel? Vm => DataContext as PhonicsFinalTestSpeakViewModel;

    private void View_Loaded(object sender, RoutedEventArgs e)
    {
        AttachViewModel();
    }

    private void AttachViewModel()
    {
        var vm = Vm;

        if (vm == null)
        {
            return;
        }

        // Delegates are set before OnViewLoaded so the view model can drive the cube board as soon
        // as it is told the view exists.
        vm.SetWordCubesAsync = CubeBoard.SetWordCubesAsync;
        vm.RollCubesAsync = CubeBoard.RollCubesAsync;
        vm.OnViewLoaded();
    }
}
