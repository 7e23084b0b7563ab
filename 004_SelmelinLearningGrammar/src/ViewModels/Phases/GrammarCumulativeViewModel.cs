/*
 * Runs a cumulative review quiz over a list of review items one question at a time, grading each
 * answer and keeping the outcome per question and per grammar tag. Whenever CurrentIndex changes,
 * RefreshChoices shuffles the current item's non-blank choices into Choices and clears the
 * previous input. SubmitCommand runs OnSubmitAsync, which grades through JudgeAsync, appends to
 * four parallel history lists, updates TagResults, and then either advances or invokes
 * OnNextRequested after the last item. Multiple-choice answers are judged locally, while short
 * answers are checked by the grader against accepted answers fetched from the content database.
 */
using System.Collections.ObjectModel;
using System.Windows;
using Selmelin.Learning.Kit.Scoring;
using Selmelin.WPF.Common.Models.Content.Grammar;
using Selmelin.WPF.Common.Services.Database;
using Selmelin.WPF.Common.ViewModels.Base;

namespace Selmelin.Learning.Grammar.ViewModels.Phases;

// 累計テスト画面のViewModel
public class GrammarCumulativeViewModel : BaseViewModel
{
    private readonly ContentDatabaseService _contentDb;
    private readonly IGrammarAnswerGrader _scoring;
    private readonly int _courseId;
    private readonly int _unitId;
    /// <summary>
    /// May be null; it is passed to the grader unchanged.
    /// </summary>
    private readonly int? _studentId;

    /// <summary>
    /// Held by reference as passed in; CurrentIndex indexes it, and its Count caps how many answers
    /// can be recorded.
    /// </summary>
    private readonly List<GrammarReviewItem> _items;
    private int _currentIndex;
    private int? _selectedChoiceNumber;
    private string _studentAnswer = "";
    /// <summary>
    /// True while JudgeAsync is awaited, so a second submit during grading returns early.
    /// </summary>
    private bool _isSubmitting;

    /// <summary>
    /// Invoked after the answer to the last item is recorded, in place of advancing the index.
    /// </summary>
    public Action? OnNextRequested { get; set; }

    public int CurrentIndex
    {
        get => _currentIndex;
        private set
        {
            // Returning on an equal value skips RefreshChoices, which would otherwise reshuffle
            // the choices and wipe the current selection and typed answer.
            if (_currentIndex == value) return;
            SetProperty(ref _currentIndex, value);
            OnPropertyChanged(nameof(CurrentNumber));
            OnPropertyChanged(nameof(CurrentItem));
            OnPropertyChanged(nameof(IsMultipleChoice));
            OnPropertyChanged(nameof(IsShortAnswer));
            // Rebuilding the choices also resets SelectedChoiceNumber and StudentAnswer for the
            // new question.
            RefreshChoices();
        }
    }

    public int TotalCount => _items.Count;
    /// <summary>
    /// 1-based for display, so index 0 shows as question 1.
    /// </summary>
    public int CurrentNumber => CurrentIndex + 1;

    public GrammarReviewItem CurrentItem => _items[CurrentIndex];

    public bool IsMultipleChoice => CurrentItem.IsMultipleChoice;
    public bool IsShortAnswer => CurrentItem.IsShortAnswer;

    public int? SelectedChoiceNumber
    {
        get => _selectedChoiceNumber;
        set => SetProperty(ref _selectedChoiceNumber, value);
    }

    public string StudentAnswer
    {
        get => _studentAnswer;
        set => SetProperty(ref _studentAnswer, value);
    }

    // 学生の解答履歴（出題順）
    public List<bool> Results { get; } = new();
    /// <summary>
    /// Parallel to Results, with one entry per submitted question: the chosen original choice
    /// number, or null for short-answer items.
    /// </summary>
    public List<int?> SelectedNumberHistory { get; } = new();
    /// <summary>
    /// The typed answer as entered (untrimmed), or null for multiple-choice items.
    /// </summary>
    public List<string?> StudentAnswerHistory { get; } = new();

    /// <summary>
    /// One generator reused for every shuffle in this quiz.
    /// </summary>
    private readonly Random _random = new();
    /// <summary>
    /// Each entry lists original choice numbers in display order; for example [3, 1, 2] means
    /// choice 3 was shown first. Short-answer items get an empty list.
    /// </summary>
    public List<List<int>> ShuffleOrderHistory { get; } = new();
    // 文法タグ別判定結果（出題数, 正解数）
    public Dictionary<string, (int total, int correct)> TagResults { get; } = new();

    public RelayCommand SubmitCommand { get; }
    public RelayCommand<ChoiceOption> SelectChoiceCommand { get; }

    public ObservableCollection<ChoiceOption> Choices { get; } = new();

    /// <summary>
    /// Display order of the current question, copied into ShuffleOrderHistory on submit.
    /// </summary>
    private List<int> _currentShuffleOrder = new();

    public GrammarCumulativeViewModel(
        List<GrammarReviewItem> items,
        ContentDatabaseService contentDb,
        IGrammarAnswerGrader scoring,
        int courseId,
        int unitId,
        int? studentId)
    {
        _items = items;
        _contentDb = contentDb;
        _scoring = scoring;
        _courseId = courseId;
        _unitId = unitId;
        _studentId = studentId;

        SubmitCommand = new RelayCommand(async () => await OnSubmitAsync());
        SelectChoiceCommand = new RelayCommand<ChoiceOption>(OnSelectChoice);

        // タグコードごとの[出題数, 正解数]を初期化
        foreach (var item in items)
        {
            // Seeding every tag with (0, 0) lets OnSubmitAsync read TagResults[tag] without a
            // missing-key check; repeated tags share one entry.
            if (!TagResults.ContainsKey(item.TagCode))
                TagResults[item.TagCode] = (0, 0);
        }

        // Reads _items[0], so the item list must hold at least one item.
        RefreshChoices();
    }

    // 現在の問題の選択肢を表示順シャッフルで準備する
    private void RefreshChoices()
    {
        Choices.Clear();
        _currentShuffleOrder = new List<int>();

        if (CurrentItem.IsMultipleChoice)
        {
            var rows = new List<ChoiceOption>();

            // Whitespace-only slots are skipped, but each row keeps its slot number; with Choice2
            // blank, the rows carry 1, 3 and 4.
            if (!string.IsNullOrWhiteSpace(CurrentItem.Choice1))
                rows.Add(new ChoiceOption { OriginalNumber = 1, Text = CurrentItem.Choice1 });
            if (!string.IsNullOrWhiteSpace(CurrentItem.Choice2))
                rows.Add(new ChoiceOption { OriginalNumber = 2, Text = CurrentItem.Choice2 });
            if (!string.IsNullOrWhiteSpace(CurrentItem.Choice3))
                rows.Add(new ChoiceOption { OriginalNumber = 3, Text = CurrentItem.Choice3 });
            if (!string.IsNullOrWhiteSpace(CurrentItem.Choice4))
                rows.Add(new ChoiceOption { OriginalNumber = 4, Text = CurrentItem.Choice4 });
            if (!string.IsNullOrWhiteSpace(CurrentItem.Choice5))
                rows.Add(new ChoiceOption { OriginalNumber = 5, Text = CurrentItem.Choice5 });

            // Ordering by a random key shuffles the rows, and OriginalNumber stays attached to
            // each row, so grading does not depend on display position.
            var shuffled = rows.OrderBy(_ => _random.Next()).ToList();
            foreach (var row in shuffled)
            {
                Choices.Add(row);
                _currentShuffleOrder.Add(row.OriginalNumber);
            }
        }

        // Cleared for both question types so no input carries over to the next item.
        SelectedChoiceNumber = null;
        StudentAnswer = "";
    }

    private async Task OnSubmitAsync()
    {
        // Incomplete input returns without recording anything.
        if (IsMultipleChoice && SelectedChoiceNumber == null) return;
        if (IsShortAnswer && string.IsNullOrWhiteSpace(StudentAnswer)) return;
        // A submit after the last answer was recorded would record it again and hand off twice.
        if (_isSubmitting || Results.Count >= _items.Count) return;

        _isSubmitting = true;
        bool isCorrect;
        try
        {
            // If grading throws, the finally block clears the flag, nothing is recorded, and the
            // exception leaves the command.
            isCorrect = await JudgeAsync();
        }
        finally
        {
            _isSubmitting = false;
        }

        Results.Add(isCorrect);
        // Recorded while CurrentIndex still points at the answered item, which keeps the history
        // lists aligned with item order.
        SelectedNumberHistory.Add(IsMultipleChoice ? SelectedChoiceNumber : null);
        StudentAnswerHistory.Add(IsShortAnswer ? StudentAnswer : null);
        ShuffleOrderHistory.Add(new List<int>(_currentShuffleOrder));

        // タグ別集計を更新
        string tag = CurrentItem.TagCode;
        // For example, a tag at (2, 1) becomes (3, 2) after a correct answer or (3, 1) after a
        // wrong one.
        var (oldTotal, oldCorrect) = TagResults[tag];
        TagResults[tag] = (oldTotal + 1, oldCorrect + (isCorrect ? 1 : 0));

        // With 5 items, a submit at index 3 moves to index 4. A submit at index 4 records the
        // fifth result and invokes OnNextRequested, and the Results.Count guard then blocks
        // further submits.
        if (CurrentIndex < _items.Count - 1)
            CurrentIndex++;
        else
            OnNextRequested?.Invoke();
    }

    // 選択肢クリック時のハンドラ
    private void OnSelectChoice(ChoiceOption option)
    {
        if (option == null) return;
        SelectedChoiceNumber = option.OriginalNumber;
    }

    // 判定：選択肢型は正解番号チェック、短答型は採点サービス
    private async Task<bool> JudgeAsync()
    {
        var item = CurrentItem;

        if (item.IsMultipleChoice)
        {
            // The stored choice 1 counts as the correct one. Because SelectedChoiceNumber holds
            // OriginalNumber, a correct pick is judged right wherever the shuffle placed it.
            return SelectedChoiceNumber == 1;
        }
        else
        {
            string input = (StudentAnswer ?? "").Trim();

            // DBから正解リストを取得
            var dbAnswers = await _contentDb.GetAnswersByReviewItemIdAsync(item.ReviewId);
            // Accepted answers are trimmed, and blank ones are dropped, before they go to the
            // grader.
            var list = dbAnswers
                .Select(a => (a.AnswerText ?? "").Trim())
                .Where(t => t.Length > 0)
                .ToList();

            // Null item fields reach the grader as empty strings; the trimmed input and the
            // accepted-answer list decide the returned IsCorrect.
            var scoreResult = await _scoring.ScoreGrammarAnswerAsync(
                _courseId,
                _unitId,
                item.ReviewId,
                item.Direction ?? "",
                item.Example ?? "",
                item.Answer ?? "",
                list,
                input,
                _studentId);
            return scoreResult.IsCorrect;
        }
    }
}

// 選択肢1つ分のビューモデル
public class ChoiceOption
{
    /// <summary>
    /// The slot (1–5) the text came from, not its display position.
    /// </summary>
    public int OriginalNumber { get; set; }
    public string Text { get; set; } = "";
}
