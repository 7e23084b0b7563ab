/*
 * Builds the blank-filling view of the grammar explanation. Each view-model sentence becomes a
 * wrapped TextBlock, and every bracketed span in it is replaced by an underlined Border target
 * whose Tag holds the bracket contents. Choice chips are dragged onto targets as string data, and
 * the view model's TryDropOnBlank decides whether the word fits; the view then restyles the target
 * or flashes it. A target's filled state lives only in its text, which is the word followed by ✕.
 * Clicking a filled target strips that mark, empties the target and hands the word back through
 * ReturnBlank.
 */
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using Selmelin.WPF.Academy.ViewModels.Academy.Grammar.Phases;
using Selmelin.WPF.Common.Models.Content.Grammar;

namespace Selmelin.WPF.Academy.Views.Academy.Grammar.Phases;

/// <summary>
/// 문법 설명 단계 (GrammarExpl) — 읽기 + 조각 배치.
///   - 우 빈칸: 각 줄의 `[...]` 자리를 빈칸으로 바꿔 표시한다.
///             드래그로 보기조각을 배치하고, 채워진 빈칸을 클릭하면 되돌린다.
/// </summary>
public partial class GrammarExplView : UserControl
{
    /// <summary>빈칸 자리 `[...]` 를 찾는 정규식</summary>
    private static readonly Regex BracketRegex = new(@"\[([^\]]+)\]", RegexOptions.Compiled);

    // ─────────────────────── 드래그 상태 ───────────────────────

    /// <summary>드래그 시작점</summary>
    private Point _dragStartPoint;

    /// <summary>드래그 중인 보기조각 Border</summary>
    private Border? _dragSourceChip;

    public GrammarExplView()
    {
        InitializeComponent();
        // Lines are built once a view model is attached, not in the constructor, because the
        // DataContext is not yet available there.
        DataContextChanged += OnDataContextChanged;
    }

    /// <summary>ViewModel 바인딩 시 빈칸 목록 구축.</summary>
    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Any other DataContext type leaves the existing lines untouched.
        if (DataContext is GrammarExplViewModel vm)
        {
            // 문장 목록 변경 감시
            vm.Sentences.CollectionChanged += (_, _) => BuildBlankSentences(vm);
            // Every change to Sentences rebuilds all lines from scratch, which also discards any
            // filled targets shown before.
            BuildBlankSentences(vm);
        }
    }

    // ─────────────────────── 빈칸 모드 줄 구성 ───────────────────────

    private void BuildBlankSentences(GrammarExplViewModel vm)
    {
        // Clearing first keeps a rebuild from duplicating lines. An empty collection leaves the
        // panel blank.
        BlankModeItems.Children.Clear();
        if (vm.Sentences.Count == 0) return;

        foreach (var sentence in vm.Sentences)
        {
            var lineBlock = new System.Windows.Controls.TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                FontSize = 16,
                LineHeight = 36,
                Margin = new System.Windows.Thickness(0, 4, 0, 4)
            };

            // 유형 T 는 굵은 제목, 유형 E 는 들여쓴 파란 글씨
            if (sentence.LineType == "T")
            {
                // Title lines get a larger bold font and extra space above.
                lineBlock.FontSize = 20;
                lineBlock.FontWeight = FontWeights.Bold;
                lineBlock.Foreground = new SolidColorBrush(Color.FromRgb(0xC0, 0x39, 0x2B));
                lineBlock.Margin = new Thickness(0, 12, 0, 8);
            }
            else if (sentence.LineType == "E")
            {
                // Lines of type E are indented 16 units from the left.
                lineBlock.Foreground = new SolidColorBrush(Color.FromRgb(0x29, 0x80, 0xB9));
                lineBlock.Margin = new Thickness(16, 2, 0, 2);
            }

            // [...] 괄호를 찾아 빈칸으로 바꿈
            int lastIndex = 0;
            // The pattern needs at least one non-] character, so "[]" stays literal text. For "I
            // [am] a [student].", the first match has index 2 and length 4, moving lastIndex to 6.
            // The line becomes "I ", target am, " a ", target student, ".".
            foreach (Match match in BracketRegex.Matches(sentence.Sentence))
            {
                // [...] 앞 텍스트
                if (match.Index > lastIndex)
                {
                    // This is the plain text between the previous bracket, or the line start, and
                    // this one.
                    lineBlock.Inlines.Add(new Run(sentence.Sentence.Substring(lastIndex, match.Index - lastIndex)));
                }

                // 빈칸 대상
                var target = CreateBlankTarget(match.Groups[1].Value, vm);
                lineBlock.Inlines.Add(new InlineUIContainer(target));

                // Resumes scanning just past the closing bracket.
                lastIndex = match.Index + match.Length;
            }

            // 마지막 [...] 뒤 텍스트
            if (lastIndex < sentence.Sentence.Length)
            {
                // When a line ends with a bracket, lastIndex equals the length and no trailing Run
                // is added.
                lineBlock.Inlines.Add(new Run(sentence.Sentence.Substring(lastIndex)));
            }

            BlankModeItems.Children.Add(lineBlock);
        }
    }

    /// <summary>[ _____ ] 빈칸 대상 — 드롭타겟 또는 클릭으로 복귀 받기.</summary>
    private Border CreateBlankTarget(string expectedWord, GrammarExplViewModel vm)
    {
        // The five non-breaking spaces give an empty target its width and contain no ✕, so
        // IsFilled reads it as empty.
        var text = new System.Windows.Controls.TextBlock
        {
            Text = "\u00A0\u00A0\u00A0\u00A0\u00A0",  // 밑줄 역할
            FontSize = 15,
            TextAlignment = TextAlignment.Center
        };

        // Only the bottom border is drawn, giving an underline. Tag carries the expected word that
        // Blank_Drop passes to the view model.
        var target = new Border
        {
            MinWidth = 70,
            BorderThickness = new Thickness(0, 0, 0, 2),
            BorderBrush = new SolidColorBrush(Color.FromRgb(0x33, 0x33, 0x33)),
            Margin = new Thickness(4, 0, 4, 0),
            Padding = new Thickness(6, 2, 6, 2),
            CornerRadius = new CornerRadius(4),
            Background = Brushes.Transparent,
            AllowDrop = true,
            Cursor = Cursors.Hand,
            Child = text,
            Tag = expectedWord    // 정답 단어
        };

        // 드롭 이벤트
        target.DragEnter += Blank_DragEnter;
        target.DragLeave += Blank_DragLeave;
        // The lambdas capture vm, so drops and clicks reach the view model that built this line.
        target.Drop += (sender, e) => Blank_Drop(sender, e, vm);

        // 클릭으로 복귀
        target.MouseLeftButtonDown += (sender, e) => Blank_Click(sender, e, vm);

        return target;
    }

    // ─────────────────────── 보기조각 드래그 시작 ───────────────────────

    private void ChoiceChip_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Used chips cannot start a drag. The press point is taken relative to the window for the
        // threshold test in MouseMove.
        if (sender is Border border && border.DataContext is ChoiceChip chip && !chip.IsUsed)
        {
            _dragStartPoint = e.GetPosition(null);
            _dragSourceChip = border;
        }
    }

    private void ChoiceChip_MouseMove(object sender, MouseEventArgs e)
    {
        // Without a recorded press on an unused chip, mouse movement does nothing.
        if (e.LeftButton != MouseButtonState.Pressed || _dragSourceChip == null) return;

        var pos = e.GetPosition(null);
        // Crossing either axis threshold starts the drag. With a horizontal threshold of 4, moving
        // 5 units sideways is enough even with no vertical movement.
        if (Math.Abs(pos.X - _dragStartPoint.X) > SystemParameters.MinimumHorizontalDragDistance ||
            Math.Abs(pos.Y - _dragStartPoint.Y) > SystemParameters.MinimumVerticalDragDistance)
        {
            // IsUsed is checked again because the chip may have been used between press and move.
            if (_dragSourceChip.DataContext is ChoiceChip chip && !chip.IsUsed)
            {
                var data = new DataObject(typeof(string), chip.Word);
                // DoDragDrop returns when the drag ends. The source is then cleared, so further
                // movement needs a new press to start another drag.
                DragDrop.DoDragDrop(_dragSourceChip, data, DragDropEffects.Move);
            }
            _dragSourceChip = null;
        }
    }

    // ─────────────────────── 빈칸 드롭 ───────────────────────

    private void Blank_DragEnter(object sender, DragEventArgs e)
    {
        // Filled targets keep their filled styling while a chip hovers over them.
        if (sender is Border border && border.Child is System.Windows.Controls.TextBlock && IsFilled(border)) return;
        if (sender is Border border2)
        {
            border2.Background = new SolidColorBrush(Color.FromRgb(0xD0, 0xEA, 0xFF));
            border2.BorderBrush = new SolidColorBrush(Color.FromRgb(0x29, 0x80, 0xB9));
        }
    }

    private void Blank_DragLeave(object sender, DragEventArgs e)
    {
        // 이미 채워진 빈칸은 채움 스타일 유지 (파란 배경 + 테두리)
        if (sender is Border filled && IsFilled(filled)) return;
        // An unfilled target returns to its empty look: transparent background and the original
        // underline brush.
        if (sender is Border border)
        {
            border.Background = Brushes.Transparent;
            border.BorderBrush = new SolidColorBrush(Color.FromRgb(0x33, 0x33, 0x33));
        }
    }

    private void Blank_Drop(object sender, DragEventArgs e, GrammarExplViewModel vm)
    {
        if (sender is not Border target) return;
        // A filled target ignores drops, so a word must be returned by clicking before another is
        // placed.
        if (IsFilled(target)) return;

        // Missing or non-string data becomes "" and is still handed to the view model for judging.
        var word = e.Data.GetData(typeof(string)) as string ?? "";
        var expected = target.Tag as string ?? "";

        if (vm.TryDropOnBlank(word, expected))
        {
            // 성공 — 파란 배경 + 단어(파란 글씨) + ✕
            target.Background = new SolidColorBrush(Color.FromRgb(0xEA, 0xF4, 0xFF));
            target.BorderBrush = new SolidColorBrush(Color.FromRgb(0x29, 0x80, 0xB9));
            // Child is always the TextBlock created in CreateBlankTarget.
            var textBlock = (System.Windows.Controls.TextBlock)target.Child;
            // The appended ✕ is the marker that IsFilled and Blank_Click rely on.
            textBlock.Text = word + " ✕";
            textBlock.Foreground = new SolidColorBrush(Color.FromRgb(0x29, 0x80, 0xB9));
        }
        else
        {
            // 실패 — 오답 플래시
            FlashWrong(target);
        }
    }

    // ─────────────────────── 빈칸 클릭 → 보기조각 복귀 ───────────────────────

    private void Blank_Click(object sender, MouseButtonEventArgs e, GrammarExplViewModel vm)
    {
        if (sender is not Border target) return;
        if (!IsFilled(target)) return;

        var textBlock = (System.Windows.Controls.TextBlock)target.Child;
        // Removing ✕ and trimming recovers the word: "am ✕" becomes "am " and then "am".
        var word = textBlock.Text.Replace("✕", "").Trim();

        // 빈 상태로 되돌림
        textBlock.Text = "\u00A0\u00A0\u00A0\u00A0\u00A0";
        textBlock.Foreground = Brushes.Black;
        target.Background = Brushes.Transparent;
        target.BorderBrush = new SolidColorBrush(Color.FromRgb(0x33, 0x33, 0x33));

        // The view model gets the word back only after the target is reset.
        vm.ReturnBlank(word);
    }

    // ─────────────────────── 상태 확인 ───────────────────────

    private static bool IsFilled(Border border)
    {
        // A target counts as filled exactly when its text contains ✕.
        return border.Child is System.Windows.Controls.TextBlock tb && tb.Text.Contains('✕');
    }

    // ─────────────────────── 오답 플래시 ───────────────────────

    private async void FlashWrong(Border border)
    {
        // The awaited delay resumes on the UI thread, so the brush can be reset afterwards.
        border.BorderBrush = new SolidColorBrush(Color.FromRgb(0xE7, 0x4C, 0x3C));
        await System.Threading.Tasks.Task.Delay(600);
        // If a correct drop filled the target during the 600 ms, its filled border is kept.
        if (!IsFilled(border))
            border.BorderBrush = new SolidColorBrush(Color.FromRgb(0x33, 0x33, 0x33));
    }
}
