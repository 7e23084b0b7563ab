/*
 * Lets the learner type an answer anywhere in the window without first clicking the answer box.
 * When the view loads it hooks the host window's PreviewTextInput and PreviewKeyDown, and hands
 * the view model a callback that focuses the answer box; unloading unhooks them. The window
 * handlers act only while the box lacks keyboard focus: they append typed characters up to
 * MaxInputLength, submit on Enter or trim on Backspace, then mark the event handled so no other
 * element also gets the key.
 */
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Selmelin.Learning.Phonics.ViewModels.Phases;

namespace Selmelin.Learning.Phonics.Views.Phases
{
    public partial class PhonicsBlankFullView : UserControl
    {
        private Window? _window;

        public PhonicsBlankFullView()
        {
            InitializeComponent();
            Unloaded += View_Unloaded;
            // A view model that arrives later still gets the focus callback and OnViewLoaded.
            // Together with the load handler, OnViewLoaded can run more than once for the same
            // view model.
            DataContextChanged += (_, _) => AttachViewModel();
        }

        private PhonicsBlankFullViewModel? Vm => DataContext as PhonicsBlankFullViewModel;

        private void View_Loaded(object sender, RoutedEventArgs e)
        {
            _window = Window.GetWindow(this);
            if (_window != null)
            {
                _window.PreviewTextInput += Window_PreviewTextInput;
                _window.PreviewKeyDown += Window_PreviewKeyDown;
            }

            AttachViewModel();
        }

        private void AttachViewModel()
        {
            var vm = Vm;
            if (vm == null)
                return;

            vm.FocusInputRequested = FocusAnswerBox;
            vm.OnViewLoaded();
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

        private void FocusAnswerBox()
        {
            // The retry task is discarded on purpose, so callers never wait for focus to land.
            _ = FocusAnswerBoxRetryAsync();
        }

        private async Task FocusAnswerBoxRetryAsync()
        {
            // Tries up to ten times, 50 ms apart (about half a second), and stops as soon as the
            // box reports keyboard focus.
            for (var i = 0; i < 10; i++)
            {
                // Input priority runs the focus call after the input work already queued on the
                // dispatcher.
                await Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, () =>
                {
                    AnswerBox.Focus();
                    Keyboard.Focus(AnswerBox);
                });

                if (AnswerBox.IsKeyboardFocused)
                    return;

                await Task.Delay(50);
            }
        }

        private void Window_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            var vm = Vm;
            if (vm == null || vm.IsStartVisible || vm.IsAnswered)
                return;

            // While the box has focus it takes the typing itself, and appending here too would
            // enter each character twice.
            if (AnswerBox.IsKeyboardFocusWithin)
                return;

            // Backspace and similar keys also arrive as control characters in text input, and the
            // key handler deals with them.
            if (string.IsNullOrEmpty(e.Text) || char.IsControl(e.Text[0]))
                return;

            var next = vm.InputText + e.Text;
            // With MaxInputLength 5 and InputText "abcd", typing "ef" gives "abcdef", which is cut
            // to "abcde".
            vm.InputText = next.Length <= vm.MaxInputLength ? next : next[..vm.MaxInputLength];
            AnswerBox.CaretIndex = vm.InputText.Length;
            FocusAnswerBox();
            e.Handled = true;
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            var vm = Vm;
            if (vm == null || vm.IsStartVisible)
                return;

            if (AnswerBox.IsKeyboardFocusWithin)
                return;

            // Unlike typing, Enter is not blocked once the answer is given, so the submit command
            // decides what a second press does.
            if (e.Key == Key.Enter)
            {
                vm.SubmitCommand.Execute(null);
                FocusAnswerBox();
                e.Handled = true;
                return;
            }

            if (e.Key == Key.Back && !vm.IsAnswered && vm.InputText.Length > 0)
            {
                // The range drops the last character, so "cat" becomes "ca".
                vm.InputText = vm.InputText[..^1];
                AnswerBox.CaretIndex = vm.InputText.Length;
                FocusAnswerBox();
                e.Handled = true;
            }
        }
    }
}
