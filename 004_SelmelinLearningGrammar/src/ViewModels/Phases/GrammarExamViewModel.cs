/*
 * Runs a grammar test over a list of items one question at a time, grading each answer and
 * recording it in parallel history lists that callers read afterwards. RefreshChoices shuffles the
 * current item's non-blank choices into Choices whenever CurrentIndex changes. SubmitCommand runs
 * OnSubmitAsync, which grades through JudgeAsync, records the result, and then advances or invokes
 * OnNextRequested after the last item. Multiple-choice answers are judged locally, while short
 * answers go to the grader with accepted answers loaded from the content database. CorrectCount,
 * WrongCount and GetWrongItems are derived from Results.
 */
using System.Collections.ObjectModel;
using System.Windows;
using Selmelin.Learning.Kit.Scoring;
using Selmelin.WPF.Common.Models.Content.Grammar;
using Selmelin.WPF.Common.Services.Database;
using Selmelin.WPF.Common.ViewModels.Base;

namespace Selmelin.Learning.Grammar.ViewModels.Phases;

// 文法 ETS テスト画面のViewModel
public class GrammarExamViewModel : BaseViewModel
{
    private readonly ContentDatabaseService _contentDb;
    private readonly IGrammarAnswerGrader _scoring;
    private readonly int _courseId;
    private readonly int _unitId;
    /// <summary>
    /// May be null; it is passed to the grader unchanged.
    /// </summary>
    private readonly int? _studentId;

    // 全問題リスト
    private readonly List<GrammarItem> _items;
    private int _currentIndex;
    /// <summary>
    /// True while JudgeAsync is awaited, so overlapping submits return early.
    /// </summary>
    private bool _isSubmitting;

    /// <summary>
    /// Invoked after the last item's answer is recorded, in place of advancing.
    /// </summary>
    public Action? OnNextRequested { get; set; }

    /// <summary>
    /// Recounted from Results on each read, so it covers only questions already submitted.
    /// </summary>
    public int CorrectCount => Results.Count(r => r);
    public int WrongCount => Results.Count - CorrectCount;
    /// <summary>
    /// Results[i] pairs with _items[i] because answers are recorded in item order from index 0; for
    /// example, Results [true, false, false] yields items 1 and 2 (0-based).
    /// </summary>
    public List<GrammarItem> GetWrongItems()
    {
        var result = new List<GrammarItem>();
        for (int i = 0; i < Results.Count; i++)
            if (!Results[i]) result.Add(_items[i]);
        return result;
    }
    /// <summary>
    /// Returns a new list, so a caller can change it without affecting the test order.
    /// </summary>
    public List<GrammarItem> GetAllItems() => new(_items);

    public int CurrentIndex
    {
        get => _currentIndex;
        private set
        {
            // An equal value skips RefreshChoices, which would reshuffle the choices and clear the
            // input.
            if (_currentIndex == value) return;
            SetProperty(ref _currentIndex, value);
            OnPropertyChanged(nameof(CurrentNumber));
            OnPropertyChanged(nameof(CurrentItem));
            OnPropertyChanged(nameof(IsMultipleChoice));
            OnPropertyChanged(nameof(IsShortAnswer));
            // Rebuilding the choices also resets SelectedChoiceNumber and StudentAnswer.
            RefreshChoices();
        }
    }

    public int TotalCount => _items.Count;
    /// <summary>
    /// 1-based for display.
    /// </summary>
    public int CurrentNumber => CurrentIndex + 1;

    public GrammarItem CurrentItem => _items[CurrentIndex];

    public bool IsMultipleChoice => CurrentItem.IsMultipleChoice;
    public bool IsShortAnswer => CurrentItem.IsShortAnswer;

    private int? _selectedChoiceNumber;
    public int? SelectedChoiceNumber
    {
        get => _selectedChoiceNumber;
        set => SetProperty(ref _selectedChoiceNumber, value);
    }

    private string _studentAnswer = "";
    public string StudentAnswer
    {
        get => _studentAnswer;
        set => SetProperty(ref _studentAnswer, value);
    }

    public List<bool> Results { get; } = new();
    /// <summary>
    /// Parallel to Results: the chosen original choice number, or null for short-answer items.
    /// </summary>
    public List<int?> SelectedNumberHistory { get; } = new();
    /// <summary>
    /// The typed answer, or null for multiple-choice items.
    /// </summary>
    public List<string?> StudentAnswerHistory { get; } = new();

    private readonly Random _random = new();
    /// <summary>
    /// Original choice numbers in display order for each question; empty for short-answer items.
    /// </summary>
    public List<List<int>> ShuffleOrderHistory { get; } = new();

    public RelayCommand SubmitCommand { get; }
    public RelayCommand<ChoiceOption> SelectChoiceCommand { get; }

    public ObservableCollection<ChoiceOption> Choices { get; } = new();

    /// <summary>
    /// Copied into ShuffleOrderHistory on submit.
    /// </summary>
    private List<int> _currentShuffleOrder = new();

    public GrammarExamViewModel(
        List<GrammarItem> items,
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

        // Reads _items[0], so at least one item is required.
        RefreshChoices();
    }

    private void RefreshChoices()
    {
        Choices.Clear();
        _currentShuffleOrder = new List<int>();

        if (CurrentItem.IsMultipleChoice)
        {
            var rows = new List<ChoiceOption>();

            // Whitespace-only slots are skipped while each row keeps its slot number, so with
            // Choice2 blank the rows carry 1, 3 and 4.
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

            // Shuffling by a random key moves rows but keeps OriginalNumber on each, so grading is
            // independent of position.
            var shuffled = rows.OrderBy(_ => _random.Next()).ToList();
            foreach (var row in shuffled)
            {
                Choices.Add(row);
                _currentShuffleOrder.Add(row.OriginalNumber);
            }
        }

        SelectedChoiceNumber = null;
        StudentAnswer = "";
    }

    private async Task OnSubmitAsync()
    {
        // Missing input returns without recording.
        if (IsMultipleChoice && SelectedChoiceNumber == null) return;
        if (IsShortAnswer && string.IsNullOrWhiteSpace(StudentAnswer)) return;
        // A submit while another is graded, or after the last answer was recorded, is ignored.
        if (_isSubmitting || Results.Count >= _items.Count) return;

        _isSubmitting = true;
        bool isCorrect;
        try
        {
            // If grading throws, the flag is cleared, nothing is recorded, and the exception
            // propagates.
            isCorrect = await JudgeAsync();
        }
        finally
        {
            _isSubmitting = false;
        }

        Results.Add(isCorrect);
        // Recorded before CurrentIndex moves, so every history entry lines up with its item.
        SelectedNumberHistory.Add(IsMultipleChoice ? SelectedChoiceNumber : null);
        StudentAnswerHistory.Add(IsShortAnswer ? StudentAnswer : null);
        ShuffleOrderHistory.Add(new List<int>(_currentShuffleOrder));

        // With 5 items, a submit at index 4 records the fifth result and hands off; the
        // Results.Count guard then stops any repeat.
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
            // Stored choice 1 is the correct one; comparing OriginalNumber makes the shuffle
            // irrelevant.
            return SelectedChoiceNumber == 1;
        }
        else
        {
            string input = (StudentAnswer ?? "").Trim();

            // DBから正解リストを取得
            var dbAnswers = await _contentDb.GetAnswersByItemIdAsync(item.GrammarId);
            // Accepted answers are trimmed, and empty ones are dropped.
            var list = dbAnswers
                .Select(a => (a.AnswerText ?? "").Trim())
                .Where(t => t.Length > 0)
                .ToList();

            // Null item fields reach the grader as empty strings along with the trimmed input.
            var scoreResult = await _scoring.ScoreGrammarAnswerAsync(
                _courseId,
                _unitId,
                item.GrammarId,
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
