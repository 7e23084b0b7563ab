/*
 * Runs a fill-in-the-letters exercise. SetStepAsync loads a step's words and keeps only those
 * whose WordRed occurs inside Word; Start shows the first one, and each question splits the word
 * into Before, the hidden answer and After while playing the word's sound. The view feeds
 * keystrokes through CanType, TypeLetter and BackspaceInput. SubmitCommand judges Typed against
 * the answer, reports only the first attempt per question through RecordAnswer, clears a wrong
 * entry for another try and advances on a correct one. The _judging flag blocks typing and
 * resubmitting during the pause after a verdict.
 */
using Selmelin.Learning.Kit.Audio.Playback;
using Selmelin.WPF.Common.Models.Content.Phonics;
using Selmelin.WPF.Common.Services.Database;
using Selmelin.WPF.Common.Services.System;
using Selmelin.WPF.Common.ViewModels.Base;

namespace Selmelin.Learning.Phonics.ViewModels.Phases;

/// <summary>
/// 글자 쓰기 — 단어 소리를 듣고 빈칸(word_red 자리)에 들어갈 글자를 키보드로 친다.
/// Enter로 낸다. 문항마다 첫 답을 기록하고, 틀리면 지우고 다시 친다.
/// </summary>
public class PhonicsBlankLettersViewModel : PhonicsStepViewModelBase
{
    /// <summary>
    /// How long the O/X verdict stays on screen before the next action.
    /// </summary>
    private const int PauseAfterJudgeMs = 700;
    private readonly ContentDatabaseService _contentDb;
    private List<PhonicsData> _words = new();
    private int _index = -1;
    private bool _judging;
    private bool _answered;
    private string _answer = "";

    public PhonicsBlankLettersViewModel(ContentDatabaseService contentDb, IAudioCache audioCache,
        IAudioPlayer audioPlayer, LogService log) : base(audioCache, audioPlayer, log)
    {
        _contentDb = contentDb;
        StartCommand = new RelayCommand(() => { if (IsStartVisible) { IsStartVisible = false; _ = ShowAsync(0); } });
        SubmitCommand = new RelayCommand(() => _ = SubmitAsync());
    }

    public Action<string, string, bool>? RecordAnswer { get; set; }
    public RelayCommand StartCommand { get; }
    public RelayCommand SubmitCommand { get; }

    private bool _isStartVisible = true;
    public bool IsStartVisible { get => _isStartVisible; set => SetProperty(ref _isStartVisible, value); }

    private string _before = "";
    public string Before { get => _before; set => SetProperty(ref _before, value); }

    private string _after = "";
    public string After { get => _after; set => SetProperty(ref _after, value); }

    private string _typed = "";
    public string Typed { get => _typed; set => SetProperty(ref _typed, value); }

    private string _feedbackText = "";
    public string FeedbackText { get => _feedbackText; set => SetProperty(ref _feedbackText, value); }

    public async Task SetStepAsync(PhonicsStep step, int stepNo, int totalSteps)
    {
        SetProgress(step, stepNo, totalSteps, "소리를 듣고 빈칸에 알맞은 글자를 쓰세요.");
        // The containment filter guarantees that IndexOf in ShowAsync finds the answer; e.g. Word
        // "ship" with WordRed "sh " is kept, while WordRed "ck" is dropped.
        _words = (await _contentDb.GetPhonicsDataByStepAsync(step.StepId))
            .Where(w => !string.IsNullOrWhiteSpace(w.WordRed)
                        && w.Word.Contains(w.WordRed.Trim(), StringComparison.OrdinalIgnoreCase)).ToList();
    }

    public void OnViewLoaded()
    {
        // With no usable words the step completes as soon as the view loads.
        if (_words.Count == 0) Complete();
    }

    /// <summary>
    /// Input is capped at the answer's length: answer "sh" accepts two letters.
    /// </summary>
    public bool CanType() => !IsStartVisible && !_judging && _index >= 0 && Typed.Length < _answer.Length;

    /// <summary>
    /// Stored lowercase; the judgement ignores case anyway.
    /// </summary>
    public void TypeLetter(char ch) => Typed += char.ToLowerInvariant(ch);

    public void BackspaceInput()
    {
        // Removes only the last character, and never while a verdict is pending.
        if (!_judging && Typed.Length > 0) Typed = Typed[..^1];
    }

    private async Task ShowAsync(int index)
    {
        _index = index;
        _answered = false;
        var w = _words[index];
        // Word "ship" with answer "sh": at = 0, Before = "", After = "ip".
        _answer = w.WordRed!.Trim();
        var at = w.Word.IndexOf(_answer, StringComparison.OrdinalIgnoreCase);
        Before = w.Word[..at];
        After = w.Word[(at + _answer.Length)..];
        Typed = "";
        FeedbackText = "";
        CounterText = $"{index + 1} / {_words.Count}";
        await PlayAsync(PhonicsMediaPaths.WordSound(w.Word));
    }

    private async Task SubmitAsync()
    {
        // An empty entry is ignored, so it is neither judged nor recorded.
        if (IsStartVisible || _judging || _index < 0 || Typed.Length == 0) return;
        _judging = true;
        try
        {
            var correct = string.Equals(Typed, _answer, StringComparison.OrdinalIgnoreCase);
            // Only the first submission is recorded; retries are still judged and shown.
            if (!_answered) RecordAnswer?.Invoke(_words[_index].Word, Typed, correct);
            _answered = true;
            FeedbackText = correct ? "O" : "X";
            // When the pause reports false, the method stops without clearing or advancing.
            if (!await PauseAsync(PauseAfterJudgeMs)) return;
            // A wrong answer clears the input and keeps the same question.
            if (!correct) { Typed = ""; FeedbackText = ""; return; }
            if (_index + 1 < _words.Count) await ShowAsync(_index + 1);
            else Complete();
        }
        finally { _judging = false; }
    }
}
