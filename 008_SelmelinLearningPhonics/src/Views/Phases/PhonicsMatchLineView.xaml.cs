using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Selmelin.Learning.Phonics.ViewModels.Phases;

namespace Selmelin.Learning.Phonics.Views.Phases
{
    /// <summary>
    /// match_line draw-and-release: pressing on a picture or letter starts a
    /// line that follows the pointer; release hands the picture or letter under
    /// the pointer (or null) to the ViewModel, and losing the capture cancels
    /// the drag.
    /// <para>
    /// The drag is a mouse capture on the board rather than WPF DragDrop.
    /// </para>
    /// </summary>
    public partial class PhonicsMatchLineView : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// This is true only between a pick accepted by BeginPick and the release or loss of
        /// capture.
        /// </summary>
        private bool _dragging;

        public PhonicsMatchLineView()
        {
            InitializeComponent();
            // OnViewLoaded may run twice: once on a DataContext change and again on Loaded.
            DataContextChanged += (_, _) =>
                (DataContext as PhonicsMatchLineViewModel)?.OnViewLoaded();
        }

        private void View_Loaded(object sender, RoutedEventArgs e) =>
            (DataContext as PhonicsMatchLineViewModel)?.OnViewLoaded();

        private PhonicsMatchLineViewModel? Vm => DataContext as PhonicsMatchLineViewModel;

        private void Board_MouseDown(object sender, MouseButtonEventArgs e)
        {
            var vm = Vm; if (vm == null) return;
            var p = e.GetPosition(Board);
            // If the ViewModel refuses the pick (BeginPick returns false), no drag starts and the
            // event goes on unhandled.
            if (!vm.BeginPick(EndpointAt(p))) return;
            _dragging = true;
            // The drag flag is set before capture, because CaptureMouse can raise capture events
            // right away.
            vm.DragTo(p.X, p.Y);      // start the line at the pointer
            Board.CaptureMouse();
            e.Handled = true;
        }

        private void Board_MouseMove(object sender, MouseEventArgs e)
        {
            if (!_dragging) return;
            var p = e.GetPosition(Board);
            Vm?.DragTo(p.X, p.Y);
        }

        private void Board_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (!_dragging) return;
            var p = e.GetPosition(Board);
            // The hit test runs before releasing capture, so the release is judged at the
            // pointer's final spot.
            var hit = EndpointAt(p);
            // The flag is cleared before ReleaseMouseCapture, so the LostMouseCapture it raises
            // does not also cancel the drag.
            _dragging = false;
            Board.ReleaseMouseCapture();
            Vm?.ReleaseOn(hit);
            e.Handled = true;
        }

        private void Board_LostCapture(object sender, MouseEventArgs e)
        {
            if (!_dragging) return;
            // Capture taken away without a mouse-up, such as by focus loss, cancels the drag
            // instead of releasing it.
            _dragging = false;
            Vm?.CancelDrag();
        }

        /// <summary>
        /// The picture or letter under a board point, or null.
        /// </summary>
        private object? EndpointAt(Point p)
        {
            // Points outside the board count as a miss; while captured, the pointer can report
            // positions beyond the board's bounds.
            if (p.X < 0 || p.Y < 0 || p.X > Board.ActualWidth || p.Y > Board.ActualHeight) return null;
            DependencyObject? d = Board.InputHitTest(p) as DependencyObject;
            while (d != null)
            {
                // The walk climbs from the hit visual to the first ancestor bound to a picture or
                // letter, so a hit on an inner element still counts.
                if (d is FrameworkElement fe &&
                    (fe.DataContext is PhonicsMatchPicture || fe.DataContext is PhonicsMatchLetter))
                    return fe.DataContext;
                d = VisualTreeHelper.GetParent(d);
            }
            return null;
        }
    }
}
