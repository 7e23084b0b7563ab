/*
 * Keeps keyboard focus on the answer box, focusing it and selecting its text when the view loads
 * and whenever the view model reports a change to CurrentWord or IsBusy. The view holds its
 * current view model in one field so that PropertyChanged can be detached when the DataContext
 * changes or the view unloads.
 */
using System.Windows;
using System.Windows.Controls;
using Selmelin.WPF.Academy.ViewModels.Academy.LevelTest.Phases;

namespace Selmelin.WPF.Academy.Views.Academy.LevelTest.Phases
{
    public partial class LevelTestWordView : UserControl
    {
        /// <summary>
        /// The view model whose PropertyChanged is currently subscribed; null when there is none.
        /// </summary>
        private LevelTestWordViewModel? _vm;

        public LevelTestWordView()
        {
            InitializeComponent();

            Loaded += OnViewLoaded;
            Unloaded += OnViewUnloaded;
            DataContextChanged += OnDataContextChanged;
        }

        private void OnViewLoaded(object sender, RoutedEventArgs e)
        {
            TryFocusAnswerBox();
        }

        private void OnViewUnloaded(object sender, RoutedEventArgs e)
        {
            UnsubscribeFromViewModel();
        }

        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Detaching first means a replaced DataContext is left holding no handler into this
            // view.
            UnsubscribeFromViewModel();

            _vm = DataContext as LevelTestWordViewModel;
            if (_vm != null)
            {
                _vm.PropertyChanged += OnViewModelPropertyChanged;
            }
        }

        private void UnsubscribeFromViewModel()
        {
            if (_vm != null)
            {
                _vm.PropertyChanged -= OnViewModelPropertyChanged;
                _vm = null;
            }
        }

        private void OnViewModelPropertyChanged(
            object? sender,
            System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(LevelTestWordViewModel.CurrentWord) ||
                e.PropertyName == nameof(LevelTestWordViewModel.IsBusy))
            {
                // 화면이 다시 활성화될 때도 입력창에 포커스
                TryFocusAnswerBox();
            }
        }

        private void TryFocusAnswerBox()
        {
            // Input priority runs after higher-priority dispatcher work such as binding updates,
            // so an IsEnabled change caused by IsBusy is in place before the check; a disabled box
            // is skipped.
            Dispatcher.BeginInvoke(new System.Action(() =>
            {
                if (AnswerTextBox.IsEnabled)
                {
                    AnswerTextBox.Focus();
                    AnswerTextBox.SelectAll();
                }
            }), System.Windows.Threading.DispatcherPriority.Input);
        }
    }
}
