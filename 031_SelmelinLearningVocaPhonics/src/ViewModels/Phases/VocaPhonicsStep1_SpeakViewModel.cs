/*
 * Runs a repeat-after-me step over one unit's words, which SetUnitAsync must supply first. Each
 * RecordAsync records up to five seconds, transcribes the audio, and shows the shadow spelling
 * score against the word and its speech synonyms. The score is only displayed. Any attempt,
 * including a failed or errored one, unlocks Next. NextAsync advances through the words and, past
 * the last, awaits OnCompleted.
 */
using Selmelin.Learning.Kit.Audio.Recording;
using Selmelin.Learning.Kit.Audio.Scoring;
using Selmelin.Learning.VocaPhonics.Services;
using Selmelin.WPF.Common.Models.Content.VocaPhonics;
using Selmelin.WPF.Common.Services.System;
using Selmelin.WPF.Common.ViewModels.Base;

namespace Selmelin.Learning.VocaPhonics.ViewModels.Phases;

/// <summary>
/// 1단계 따라 말하기 — 단어 소리를 듣고 따라 말하면 그림자 채점 점수를 보여 준다.
/// 한 번 말해 보면 다음 단어로 갈 수 있고, 마지막 단어 뒤에 단계를 마친다.
/// </summary>
public class VocaPhonicsStep1_SpeakViewModel : BaseViewModel
{
    private readonly VocaPhonicsWordSound _sound;
    private readonly IAudioRecorder _recorder;
    private readonly IWhisperSpeakingScorer _stt;

    /// <summary>
    /// Synonyms keyed by WordId serve as extra accepted spellings; words with no entry are scored
    /// against their own spelling only.
    /// </summary>
    private IReadOnlyDictionary<long, IReadOnlyList<string>> _speechSyn = new Dictionary<long, IReadOnlyList<string>>();
    private IReadOnlyList<VocaPhonicsWord> _words = Array.Empty<VocaPhonicsWord>();
    private int _index;

    public Func<Task>? OnCompleted { get; set; }
    public Action? OnExitRequested { get; set; }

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

    private string _recognized = "";
    public string Recognized
    {
        get => _recognized;
        private set => SetProperty(ref _recognized, value);
    }

    private string _scoreText = "";
    public string ScoreText
    {
        get => _scoreText;
        private set => SetProperty(ref _scoreText, value);
    }

    private bool _isRecording;
    public bool IsRecording
    {
        get => _isRecording;
        private set { if (SetProperty(ref _isRecording, value)) RecordCommand.RaiseCanExecuteChanged(); }
    }

    private bool _canNext;
    public bool CanNext
    {
        get => _canNext;
        private set { if (SetProperty(ref _canNext, value)) NextCommand.RaiseCanExecuteChanged(); }
    }

    public RelayCommand PlayCommand { get; }
    public RelayCommand RecordCommand { get; }
    public RelayCommand NextCommand { get; }
    public RelayCommand BackCommand { get; }

    public VocaPhonicsStep1_SpeakViewModel(VocaPhonicsWordSound sound, IAudioRecorder recorder, IWhisperSpeakingScorer stt)
    {
        _sound = sound;
        _recorder = recorder;
        _stt = stt;
        // PlayCommand passes Current as it is, so with no word the sound call simply returns.
        PlayCommand = new RelayCommand(() => _sound.PlayAsync(Current));
        // Recording is disabled while a recording is in progress; IsRecording raises
        // CanExecuteChanged to keep the button in step.
        RecordCommand = new RelayCommand(RecordAsync, () => !IsRecording);
        NextCommand = new RelayCommand(NextAsync, () => CanNext);
        BackCommand = new RelayCommand(() => OnExitRequested?.Invoke());
    }

    public void SetSpeechSyn(IReadOnlyDictionary<long, IReadOnlyList<string>> speechSyn,
        IReadOnlyDictionary<long, IReadOnlyList<string>> speechSynPhoneme)
        => _speechSyn = speechSyn;

    public Task SetUnitAsync(IReadOnlyList<VocaPhonicsWord> words, int unitNo, string unitTitle, string courseTitle)
    {
        _words = words;
        _index = 0;
        Show();
        return Task.CompletedTask;
    }

    private void Show()
    {
        // With three words, index 0 shows "1 / 3". An empty list shows "0 / 0" with Current null
        // and Next already enabled, so the step can be finished at once.
        Current = _index < _words.Count ? _words[_index] : null;
        ProgressText = $"{Math.Min(_index + 1, _words.Count)} / {_words.Count}";
        Recognized = "";
        ScoreText = "";
        CanNext = _words.Count == 0;
    }

    private async Task RecordAsync()
    {
        // Ignores re-entry and the empty case before touching the recorder.
        if (IsRecording || Current is not { } word) return;
        IsRecording = true;
        try
        {
            var rec = await _recorder.RecordAsync(maxSeconds: 5);
            // A failed recording shows the NoAudio label and skips transcription; the finally
            // block still unlocks Next.
            if (!rec.IsSuccess)
            {
                ScoreText = SpeechJudgeSource.ToLabel(SpeechJudgeSource.NoAudio);
                return;
            }
            // A null transcript becomes "", which the scorer treats as NO_ATTEMPT with a score of
            // 0.
            var heard = await _stt.TranscribeAsync(rec.WavData) ?? "";
            var v = VocaPhonicsShadowScorer.Score(heard, word.Word,
                _speechSyn.TryGetValue(word.WordId, out var syn) ? syn : Array.Empty<string>());
            Recognized = heard.Trim();
            ScoreText = $"{v.Score}점";
        }
        catch (Exception ex)
        {
            AppLog.Warn("[VocaPhonicsStep1] 따라 말하기 채점 실패", ex);
            ScoreText = SpeechJudgeSource.ToLabel(SpeechJudgeSource.Error);
        }
        finally
        {
            // Runs after success, no audio, and errors alike, so one try of any outcome is enough
            // to move on.
            IsRecording = false;
            CanNext = true;
        }
    }

    private async Task NextAsync()
    {
        _index++;
        // Past the last word, Show is not called, so the last word stays on screen while
        // OnCompleted runs.
        if (_index < _words.Count) { Show(); return; }
        if (OnCompleted != null) await OnCompleted();
    }
}
