/*
 * Builds the fill-in-the-blank display by hand from the view model's sentences and lets the user
 * drag unused choice chips onto blanks. Each sentence becomes a wrapping TextBlock. In it,
 * bracketed words turn into drop-target borders that hold the expected word in Tag. On a drop, the
 * view model judges the word: an accepted word is shown with a ✕ marker, and a rejected one makes
 * the border flash red. Clicking a filled blank empties it and hands the word back through
 * ReturnBlank. A blank's filled state lives only in its text, via the ✕ marker.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Text.RegularExpressions;
using Selmelin.Learning.Grammar.ViewModels.Phases;

namespace Selmelin.Learning.Grammar.Views.Phases;

/// <summary>文法讲解 — 阅读/填空双模式句子展示与拖拽交互。</summary>
public partial class GrammarExplView : UserControl
{
    /// <summary>
    /// Screen position at mouse down, compared on move against the system drag thresholds.
    /// </summary>
    private Point _dragStartPoint;
    /// <summary>
    /// Border of the chip last pressed; it is cleared once the move threshold is passed, so one
    /// press starts at most one drag.
    /// </summary>
    private System.Windows.Controls.Border? _dragSourceChip;

    // 手动构建填空模式 UI 元素
    private static readonly Regex BracketRegex = new(@"\[([^\]]+)\]", RegexOptions.Compiled);

    public GrammarExplView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (DataContext is GrammarExplViewModel vm)
        {
            // Any change to the sentence list rebuilds every sentence block from scratch,
            // replacing the existing blank borders.
            vm.Sentences.CollectionChanged += (_, _) => BuildBlankSentences(vm);
            BuildBlankSentences(vm);
        }
    }

    private void BuildBlankSentences(GrammarExplViewModel vm)
    {
        BlankModeItems.Children.Clear();
        if (vm.Sentences.Count == 0) return;

        foreach (var sentence in vm.Sentences)
        {
            var block = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                FontSize = 16,
                LineHeight = 36,
                Margin = new Thickness(0, 4, 0, 4)
            };

            // Line type T gets a large bold red heading style and E an indented blue style; any
            // other type keeps the defaults set above.
            switch (sentence.LineType)
            {
                case "T":
                    block.FontSize = 20;
                    block.FontWeight = FontWeights.Bold;
                    block.Foreground = new SolidColorBrush(Color.FromRgb(192, 57, 43));
                    block.Margin = new Thickness(0, 12, 0, 8);
                    break;
                case "E":
                    block.Foreground = new SolidColorBrush(Color.FromRgb(41, 128, 185));
                    block.Margin = new Thickness(16, 2, 0, 2);
                    break;
            }

            // 将句子拆分为文字和 [____] 填空
            var lastIndex = 0;
            // For "I [am] here", the match at index 2 with length 4 adds the Run "I " and a blank
            // expecting "am"; lastIndex becomes 6, and " here" is left as the trailing Run.
            foreach (Match m in BracketRegex.Matches(sentence.Sentence))
            {
                // Text between matches is added only when non-empty, so adjacent blanks produce no
                // empty runs.
                if (m.Index > lastIndex)
                    block.Inlines.Add(new Run(sentence.Sentence[lastIndex..m.Index]));

                var blank = CreateBlankTarget(m.Groups[1].Value, vm);
                // InlineUIContainer places the border inside the text flow so it wraps with the
                // words.
                block.Inlines.Add(new InlineUIContainer(blank));
                lastIndex = m.Index + m.Length;
            }
            if (lastIndex < sentence.Sentence.Length)
                block.Inlines.Add(new Run(sentence.Sentence[lastIndex..]));

            BlankModeItems.Children.Add(block);
        }
    }

    private System.Windows.Controls.Border CreateBlankTarget(string expectedWord, GrammarExplViewModel vm)
    {
        var border = new System.Windows.Controls.Border
        {
            MinWidth = 70,
            BorderThickness = new Thickness(0, 0, 0, 2),
            BorderBrush = new SolidColorBrush(Color.FromRgb(51, 51, 51)),
            Margin = new Thickness(4, 0, 4, 0),
            Padding = new Thickness(6, 2, 6, 2),
            CornerRadius = new CornerRadius(4),
            Background = Brushes.Transparent,
            AllowDrop = true,
            Cursor = Cursors.Hand
        };

        // Five non-breaking spaces give an empty blank visible width; clearing a blank restores
        // this same text.
        var inner = new TextBlock
        {
            Text = "\u00A0\u00A0\u00A0\u00A0\u00A0",
            FontSize = 15,
            TextAlignment = TextAlignment.Center
        };
        border.Child = inner;
        // Tag carries the expected word that Blank_Drop later passes to the view model.
        border.Tag = expectedWord;

        border.DragEnter += Blank_DragEnter;
        border.DragLeave += Blank_DragLeave;
        border.Drop += (sender, e) => Blank_Drop(sender, e, vm);
        border.MouseLeftButtonDown += (sender, e) => Blank_Click(sender, e, vm);

        return border;
    }

    // ── 选项芯片拖拽 ────────────────────────────────────

    private void ChoiceChip_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is System.Windows.Controls.Border border)
        {
            var chip = border.DataContext as ChoiceChip;
            // Only unused chips become a drag source; pressing a used chip leaves any earlier
            // source as it was.
            if (chip is { IsUsed: false })
            {
                _dragStartPoint = e.GetPosition(null);
                _dragSourceChip = border;
            }
        }
    }

    private void ChoiceChip_MouseMove(object sender, MouseEventArgs e)
    {
        // Moves without the left button held, or without a pressed chip, are ignored.
        if (e.LeftButton != MouseButtonState.Pressed || _dragSourceChip == null) return;

        var currentPos = e.GetPosition(null);
        var diff = _dragStartPoint - currentPos;

        // A drag begins only after the pointer passes the system minimum drag distance on either
        // axis.
        if (Math.Abs(diff.X) > SystemParameters.MinimumHorizontalDragDistance ||
            Math.Abs(diff.Y) > SystemParameters.MinimumVerticalDragDistance)
        {
            var chip = _dragSourceChip.DataContext as ChoiceChip;
            if (chip is { IsUsed: false })
            {
                // Only the word travels, as string data, and Blank_Drop reads it back with
                // GetData(typeof(string)).
                var data = new System.Windows.DataObject(typeof(string), chip.Word);
                DragDrop.DoDragDrop(_dragSourceChip,
                                    data, System.Windows.DragDropEffects.Move);
            }
            _dragSourceChip = null;
        }
    }

    // ── 空格框拖拽处理 ──────────────────────────────────

    private void Blank_DragEnter(object sender, DragEventArgs e)
    {
        // A filled blank keeps its filled colors instead of taking the hover highlight.
        if (sender is System.Windows.Controls.Border border &&
            border.Child is TextBlock existing &&
            IsFilled(border))
            return; // 已填入的格子不允许再拖

        if (sender is System.Windows.Controls.Border border2)
        {
            border2.Background = new SolidColorBrush(Color.FromRgb(208, 234, 255));
            border2.BorderBrush = new SolidColorBrush(Color.FromRgb(41, 128, 185));
        }
    }

    private void Blank_DragLeave(object sender, DragEventArgs e)
    {
        // Leaving a filled blank must not reset it to the empty-state colors.
        if (sender is System.Windows.Controls.Border border && IsFilled(border))
            return;

        if (sender is System.Windows.Controls.Border border2)
        {
            border2.Background = Brushes.Transparent;
            border2.BorderBrush = new SolidColorBrush(Color.FromRgb(51, 51, 51));
        }
    }

    private void Blank_Drop(object sender, DragEventArgs e, GrammarExplViewModel vm)
    {
        if (sender is not System.Windows.Controls.Border border) return;
        // A filled blank rejects further drops until a click clears it.
        if (IsFilled(border)) return;

        // Missing data becomes an empty string, which is still passed to the view model for
        // judging.
        var droppedWord = e.Data.GetData(typeof(string)) as string ?? "";
        var expectedWord = border.Tag as string ?? "";

        // The view model decides whether the dropped word is accepted for this blank; the view
        // only updates visuals from the result.
        var ok = vm.TryDropOnBlank(droppedWord, expectedWord);
        if (ok)
        {
            // 显示已填入的词 + 删除按钮
            var tb = (TextBlock)border.Child;
            // The ✕ suffix shows a remove hint and is also what IsFilled checks to treat the blank
            // as filled.
            tb.Text = droppedWord + " ✕";
            tb.Foreground = new SolidColorBrush(Color.FromRgb(41, 128, 185));
            border.Background = new SolidColorBrush(Color.FromRgb(234, 244, 255));
            border.BorderBrush = new SolidColorBrush(Color.FromRgb(41, 128, 185));
        }
        else
        {
            // 错误：红色闪烁
            FlashWrong(border);
        }
    }

    private void Blank_Click(object sender, MouseButtonEventArgs e, GrammarExplViewModel vm)
    {
        if (sender is not System.Windows.Controls.Border border) return;
        if (!IsFilled(border)) return;

        // 取消填入：恢复空格
        var tb = (TextBlock)border.Child;
        // Stripping the marker recovers the word, so "am ✕" becomes "am".
        var word = tb.Text.Replace("✕", "").Trim();

        tb.Text = "\u00A0\u00A0\u00A0\u00A0\u00A0";
        tb.Foreground = Brushes.Black;
        border.Background = Brushes.Transparent;
        border.BorderBrush = new SolidColorBrush(Color.FromRgb(51, 51, 51));

        vm.ReturnBlank(word);
    }

    private static bool IsFilled(System.Windows.Controls.Border border)
    {
        // Filled state is read only from the ✕ character in the inner text.
        return border.Child is TextBlock tb && tb.Text.Contains('✕');
    }

    // 错误闪烁
    private async void FlashWrong(System.Windows.Controls.Border border)
    {
        // After 600 ms the border goes back to gray, but only if the blank was not filled in the
        // meantime.
        border.BorderBrush = new SolidColorBrush(Color.FromRgb(231, 76, 60));
        await Task.Delay(600);
        if (!IsFilled(border))
            border.BorderBrush = new SolidColorBrush(Color.FromRgb(51, 51, 51));
    }
}
