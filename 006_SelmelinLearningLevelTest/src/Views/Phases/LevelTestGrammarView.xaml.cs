/*
 * Keeps keyboard focus on the grammar answer box and lets Enter submit the answer. It follows the
 * view model through PropertyChanged, re-subscribing whenever the data context changes and
 * dropping the subscription on unload. It moves focus back to the answer box on load, on each new
 * question and whenever IsBusy changes.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Selmelin.Learning.LevelTest.ViewModels.Phases;

namespace Selmelin.Learning.LevelTest.Views.Phases;

public partial class LevelTestGrammarView : UserControl
{
    private LevelTestGrammarViewModel? _vm;

    public LevelTestGrammarView()
    {
        InitializeComponent();

        // Input must already work when the question appears, no click needed.
        Loaded += OnViewLoaded;
        Unloaded += OnViewUnloaded;
        DataContextChanged += OnDataContextChanged;
    }

    private void OnViewLoaded(object sender, RoutedEventArgs e) => TryFocusAnswerBox();

    private void OnViewUnloaded(object sender, RoutedEventArgs e) => UnsubscribeFromViewModel();

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Detaching from the previous view model first stops a replaced data context from still
        // calling into this view.
        UnsubscribeFromViewModel();

        _vm = DataContext as LevelTestGrammarViewModel;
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
        // A new question (or the busy state changing) means the answer box may be the focus target again.
        if (e.PropertyName is nameof(LevelTestGrammarViewModel.QuestionText)
            or nameof(LevelTestGrammarViewModel.IsBusy))
        {
            TryFocusAnswerBox();
        }
    }

    // Focus whichever answer box is showing, selecting any prefilled text.
    private void TryFocusAnswerBox()
    {
        // The work is queued at Input priority so it runs after pending binding and layout work,
        // when the boxes' visibility and enabled state already reflect the new question.
        Dispatcher.BeginInvoke(() =>
        {
            // The short answer box wins when both are visible. If neither is visible, nothing is
            // focused.
            TextBox? target = ShortAnswerTextBox.IsVisible ? ShortAnswerTextBox
                : EssayAnswerTextBox.IsVisible ? EssayAnswerTextBox
                : null;
            if (target is not null && target.IsEnabled)
            {
                target.Focus();
                target.SelectAll();
            }
        }, System.Windows.Threading.DispatcherPriority.Input);
    }

    // Enter submits the answer through the submit command.
    private void AnswerTextBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
        {
            return;
        }

        // Enter is marked handled even when the command cannot run, so the key never reaches the
        // text box, for example as a new line in the essay box.
        e.Handled = true;
        if (DataContext is LevelTestGrammarViewModel vm && vm.SubmitCommand.CanExecute(null))
        {
            vm.SubmitCommand.Execute(null);
        }
    }
}
