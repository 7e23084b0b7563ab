/*
 * Runs a spelling drill over a shuffled copy of the given word list, one word at a time. The
 * student types the word. Submit records a verdict that ignores case and surrounding spaces, and
 * Next then moves on whether that verdict was right or wrong. OnEnterPressed moves on only after a
 * correct answer. Both paths advance CurrentIndex and clear the input and verdict together, and on
 * the last word they invoke OnNextRequested instead of advancing.
 */
using System.Linq;
using System.Threading.Tasks;
using Selmelin.WPF.Common.Models.Content.Reading;
using Selmelin.WPF.Common.ViewModels.Base;

namespace Selmelin.Learning.Reading.ViewModels.Phases;

public class ReadingStep1_1WordViewModel : BaseViewModel
{
    private readonly System.Collections.Generic.List<ReadingWordItem> _words;
    private int _currentIndex;
    /// <summary>
    /// Null means no verdict yet, while true or false is the result of the last check; editing the
    /// input clears only a false verdict.
    /// </summary>
    private bool? _isLastInputCorrect;
    private string _studentInput = "";

    public int CurrentIndex
    {
        get => _currentIndex;
        private set
        {
            // CurrentWord, ProgressDisplay and IsLastWord are all derived from the index, so each
            // is raised whenever it changes.
            SetProperty(ref _currentIndex, value);
            OnPropertyChanged(nameof(CurrentWord));
            OnPropertyChanged(nameof(ProgressDisplay));
            OnPropertyChanged(nameof(IsLastWord));
        }
    }

    public ReadingWordItem? CurrentWord => _currentIndex < _words.Count ? _words[_currentIndex] : null;
    public string ProgressDisplay => $"{_currentIndex + 1} / {_words.Count}";
    public bool IsLastWord => _currentIndex >= _words.Count - 1;

    public string StudentInput
    {
        get => _studentInput;
        set
        {
            SetProperty(ref _studentInput, value);
            // Editing after a wrong answer resets the verdict to null, which makes CanSubmit true
            // again so the student can retry; a true verdict is kept.
            if (IsLastInputCorrect == false) IsLastInputCorrect = null;
            OnPropertyChanged(nameof(CanSubmit));
        }
    }

    public bool? IsLastInputCorrect
    {
        get => _isLastInputCorrect;
        private set
        {
            SetProperty(ref _isLastInputCorrect, value);
            OnPropertyChanged(nameof(CanSubmit));
            OnPropertyChanged(nameof(CanGoNext));
        }
    }

    public bool CanSubmit => !string.IsNullOrWhiteSpace(StudentInput) && IsLastInputCorrect == null;
    public bool CanGoNext => IsLastInputCorrect.HasValue;

    public RelayCommand SubmitCommand { get; }
    public RelayCommand NextCommand { get; }

    public System.Action? OnNextRequested { get; set; }

    public ReadingStep1_1WordViewModel(System.Collections.Generic.List<ReadingWordItem> words)
    {
        var rnd = new System.Random();
        // Each word gets a random sort key, so the order differs on every construction; the
        // shuffled result is a new list.
        _words = words.OrderBy(_ => rnd.Next()).ToList();

        SubmitCommand = new RelayCommand(() => Submit(), () => true);
        NextCommand = new RelayCommand(() => Next(), () => true);
    }

    public Task InitializeAsync() => Task.CompletedTask;

    private void Submit()
    {
        if (CurrentWord == null) return;
        if (!CanSubmit) return;
        // Both sides are trimmed and lower-cased before comparing, so "Apple " and " apple" both
        // become "apple" and count as correct.
        var correct = CurrentWord.Word.Trim().ToLowerInvariant();
        var answer  = StudentInput.Trim().ToLowerInvariant();
        IsLastInputCorrect = correct == answer;
    }

    private void Next()
    {
        if (!CanGoNext) return;
        // With 5 words the last index is 4, so from index 4 control passes to OnNextRequested
        // rather than to index 5.
        if (CurrentIndex >= _words.Count - 1)
        {
            OnNextRequested?.Invoke();
            return;
        }
        CurrentIndex++;
        StudentInput = "";
        IsLastInputCorrect = null;
    }

    public void OnEnterPressed()
    {
        if (CurrentWord == null) return;
        if (string.IsNullOrWhiteSpace(StudentInput)) return;

        var correct = CurrentWord.Word.Trim().ToLowerInvariant();
        var answer  = StudentInput.Trim().ToLowerInvariant();

        // A wrong answer only sets the verdict to false, and the index stays where it is.
        if (correct != answer)
        {
            IsLastInputCorrect = false;
            return;
        }

        if (CurrentIndex >= _words.Count - 1)
        {
            OnNextRequested?.Invoke();
            return;
        }

        CurrentIndex++;
        StudentInput = "";
        IsLastInputCorrect = null;
    }
}
