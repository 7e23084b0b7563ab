using System;
using System.Windows;
using System.Windows.Controls;
using Selmelin.Learning.Phonics.ViewModels.Phases;

namespace Selmelin.Learning.Phonics.Views.Phases;

/// <summary>
/// Final Test Write panel. Gives the view model a way to focus the answer
/// box, placing the caret after any text already typed.
/// </summary>
public partial class PhonicsFinalTestWriteView : UserControl
{
    public PhonicsFinalTestWriteView()
    {
        InitializeComponent();

        // Attached again on Loaded, so OnViewLoaded can run more than once for the same view
        // model.
        DataContextChanged += (_, _) => AttachViewModel();
    }

    private PhonicsFinalTestWriteViewModel? Vm => DataContext as PhonicsFinalTestWriteViewModel;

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

        // Focus is posted to the dispatcher so it runs after pending layout, when the answer box
        // can take focus.
        vm.FocusAnswerBox = () => Dispatcher.BeginInvoke(new Action(() =>
        {
            AnswerBox.Focus();
            // Puts the caret after any text already typed rather than at the start.
            AnswerBox.CaretIndex = AnswerBox.Text.Length;
        }));
        vm.OnViewLoaded();
    }
}
