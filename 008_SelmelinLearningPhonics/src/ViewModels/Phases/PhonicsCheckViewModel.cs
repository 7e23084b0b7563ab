/*
 * Runs a choose-the-letters exercise. SetStepAsync loads the step's words that have both choices
 * and a red part; OnViewLoaded starts the first question once; each question fills Choices from
 * the comma-separated WordChoice and plays the word's sound. SelectCommand marks the picked
 * choice, judges it with IsCorrect against WordRed and records only the first pick per question.
 * After a pause it deselects a wrong pick for another try or moves on, and a correct answer on the
 * last word calls Complete. _judging ignores further picks while a verdict is pending.
 */
using System.Collections.ObjectModel;
using Selmelin.Learning.Kit.Audio.Playback;
using Selmelin.WPF.Common.Models.Content.Phonics;
using Selmelin.WPF.Common.Services.Database;
using Selmelin.WPF.Common.Services.System;
using Selmelin.WPF.Common.ViewModels.Base;

namespace Selmelin.Learning.Phonics.ViewModels.Phases;

/// <summary>
/// 확인하기 — 단어 소리를 듣고 보기(word_choice, 쉼표로 나눔) 가운데 빨간 조각(word_red)을 고른다.
/// 문항마다 첫 답을 기록하고, 맞히면 다음 문항으로 간다.
/// </summary>
public class PhonicsCheckViewModel : PhonicsStepViewModelBase
{
    private const int PauseAfterJudgeMs = 700;
    private readonly ContentDatabaseService _contentDb;
    private List<PhonicsData> _words = new();
    private int _index = -1;
    private bool _started;
    private bool _judging;
    private bool _answered;

    public PhonicsCheckViewModel(ContentDatabaseService contentDb, IAudioCache audioCache,
        IAudioPlayer audioPlayer, LogService log) : base(audioCache, audioPlayer, log)
    {
        _contentDb = contentDb;
        SelectCommand = new RelayCommand<PhonicsCheckChoice>(c => _ = SelectAsync(c));
        // Before the first question is shown, _index is -1 and replay does nothing.
        ReplayCommand = new RelayCommand(async () => { if (_index >= 0) await PlayAsync(PhonicsMediaPaths.WordSound(_words[_index].Word)); });
    }

    public Action<string, string, bool>? RecordAnswer { get; set; }
    public RelayCommand<PhonicsCheckChoice> SelectCommand { get; }
    public RelayCommand ReplayCommand { get; }
    public ObservableCollection<PhonicsCheckChoice> Choices { get; } = new();

    private string _word = "";
    public string Word { get => _word; set => SetProperty(ref _word, value); }

    private string _feedbackText = "";
    public string FeedbackText { get => _feedbackText; set => SetProperty(ref _feedbackText, value); }

    public async Task SetStepAsync(PhonicsStep step, int stepNo, int totalSteps)
    {
        SetProgress(step, stepNo, totalSteps, "소리를 듣고 알맞은 글자를 고르세요.");
        // Unlike the blank-letters step, WordRed need not appear inside Word.
        _words = (await _contentDb.GetPhonicsDataByStepAsync(step.StepId))
            .Where(w => !string.IsNullOrWhiteSpace(w.WordChoice) && !string.IsNullOrWhiteSpace(w.WordRed)).ToList();
    }

    public void OnViewLoaded()
    {
        // Guards against the view raising Loaded more than once.
        if (_started) return;
        _started = true;
        if (_words.Count == 0) { Complete(); return; }
        _ = ShowAsync(0);
    }

    private async Task ShowAsync(int index)
    {
        _index = index;
        _answered = false;
        FeedbackText = "";
        CounterText = $"{index + 1} / {_words.Count}";
        Word = _words[index].Word;
        Choices.Clear();
        // "sh, ch,, th" gives three choices indexed 0 to 2; empty entries are dropped and the rest
        // are trimmed.
        var texts = _words[index].WordChoice!.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        for (var i = 0; i < texts.Length; i++) Choices.Add(new PhonicsCheckChoice(texts[i], i));
        await PlayAsync(PhonicsMediaPaths.WordSound(Word));
    }

    private async Task SelectAsync(PhonicsCheckChoice? choice)
    {
        if (choice is null || _judging || _index < 0) return;
        _judging = true;
        try
        {
            // Only the picked choice stays selected.
            foreach (var c in Choices) c.IsSelected = ReferenceEquals(c, choice);
            var answer = _words[_index].WordRed!.Trim();
            var correct = IsCorrect(choice.Text, answer);
            if (!_answered) RecordAnswer?.Invoke(_words[_index].Word, choice.Text, correct);
            _answered = true;
            FeedbackText = correct ? "O" : "X";
            if (!await PauseAsync(PauseAfterJudgeMs)) return;
            // A wrong pick clears its selection and the feedback and keeps the same question.
            if (!correct) { FeedbackText = ""; choice.IsSelected = false; return; }
            if (_index + 1 < _words.Count) await ShowAsync(_index + 1);
            else Complete();
        }
        finally { _judging = false; }
    }

    /// <summary>
    /// Both sides are trimmed and case is ignored, so " SH" matches "sh".
    /// </summary>
    public static bool IsCorrect(string picked, string answer) =>
        string.Equals(picked.Trim(), answer.Trim(), StringComparison.OrdinalIgnoreCase);
}
