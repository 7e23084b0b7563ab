/*
 * Runs a speaking test with a single recording per word; SetUnitAsync must supply the words first
 * and clears earlier results. RecordAsync records up to five seconds, grades the audio against the
 * word and its synonyms with ISpeechGrader, and stores a result whatever the outcome. It also
 * computes a shadow spelling score from the grader's recognized text. Every attempt advances, and
 * after the last word OnCompleted receives a copy of the results.
 */
using Selmelin.Learning.Kit.Audio.Playback;
using Selmelin.Learning.Kit.Audio.Recording;
using Selmelin.Learning.Kit.Audio.Scoring;
using Selmelin.Learning.VocaPhonics.Services;
using Selmelin.WPF.Common.Models.Content.VocaPhonics;
using Selmelin.WPF.Common.Services.System;
using Selmelin.WPF.Common.ViewModels.Base;

namespace Selmelin.Learning.VocaPhonics.ViewModels.Phases;

/// <summary>
/// 4단계 말하기 시험 — 뜻을 보고 영어 단어를 말한다. 음성 인식으로 판정하고, 그림자 채점은 기록에만 남긴다.
/// 틀린 답의 녹음은 결과와 함께 넘긴다. 마지막 단어 뒤에 결과를 넘겨 단계를 마친다.
/// </summary>
public class VocaPhonicsStep4_TestViewModel : BaseViewModel
{
    private readonly IAudioRecorder _recorder;
    private readonly ISpeechGrader _grader;
    private readonly ISoundEffectPlayer _sfx;

    /// <summary>
    /// Synonyms keyed by WordId are passed to both the grader and the shadow scorer as accepted
    /// alternatives.
    /// </summary>
    private IReadOnlyDictionary<long, IReadOnlyList<string>> _speechSyn = new Dictionary<long, IReadOnlyList<string>>();
    private IReadOnlyList<VocaPhonicsWord> _words = Array.Empty<VocaPhonicsWord>();
    private readonly List<VocaPhonicsTestResult> _results = new();
    /// <summary>
    /// Each entry is an already-completed task built with Task.FromResult, listed in the same order
    /// as the results.
    /// </summary>
    private readonly List<(long wordId, Task<ShadowVerdict?> task)> _shadowTasks = new();
    private int _index;

    public Action<IReadOnlyList<VocaPhonicsTestResult>>? OnCompleted { get; set; }
    public Action? OnExitRequested { get; set; }

    /// <summary>단어별 그림자 채점 — 결과 화면 뒤에 기록으로 옮긴다.</summary>
    public IReadOnlyList<(long wordId, Task<ShadowVerdict?> task)> ShadowTasks => _shadowTasks;

    private VocaPhonicsWord? _current;
    public VocaPhonicsWord? Current
    {
        get => _current;
        private set => SetProperty(ref _current, value);
    }

    private string _progressText = "";
    public string ProgressText
    {
        get => _progressText;
        private set => SetProperty(ref _progressText, value);
    }

    private string _feedbackText = "";
    public string FeedbackText
    {
        get => _feedbackText;
        private set => SetProperty(ref _feedbackText, value);
    }

    private bool _isRecording;
    public bool IsRecording
    {
        get => _isRecording;
        private set { if (SetProperty(ref _isRecording, value)) RecordCommand.RaiseCanExecuteChanged(); }
    }

    public RelayCommand RecordCommand { get; }
    public RelayCommand BackCommand { get; }

    public VocaPhonicsStep4_TestViewModel(IAudioRecorder recorder, ISpeechGrader grader, ISoundEffectPlayer sfx)
    {
        _recorder = recorder;
        _grader = grader;
        _sfx = sfx;
        RecordCommand = new RelayCommand(RecordAsync, () => !IsRecording);
        BackCommand = new RelayCommand(() => OnExitRequested?.Invoke());
    }

    public void SetSpeechSyn(IReadOnlyDictionary<long, IReadOnlyList<string>> speechSyn,
        IReadOnlyDictionary<long, IReadOnlyList<string>> speechSynPhoneme)
        => _speechSyn = speechSyn;

    public Task SetUnitAsync(IReadOnlyList<VocaPhonicsWord> words, int unitNo, string unitTitle, string courseTitle)
    {
        _words = words;
        _index = 0;
        // Both lists are cleared, so results from a previous unit never carry over.
        _results.Clear();
        _shadowTasks.Clear();
        Show();
        return Task.CompletedTask;
    }

    private void Show()
    {
        Current = _index < _words.Count ? _words[_index] : null;
        ProgressText = $"{Math.Min(_index + 1, _words.Count)} / {_words.Count}";
    }

    private async Task RecordAsync()
    {
        // Ignores re-entry and the empty or finished case.
        if (IsRecording || Current is not { } word) return;
        IsRecording = true;
        FeedbackText = "";
        var aliases = _speechSyn.TryGetValue(word.WordId, out var syn) ? syn : Array.Empty<string>();
        // If the recorder throws, wav stays empty. That keeps the recording out of the result and
        // makes the shadow score null.
        byte[] wav = Array.Empty<byte>();
        SpeechSentenceVerdict verdict;
        try
        {
            var rec = await _recorder.RecordAsync(maxSeconds: 5);
            wav = rec.WavData;
            // A recording that did not succeed is not sent to the grader and is marked unjudged
            // with NoAudio.
            verdict = rec.IsSuccess
                ? await _grader.GradeSentenceAsync(wav, word.Word, aliases, Array.Empty<string>(), Array.Empty<string>(), SpeechGradeMode.FullSentence)
                : SpeechSentenceVerdict.Unjudged(SpeechJudgeSource.NoAudio);
        }
        catch (Exception ex)
        {
            AppLog.Warn("[VocaPhonicsStep4] 말하기 시험 채점 실패", ex);
            verdict = SpeechSentenceVerdict.Unjudged(SpeechJudgeSource.Error);
        }
        finally
        {
            IsRecording = false;
        }

        // The recording is kept only for wrong answers that have audio, so correct or silent
        // attempts store null.
        _results.Add(new VocaPhonicsTestResult(word.WordId, word.Word, word.Meaning, verdict.IsCorrect, verdict.Recognized,
            verdict.IsCorrect || wav.Length == 0 ? null : wav, verdict.Source));
        // The shadow score reuses the grader's recognized text rather than transcribing again, and
        // is null when no audio was captured.
        _shadowTasks.Add((word.WordId, Task.FromResult<ShadowVerdict?>(
            wav.Length == 0 ? null : VocaPhonicsShadowScorer.Score(verdict.Recognized, word.Word, aliases))));
        _sfx.Play(verdict.IsCorrect ? SoundEffect.Correct : SoundEffect.Wrong);
        // A wrong answer shows the expected word together with the label for the verdict's source,
        // such as no audio or error.
        FeedbackText = verdict.IsCorrect ? "정답!" : $"{word.Word} — {SpeechJudgeSource.ToLabel(verdict.Source)}";

        // Every outcome, including errors, moves to the next word, so each word gets one attempt.
        _index++;
        if (_index < _words.Count) { Show(); return; }
        // ToList hands over a copy, so clearing _results in a later SetUnitAsync does not change
        // what the caller received.
        OnCompleted?.Invoke(_results.ToList());
    }
}
