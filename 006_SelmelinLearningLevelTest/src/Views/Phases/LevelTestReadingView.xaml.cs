/*
 * Keeps keyboard focus in the reading answer box and lets Enter submit the translation. It tracks
 * the current view model's PropertyChanged across data context changes and unsubscribes on unload.
 * It moves focus back to the box on load, when the sentence changes and when IsBusy changes.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Selmelin.Learning.LevelTest.ViewModels.Phases;

namespace Selmelin.Learning.LevelTest.Views.Phases;

public partial class LevelTestReadingView : UserControl
{
    private LevelTestReadingViewModel? _vm;

    public LevelTestReadingView()
    {
        InitializeComponent();

        // Input must already work when the phase appears, no click needed.
        Loaded += OnViewLoaded;
        Unloaded += OnViewUnloaded;
        DataContextChanged += OnDataContextChanged;
    }

    private void OnViewLoaded(object sender, RoutedEventArgs e) => TryFocusAnswerBox();

    private void OnViewUnloaded(object sender, RoutedEventArgs e) => UnsubscribeFromViewModel();

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Removing the old handler first stops a swapped-out view model from triggering focus
        // changes in this view.
        UnsubscribeFromViewModel();

        _vm = DataContext as LevelTestReadingViewModel;
        if (_vm is not null)
        {
            _vm.PropertyChanged += OnViewModelPropertyChanged;
        }
    }

    private void UnsubscribeFromViewModel()
    {
        if (_vm is not null)
        {
            _vm.PropertyChanged -= OnViewModelPropertyChanged;
            _vm = null;
        }
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A new sentence (or the busy state changing) means the answer box may be the focus target again.
        if (e.PropertyName is nameof(LevelTestReadingViewModel.Sentence)
            or nameof(LevelTestReadingViewModel.IsBusy))
        {
            TryFocusAnswerBox();
        }
    }

    private void TryFocusAnswerBox()
    {
        // Focus is deferred to Input priority, behind pending binding and layout, so the enabled
        // check sees the box's updated state.
        Dispatcher.BeginInvoke(() =>
        {
            if (ReadingAnswerTextBox.IsEnabled)
            {
                ReadingAnswerTextBox.Focus();
                // Selecting all the text lets a newly typed answer replace any prefilled text.
                ReadingAnswerTextBox.SelectAll();
            }
        }, System.Windows.Threading.DispatcherPriority.Input);
    }

    // Enter submits the translation through the submit command.
    private void AnswerTextBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
        {
            return;
        }

        // Enter is handled before the box sees the key, whether or not the command can execute, so
        // Enter never edits the text.
        e.Handled = true;
        if (DataContext is LevelTestReadingViewModel vm && vm.SubmitCommand.CanExecute(null))
        {
            vm.SubmitCommand.Execute(null);
        }
    }
}
