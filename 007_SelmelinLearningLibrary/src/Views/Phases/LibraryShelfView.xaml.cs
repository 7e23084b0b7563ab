using System;
using System.Collections.Specialized;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using Selmelin.Learning.Library.ViewModels.Phases;
using Selmelin.Learning.Kit.Controls;

namespace Selmelin.Learning.Library.Views.Phases
{
    // Walk the shelves, and play the hover-flip opening for the book that was picked.
    public partial class LibraryShelfView : UserControl
    {
        // How far one scroll arrow moves the shelf track.
        private const double ScrollStep = 762d;

        public LibraryShelfView()
        {
            InitializeComponent();

            // Follows the VM's collection; clears opening gesture callbacks on swap.
            DataContextChanged += (_, e) =>
            {
                // Detaching the old view model stops it from raising row changes and opening calls
                // into this view after a swap.
                if (e.OldValue is LibraryShelfBase oldBase)
                {
                    oldBase.Rows.CollectionChanged -= OnRowsChanged;
                    oldBase.PlayOpening = null;
                    oldBase.CancelOpening = null;
                }
                if (e.NewValue is LibraryShelfBase shelfBase)
                {
                    shelfBase.Rows.CollectionChanged += OnRowsChanged;
                    shelfBase.PlayOpening = PlayOpeningAsync;
                    shelfBase.CancelOpening = ResetOpening;
                }
            };
        }

        /// <summary>
        /// Set on click and read later when the view model asks for the opening, so the opening
        /// always uses the most recently clicked card.
        /// </summary>
        private System.Windows.FrameworkElement? _clicked;

        // Book click for the hover-flip opening.
        private void OnBookClick(object sender, RoutedEventArgs e)
        {
            if (sender is Button button && button.Content is FrameworkElement card)
            {
                _clicked = card;
            }
        }

        // Overlays a snapshot of the clicked card on OpenLayer and flips it open.
        private Task PlayOpeningAsync()
        {
            // With no usable card or no laid-out body, the opening completes at once without
            // animating.
            FrameworkElement? card = _clicked;
            if (card == null
                || !card.IsLoaded
                || Body.ActualWidth <= 0
                || card.ActualWidth <= 0
                || card.DataContext is not LibraryBookCardItem book)
            {
                return Task.CompletedTask;
            }

            // The card's cover position, in the body's coordinates.
            Rect cardBounds = card.TransformToAncestor(Body).TransformBounds(new Rect(card.RenderSize));

            // Snapshot of the card at double resolution.
            RenderTargetBitmap spine = new RenderTargetBitmap(
                (int)Math.Ceiling(card.ActualWidth * 2),
                (int)Math.Ceiling(card.ActualHeight * 2),
                192, 192, PixelFormats.Pbgra32);
            // Render happens before the card is hidden, so the snapshot captures it visible.
            spine.Render(card);
            spine.Freeze();
            Border frame = new Border
            {
                CornerRadius = new CornerRadius(3, 6, 6, 3),
                Background = new ImageBrush(spine) { Stretch = Stretch.Fill },
            };

            // The card is hidden while its snapshot flies; ResetOpening restores it.
            card.Opacity = 0;
            return OpenBookFrame.PlayOpeningAsync(
                OpenLayer,
                new Size(Body.ActualWidth, Body.ActualHeight),
                book.OpenCoverFill,
                frame,
                cardBounds);
        }

        /// <summary>
        /// Clears the overlay and shows the hidden card again, so a cancelled opening leaves the
        /// shelf as it was.
        /// </summary>
        private void ResetOpening()
        {
            OpenLayer.Children.Clear();
            OpenLayer.Visibility = Visibility.Collapsed;
            if (_clicked != null)
            {
                _clicked.Opacity = 1;
            }
        }

        // A new set of rows scrolls back to the top.
        private void OnRowsChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            // Only a Reset scrolls to the top, so adds and removes keep the scroll position.
            if (e.Action == NotifyCollectionChangedAction.Reset)
            {
                Shelves.ScrollToTop();
            }
        }

        // Use arrows to scroll shelf left and right.
        private void OnScrollLeft(object sender, RoutedEventArgs e) => Slide(sender, 1);
        /// <summary>
        /// Scrolling right moves the track left, so the offset becomes more negative.
        /// </summary>
        private void OnScrollRight(object sender, RoutedEventArgs e) => Slide(sender, -1);

        // Size of the shelf or its track changes.
        private void OnShelfSizeChanged(object sender, SizeChangedEventArgs e)
        {
            // The sender is the shelf canvas or the track inside it.
            Canvas? live = sender as Canvas ?? VisualTreeHelper.GetParent((DependencyObject)sender) as Canvas;
            // The shelf canvas carries its arrow in Tag and the track as its first child; anything
            // else is ignored.
            if (live?.Tag is not UIElement arrow || live.Children.Count == 0
                || live.Children[0] is not FrameworkElement track)
            {
                return;
            }

            // The track is wider than the shelf.
            bool overflows = track.ActualWidth > live.ActualWidth + 1;
            arrow.Visibility = overflows ? Visibility.Visible : Visibility.Collapsed;

            // Snap back to the start when everything fits.
            if (!overflows && track.RenderTransform is TranslateTransform transform && transform.X != 0)
            {
                // A zero-length animation replaces any running slide, so a held animation value
                // cannot keep the old offset.
                transform.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(0, TimeSpan.Zero));
            }
        }

        // Slides the track one step, clamped to its ends.
        private static void Slide(object sender, int dir)
        {
            if ((sender as FrameworkElement)?.Tag is not FrameworkElement track
                || track.RenderTransform is not TranslateTransform transform
                || VisualTreeHelper.GetParent(track) is not FrameworkElement clip)
            {
                return;
            }

            // A frozen transform is replaced by an editable copy.
            if (transform.IsFrozen)
            {
                track.RenderTransform = transform = new TranslateTransform(transform.X, 0);
            }

            // The most negative offset, and zero when the track fits. Example: clip 1000, track
            // 2500 gives -1500.
            double right = Math.Min(0, clip.ActualWidth - track.ActualWidth);
            // From X = -1000 a right step would reach -1762 but is clamped to -1500.
            double target = Math.Clamp(transform.X + dir * ScrollStep, right, 0);
            transform.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(
                target,
                TimeSpan.FromSeconds(0.3)) { EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut } });
        }
    }
}
