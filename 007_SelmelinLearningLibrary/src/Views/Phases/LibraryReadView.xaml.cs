/*
 * Shows a reading passage one page at a time, with sentences and glossed words that can be tapped.
 * Paging builds a trial document from each sentence not yet placed, forces a layout, and keeps the
 * sentences whose last character still ends inside the viewer; it then hands the page starts to
 * the view model and renders the current page. BuildDocument refills the span and word-run maps on
 * every call, and Restyle, the tap handlers and DrawMarks all read those maps, so they only
 * describe the document built most recently. Each model property change decides how much is
 * redone: a new page, a restyle with fresh marks, or only fresh marks, which are drawn after
 * layout on two overlay canvases.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using Selmelin.Learning.Library.ViewModels.Phases;

namespace Selmelin.Learning.Library.Views.Phases;

/// <summary>
/// The read phase.
///
/// The passage is split into pages of whole sentences:
///  - Paginate measures the rendered layout with TextPointer.GetCharacterRect and starts a new page
///    where a sentence would run past the bottom.
///  - The drop cap is a Floater holding its own paragraph.
///  - The band behind the current sentence and the word bubble are drawn on canvases.
/// </summary>
public partial class LibraryReadView : UserControl
{
    /// <summary>
    /// Body font size and fixed line height in pixels; BlockLineHeight stacking makes every body
    /// line exactly BodyLine tall.
    /// </summary>
    private const double BodySize = 27;
    private const double BodyLine = 50;
    private const double CapSize = 96;
    /// <summary>
    /// Padding added around each line rectangle of the current-sentence band.
    /// </summary>
    private const double BoxPadX = 6;
    private const double BoxPadY = 1;
    /// <summary>
    /// Used as the space between a word and its bubble's tail, as part of the bubble's vertical
    /// padding, and as the smallest viewer size Paginate will measure in.
    /// </summary>
    private const double BubbleGap = 10;

    private LibraryReadViewModel? _vm;
    /// <summary>
    /// Set only when the built document begins at sentence 0 with a drop cap; cleared on every
    /// build.
    /// </summary>
    private Run? _capRun;

    /// <summary>
    /// Keyed by sentence index and holding only the sentences in the last built document, so a
    /// missing key means the sentence is not on it.
    /// </summary>
    private readonly Dictionary<int, Span> _spanOf = [];
    /// <summary>
    /// Maps each glossed word run to its word, for taps and for finding the run of the selected
    /// word.
    /// </summary>
    private readonly Dictionary<Run, LibraryReadWord> _wordRuns = [];

    /// <summary>
    /// True while pages are being measured, so model changes and re-layouts don't start it over.
    /// </summary>
    private bool _paginating;

    public LibraryReadView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Unhooking the old model first keeps a replaced model from still triggering renders.
        if (_vm is not null)
        {
            _vm.PropertyChanged -= OnVmChanged;
        }

        _vm = DataContext as LibraryReadViewModel;

        if (_vm is not null)
        {
            _vm.PropertyChanged += OnVmChanged;
        }

        // If the viewer has no size yet, Paginate returns early and Reader_SizeChanged paginates
        // once it has one.
        Paginate();
    }

    private void OnVmChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Notifications raised during measuring, such as those from SetPages, are ignored;
        // Paginate renders the page itself when it finishes.
        if (_paginating)
        {
            return;
        }

        switch (e.PropertyName)
        {
            // A page change rebuilds the whole document, progress changes restyle and redraw
            // marks, and a word selection only redraws marks.
            case nameof(LibraryReadViewModel.PageIndex):
                RenderPage();
                break;
            case nameof(LibraryReadViewModel.CurrentIndex):
            case nameof(LibraryReadViewModel.HeardCount):
                Restyle();
                DrawMarksSoon();
                break;
            case nameof(LibraryReadViewModel.SelectedWord):
                DrawMarksSoon();
                break;
        }
    }

    private void Spread_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // The clip is tied to the current size, with a 26-pixel corner radius, so it is rebuilt on
        // every resize.
        Spread.Clip = new RectangleGeometry(new Rect(Spread.RenderSize), 26, 26);
    }

    private void Reader_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Page breaks depend on both the viewer's width and height, so any size change
        // repaginates.
        Paginate();
    }

    /// <summary>
    /// Packs as many whole sentences onto a page as the viewer will hold, measured on the live layout.
    /// </summary>
    private void Paginate()
    {
        if (_vm is null || _paginating || Reader.ActualWidth < BubbleGap || Reader.ActualHeight < BubbleGap)
        {
            return;
        }

        _paginating = true;

        try
        {
            var startsPerPage = new List<int>();
            var count = _vm.Lines.Count;
            var at = 0;

            // An empty passage still gets one page starting at 0.
            if (count == 0)
            {
                startsPerPage.Add(0);
            }

            while (at < count)
            {
                startsPerPage.Add(at);
                // Trial documents run from the current start to the end of the passage, so
                // sentences wrap as they would in flowing text.
                Reader.Document = BuildDocument(at, count - 1);
                // Forcing the layout here is what lets GetCharacterRect report real positions in
                // BottomOf.
                Reader.UpdateLayout();

                // fit starts at the page's first sentence, so every page holds at least one
                // sentence even if it overflows, and the loop always advances.
                var fit = at;

                for (var k = at; k < count; k++)
                {
                    // Sentences flow in order, so the first one ending below the viewer ends the
                    // page; with ActualHeight 500 and bottoms of 240, 450 and 520, two sentences
                    // go on this page and the next page starts at the third.
                    if (BottomOf(k) > Reader.ActualHeight)
                    {
                        break;
                    }

                    fit = k;
                }

                at = fit + 1;
            }

            _vm.SetPages(startsPerPage);
        }
        finally
        {
            _paginating = false;
        }

        // Rendering runs after the flag is cleared, so the final document, its styling and its
        // marks are built normally.
        RenderPage();
    }

    private double BottomOf(int sentence)
    {
        if (!_spanOf.TryGetValue(sentence, out var span))
        {
            // A sentence that cannot be measured counts as not fitting, which ends the page after
            // the sentences before it.
            return double.MaxValue;
        }

        // Reading backward from ContentEnd gives the sentence's last character, whose bottom is
        // how far the sentence reaches.
        var rect = span.ContentEnd.GetCharacterRect(LogicalDirection.Backward);
        // Adds 7 pixels of slack: a bottom of 494 in a 500-high viewer gives 501 and does not fit.
        return rect.IsEmpty
            ? double.MaxValue
            : rect.Bottom + 1 + 6;
    }

    private void RenderPage()
    {
        if (_vm is null)
        {
            return;
        }

        // Rebuilding replaces the maps, so Restyle and the queued marks work on this page's spans.
        Reader.Document = BuildDocument(_vm.PageFirst, _vm.PageLast);
        Restyle();
        DrawMarksSoon();
    }

    /// <summary>
    /// Builds the document for the given sentences, one span per sentence, and records the spans and
    /// word runs for styling and hit testing.
    /// </summary>
    private FlowDocument BuildDocument(int first, int last)
    {
        // Cleared first so the maps hold only this document's elements.
        _spanOf.Clear();
        _wordRuns.Clear();
        _capRun = null;

        var document = new FlowDocument
        {
            PagePadding = new Thickness(0),
            FontFamily = (FontFamily)FindResource("LibraryBookFont"),
            FontSize = BodySize,
            LineHeight = BodyLine,
            LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
            Foreground = Paint("LibraryRdInk"),
            TextAlignment = TextAlignment.Left,
            IsHyphenationEnabled = false,
            IsOptimalParagraphEnabled = false,
        };

        var paragraph = new Paragraph { Margin = new Thickness(0) };

        // Stops at the end of the lines even when last lies past it.
        for (var i = first; i <= last && _vm is not null && i < _vm.Lines.Count; i++)
        {
            var text = _vm.Lines[i].Eng;
            var from = 0;

            // Only the passage's first sentence gets a drop cap, and only if it starts with a
            // letter and has more than one character; that letter then sits outside the sentence
            // span.
            if (i == 0 && text.Length > 1 && char.IsLetter(text[0]))
            {
                paragraph.Inlines.Add(DropCap(text[..1]));
                from = 1;
            }

            // Tag carries the sentence index for Sentence_Up and Sentence_Enter.
            var span = new Span
            {
                Cursor = Cursors.Hand,
                Tag = i,
            };

            var sentence = i;
            // Words are laid out in the order they are listed, and text before, between and after
            // them becomes plain runs.
            var runs = _vm.Words.Where(w => w.SentenceIndex == sentence);

            foreach (var word in runs)
            {
                // Clamping to from trims the drop-cap letter or any overlap with the previous
                // word, and clamping end keeps the range inside the text; a word at Start 0,
                // Length 5 in sentence 0 with a drop cap becomes text[1..5].
                var start = Math.Max(word.Start, from);
                var end = Math.Min(word.Start + word.Length, text.Length);

                // A word lying wholly before from or past the text is skipped.
                if (end <= start)
                {
                    continue;
                }

                if (start > from)
                {
                    span.Inlines.Add(new Run(text[from..start]));
                }

                span.Inlines.Add(WordRun(text[start..end], word));
                from = end;
            }

            if (from < text.Length)
            {
                span.Inlines.Add(new Run(text[from..]));
            }

            span.MouseLeftButtonUp += Sentence_Up;
            span.MouseEnter += Sentence_Enter;
            span.MouseLeave += Sentence_Leave;

            paragraph.Inlines.Add(span);
            _spanOf[i] = span;

            // Sentences are joined by a single space, with none after the last.
            if (i < last)
            {
                paragraph.Inlines.Add(new Run(" "));
            }
        }

        document.Blocks.Add(paragraph);
        return document;
    }

    /// <summary>
    /// The first letter of the passage, set large in a floater at the left so the text runs beside it.
    /// </summary>
    private Floater DropCap(string letter)
    {
        // Tag 0 lets a tap on the cap reach sentence 0 through Sentence_Up, since the cap sits
        // outside that sentence's span.
        _capRun = new Run(letter)
        {
            Cursor = Cursors.Hand,
            Tag = 0,
        };
        _capRun.MouseLeftButtonUp += Sentence_Up;

        var weight = FontWeights.SemiBold;
        var typeface = new Typeface((FontFamily)FindResource("LibraryBookFont"), FontStyles.Normal, weight, FontStretches.Normal);

        // Measures the letter at the cap size with the same font and weight, scaled for the
        // display DPI; a width of 57.3 gives a floater 60 wide.
        var formatted = new FormattedText(
            letter,
            System.Globalization.CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight,
            typeface,
            CapSize,
            Brushes.Black,
            VisualTreeHelper.GetDpi(this).PixelsPerDip);

        // MaxHeight stacking lets the large letter use its own height instead of the body's fixed
        // line height.
        var block = new Paragraph(_capRun)
        {
            Margin = new Thickness(0),
            FontSize = CapSize,
            FontWeight = weight,
            LineStackingStrategy = LineStackingStrategy.MaxHeight,
            Foreground = Paint("LibraryRdCap"),
        };

        // A hair of width keeps the glyph's right edge off the edge of its box.
        return new Floater(block)
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            Width = Math.Ceiling(formatted.WidthIncludingTrailingWhitespace) + 2,
            Padding = new Thickness(0),
            Margin = new Thickness(0, 0, 14, 0),
        };
    }

    /// <summary>
    /// Styles a glossed word with a dotted underline and registers it so Word_Up and DrawMarks can
    /// find its word.
    /// </summary>
    private Run WordRun(string text, LibraryReadWord word)
    {
        var run = new Run(text)
        {
            Foreground = Paint("LibraryRdWord"),
            FontWeight = FontWeights.SemiBold,
            Cursor = Cursors.Hand,
            TextDecorations = Underline(Paint("LibraryRdWordLine"), 1.8, 7, dotted: true),
        };

        run.MouseLeftButtonUp += Word_Up;
        _wordRuns[run] = word;
        return run;
    }

    private void Restyle()
    {
        if (_vm is null)
        {
            return;
        }

        // One frozen decoration is shared by every heard sentence.
        var heardLine = Underline(Paint("LibraryRdHeardLine"), 3);

        foreach (var (index, span) in _spanOf)
        {
            var current = index == _vm.CurrentIndex;

            // Only the current sentence takes the ink meant for the band; finished sentences other
            // than the current one get the heard underline.
            span.Foreground = Paint(current ? "LibraryRdInkOnBand" : "LibraryRdInk");
            span.TextDecorations = !current && _vm.Lines[index].IsDone ? heardLine : null;
            // Clearing Background also drops any hover tint left on a sentence that has just
            // become current.
            span.Background = null;
        }
    }

    private static TextDecorationCollection Underline(Brush brush, double thickness, double offset = 11, bool dotted = false)
    {
        // Round caps on the pen, and round dash caps when dotted, make the dots into circles.
        var pen = new Pen(brush, thickness) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };

        if (dotted)
        {
            pen.DashStyle = DashStyles.Dot;
            pen.DashCap = PenLineCap.Round;
        }

        // Freezing makes the pen and the collection read-only, so one instance can be shared by
        // many runs.
        pen.Freeze();

        var decorations = new TextDecorationCollection
        {
            new TextDecoration(TextDecorationLocation.Underline, pen, offset, TextDecorationUnit.Pixel, TextDecorationUnit.Pixel),
        };

        decorations.Freeze();
        return decorations;
    }

    private void Sentence_Up(object sender, MouseButtonEventArgs e)
    {
        // Matches both sentence spans and the drop-cap run, since each carries an int Tag.
        if (sender is FrameworkContentElement { Tag: int index })
        {
            _vm?.TapSentence(index);
        }

        e.Handled = true;
    }

    private void Word_Up(object sender, MouseButtonEventArgs e)
    {
        if (sender is Run run && _wordRuns.TryGetValue(run, out var word))
        {
            _vm?.TapWord(word);
        }

        // The word run sits inside a sentence span, so handling the event here keeps the span's
        // Sentence_Up from also firing and a word tap does not also tap the sentence.
        e.Handled = true;
    }

    private void Sentence_Enter(object sender, MouseEventArgs e)
    {
        // The current sentence keeps its band and gets no hover tint.
        if (sender is Span { Tag: int index } span && index != _vm?.CurrentIndex)
        {
            span.Background = Paint("LibraryRdHover");
        }
    }

    private void Sentence_Leave(object sender, MouseEventArgs e)
    {
        if (sender is Span span)
        {
            span.Background = null;
        }
    }

    /// <summary>
    /// Repeated calls queue repeated draws, but each draw clears the canvases first, so the last
    /// one wins.
    /// </summary>
    private void DrawMarksSoon()
    {
        // Run after the layout pass, so the line rectangles are already settled.
        Dispatcher.BeginInvoke(DrawMarks, System.Windows.Threading.DispatcherPriority.Loaded);
    }

    private void DrawMarks()
    {
        // Cleared before the guard so old marks vanish even when nothing new is drawn.
        Marks.Children.Clear();
        Bubbles.Children.Clear();

        if (_vm is null || _paginating)
        {
            return;
        }

        // GetCharacterRect rectangles are relative to this scope, so each is transformed into the
        // canvas's coordinates before placing.
        var scope = RenderScope();

        if (_vm.CurrentIndex >= 0 && _spanOf.TryGetValue(_vm.CurrentIndex, out var current))
        {
            var lines = LineRects(current.ContentStart, current.ContentEnd);

            // Sentence one begins in the floater, so the cap gets a band too.
            if (_vm.CurrentIndex == 0 && _capRun is not null)
            {
                lines.AddRange(LineRects(_capRun.ContentStart, _capRun.ContentEnd));
            }

            foreach (var line in lines)
            {
                var origin = scope.TransformToVisual(Marks).Transform(line.TopLeft);

                var band = new Border
                {
                    Width = line.Width + BoxPadX * 2,
                    Height = line.Height + BoxPadY * 2,
                    CornerRadius = new CornerRadius(9),
                    Background = Paint("LibraryRdBand"),
                    Effect = new DropShadowEffect
                    {
                        Color = (Color)FindResource("LibraryRaBandTurnShadowColor"),
                        BlurRadius = 18,
                        ShadowDepth = 6,
                        Direction = 270,
                        Opacity = 0.32,
                    },
                };

                // Offsets by the padding so the band extends evenly around the text.
                Canvas.SetLeft(band, origin.X - BoxPadX);
                Canvas.SetTop(band, origin.Y - BoxPadY);
                Marks.Children.Add(band);
            }
        }

        var word = _vm.SelectedWord;

        if (word is not null)
        {
            // The run is found by comparing words, so no bubble appears when the selected word is
            // not on this page.
            var run = _wordRuns.FirstOrDefault(kv => kv.Value == word).Key;

            if (run is not null)
            {
                var lines = LineRects(run.ContentStart, run.ContentEnd);

                if (lines.Count > 0)
                {
                    // A word broken across lines points the bubble at its first line, centred on
                    // that line's part.
                    var first = lines[0];
                    var origin = scope.TransformToVisual(Bubbles).Transform(first.TopLeft);

                    DrawBubble(word, origin.X + first.Width / 2, origin.Y);
                }
            }
        }
    }

    /// <summary>
    /// Measured and placed by hand, centred above the word and kept within the canvas width, with a
    /// tail pointing down at the word.
    /// </summary>
    private void DrawBubble(LibraryReadWord word, double centerX, double wordTop)
    {
        var stack = new StackPanel();

        if (!string.IsNullOrEmpty(word.PosText))
        {
            stack.Children.Add(new TextBlock
            {
                Text = word.PosText,
                FontFamily = (FontFamily)FindResource("AppFont"),
                FontSize = 12,
                FontWeight = FontWeights.Medium,
                Foreground = Paint("LibraryRdBubbleSoft"),
            });
        }

        stack.Children.Add(new TextBlock
        {
            Text = word.Meaning,
            FontFamily = (FontFamily)FindResource("AppFont"),
            FontSize = 21,
            FontWeight = FontWeights.Bold,
            Foreground = Paint("LibraryRdBubbleInk"),
            Margin = new Thickness(0, 2, 0, 0),
        });

        var box = new Border
        {
            Background = Paint("LibraryRdBubble"),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(16, BubbleGap, 16, BubbleGap + 1),
            Child = stack,
            Effect = new DropShadowEffect { BlurRadius = 16, ShadowDepth = 4, Direction = 270, Opacity = 0.25 },
        };

        // Measured with unlimited space to get its natural size, since it is placed on the canvas
        // by hand and has had no layout pass.
        box.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));

        var size = box.DesiredSize;
        // A centre of 40 and a width of 120 would start at -20, which clamps to 0; when the bubble
        // is wider than the canvas the upper bound is 0 as well.
        var left = Math.Clamp(centerX - size.Width / 2, 0, Math.Max(0, Bubbles.ActualWidth - size.Width));
        // Leaves BubbleGap plus the 8-pixel tail between the bubble's bottom and the word's top.
        var top = wordTop - BubbleGap - 8 - size.Height;

        Canvas.SetLeft(box, left);
        Canvas.SetTop(box, top);

        // The tail stays at the word's centre even when the box is clamped, and starts one pixel
        // inside the box so no seam shows; it is added after the box to draw on top.
        var tail = new Polygon
        {
            Points = [new Point(centerX - 8, top + size.Height - 1), new Point(centerX + 8, top + size.Height - 1), new Point(centerX, top + size.Height + 8)],
            Fill = Paint("LibraryRdBubble"),
        };

        Bubbles.Children.Add(box);
        Bubbles.Children.Add(tail);
    }

    /// <summary>
    /// One rectangle per line: the characters on each line, boxed up.
    /// </summary>
    private static List<Rect> LineRects(TextPointer start, TextPointer end)
    {
        var lines = new List<Rect>();

        // Visits every insertion position from start to end inclusive, taking the character
        // rectangle after each position except at end and before it except at start.
        for (var at = start; at is not null && at.CompareTo(end) <= 0; at = at.GetNextInsertionPosition(LogicalDirection.Forward))
        {
            Merge(at.CompareTo(end) < 0 ? at.GetCharacterRect(LogicalDirection.Forward) : Rect.Empty);
            Merge(at.CompareTo(start) > 0 ? at.GetCharacterRect(LogicalDirection.Backward) : Rect.Empty);
        }

        // Lines that never grew past a single edge have zero width and are dropped.
        return [.. lines.Where(l => l.Width > 0)];

        void Merge(Rect r)
        {
            if (r.IsEmpty)
            {
                return;
            }

            for (var k = 0; k < lines.Count; k++)
            {
                // Rectangles whose tops are within 2 pixels count as one line and widen it to
                // cover both.
                if (Math.Abs(lines[k].Top - r.Top) <= 2)
                {
                    var existing = lines[k];
                    var left = Math.Min(existing.Left, r.Left);
                    var right = Math.Max(existing.Right, r.Right);

                    lines[k] = new Rect(left, existing.Top, right - left, Math.Max(existing.Height, r.Height));
                    return;
                }
            }

            // A new line starts with zero width at the rectangle's left and grows as later edges
            // merge in; edges at x 10, 20 and 30 on one line give a rectangle from 10, 20 wide.
            lines.Add(new Rect(r.Left, r.Top, 0, r.Height));
        }
    }

    /// <summary>
    /// The visual the line rectangles are measured against: the content of the viewer's
    /// PART_ContentHost scroll viewer, or the viewer itself when that is not available.
    /// </summary>
    private Visual RenderScope()
    {
        // The template part is looked up by name, and the viewer itself is used when there is no
        // template or the part is missing.
        return (Reader.Template?.FindName("PART_ContentHost", Reader) as ScrollViewer)?.Content as Visual
            ?? Reader;
    }

    private Brush Paint(string key)
    {
        // FindResource throws when a key is missing, so every brush key used here must exist in
        // the resources.
        return (Brush)FindResource(key);
    }
}
