/*
 * Sends letters typed anywhere in the host window to a view model that fills blanks one letter at
 * a time. On load it hooks the window's preview events, takes keyboard focus and calls
 * OnViewLoaded; unloading unhooks them. The view model decides through CanType whether typing is
 * accepted. Enter submits and Backspace calls BackspaceInput whenever the start screen is hidden.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Selmelin.Learning.Phonics.ViewModels.Phases;

namespace Selmelin.Learning.Phonics.Views.Phases
{
    public partial class PhonicsBlankLettersView : UserControl
    {
        private Window? _window;

        public PhonicsBlankLettersView()
        {
            InitializeComponent();
            Unloaded += View_Unloaded;
            DataContextChanged += (_, _) => AttachViewModel();
        }

        private PhonicsBlankLettersViewModel? Vm => DataContext as PhonicsBlankLettersViewModel;

        private void View_Loaded(object sender, RoutedEventArgs e)
        {
            _window = Window.GetWindow(this);
            if (_window != null)
            {
                _window.PreviewTextInput += Window_PreviewTextInput;
                _window.PreviewKeyDown += Window_PreviewKeyDown;
            }

            Focus();
            Keyboard.Focus(this);
            AttachViewModel();
        }

        private void AttachViewModel()
        {
            Vm?.OnViewLoaded();
        }

        private void View_Unloaded(object sender, RoutedEventArgs e)
        {
            if (_window != null)
            {
                _window.PreviewTextInput -= Window_PreviewTextInput;
                _window.PreviewKeyDown -= Window_PreviewKeyDown;
                _window = null;
            }
        }

        private void Window_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            var vm = Vm;
            if (vm == null || !vm.CanType())
                return;

            if (string.IsNullOrEmpty(e.Text))
                return;

            var ch = e.Text[0];
            // Only the first character is checked, so in "ab" just 'a' is used. Digits and
            // punctuation pass through unhandled.
            if (!char.IsLetter(ch))
                return;

            vm.TypeLetter(ch);
            e.Handled = true;
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            var vm = Vm;
            // Enter and Backspace are gated only by the start screen, not by CanType.
            if (vm == null || vm.IsStartVisible)
                return;

            if (e.Key == Key.Enter)
            {
                vm.SubmitCommand.Execute(null);
                e.Handled = true;
                return;
            }

            if (e.Key == Key.Back)
            {
                vm.BackspaceInput();
                // The key is consumed even when there is nothing left to delete.
                e.Handled = true;
            }
        }
    }
}
