using Selmelin.Learning.Kit.Audio.Playback;
using Selmelin.Learning.Kit.Audio.Recording;
using Selmelin.Learning.Kit.Audio.Scoring;
using Selmelin.WPF.Academy.Services.Network;
using Selmelin.WPF.Common.Models.Content.Word;
using Selmelin.WPF.Common.Models.Session;
using Selmelin.WPF.Common.ViewModels.Base;
using System.Diagnostics;
using System.Windows;

namespace Selmelin.WPF.Academy.ViewModels.Academy.Word.Phases;

public class WordStep1_1ReadViewModel : BaseViewModel
{
    private readonly List<SessionWordItem> _words;
    private readonly IAudioCache _audioCache;
    private readonly IAudioPlayer _audioPlayer;
    private readonly ISoundEffectPlayer _soundEffects;
    private readonly IAudioRecorder _recorder;
    private readonly IReadingListenScorer _scorer;
    private readonly CdnService _cdnService;

    private CancellationTokenSource? _flowCts;

    private const int MaxSpeechTries = 2;
    private int _currentWordSpeechCount = 0;

    private int _currentIndex;
    public int CurrentIndex
    {
        get => _currentIndex;
        private set
        {
            SetProperty(ref _currentIndex, value);
            OnPropertyChanged(nameof(CurrentWord));
            OnPropertyChanged(nameof(ProgressDisplay));
            OnPropertyChanged(nameof(LearningType));
        }
    }

    public int TotalCount => _words.Count;
    public string ProgressDisplay => $"{Math.Min(CurrentIndex + 1, TotalCount)} / {TotalCount}";

    public SessionWordItem? CurrentWord
        => _currentIndex < _words.Count ? _words[_currentIndex] : null;

    public WordLearningType LearningType
        => CurrentWord?.Content.LearningType ?? WordLearningType.Memorization;

    // "0 / 2" 형식의 발화 횟수 표시 (XAML에서 바인딩용)
    public string SpeechCountDisplay => $"{_currentWordSpeechCount} / {MaxSpeechTries}";

    // 이미지 연습용 URL
    private string? _currentImageUrl;
    public string? CurrentImageUrl
    {
        get => _currentImageUrl;
        private set => SetProperty(ref _currentImageUrl, value);
    }

    // ── 어원 연습용 비디오 URL ────────────────────────────────────
    private string? _currentVideoUrl;
    public string? CurrentVideoUrl
    {
        get => _currentVideoUrl;
        private set => SetProperty(ref _currentVideoUrl, value);
    }

    private string _statusMessage = "";
    public string StatusMessage
    {
        get => _statusMessage;
        private set => SetProperty(ref _statusMessage, value);
    }

    private bool _isRecording;
    public bool IsRecording
    {
        get => _isRecording;
        private set => SetProperty(ref _isRecording, value);
    }

    private bool _micPermissionDenied;
    public bool MicPermissionDenied
    {
        get => _micPermissionDenied;
        private set => SetProperty(ref _micPermissionDenied, value);
    }

    public RelayCommand RestartCommand { get; }
    public RelayCommand StopCommand { get; }
    public RelayCommand RetryMicCommand { get; }
    public RelayCommand SkipMicCommand { get; }  

    public event Action? Completed;
    public event Action? SkipRequested;
    public event Action? ReplayVideoRequested;
    public event Action? ReplayEtymologyAnimationRequested;

    public WordStep1_1ReadViewModel(List<SessionWordItem> words, IAudioCache audioCache, IAudioPlayer audioPlayer,
        ISoundEffectPlayer soundEffects, IAudioRecorder recorder, IReadingListenScorer scorer, CdnService cdnService)
    {
        _words = words ?? throw new ArgumentNullException(nameof(words));
        _audioCache = audioCache;
        _audioPlayer = audioPlayer;
        _soundEffects = soundEffects;
        _recorder = recorder;
        _scorer = scorer;
        _cdnService = cdnService;

        RestartCommand = new RelayCommand(async () => await PlayCurrentWordAudioAsync());
        StopCommand = new RelayCommand(() => { StopFlow(); return Task.CompletedTask; });
        RetryMicCommand = new RelayCommand(() => { RetryMicPermission(); return Task.CompletedTask; });

        SkipMicCommand = new RelayCommand(() =>
        {
            SkipRequested?.Invoke();
            return Task.CompletedTask;
        });
    }

    public Task InitializeAsync()
    {
        // A flow already created is never started again, even after StopFlow cancels it.
        if (_flowCts != null) return Task.CompletedTask;
        if (_words.Count == 0)
        {
            Completed?.Invoke();
            return Task.CompletedTask;
        }
        _flowCts = new CancellationTokenSource();
        // The flow runs fire-and-forget; its errors are caught and logged inside RunFlowAsync.
        _ = RunFlowAsync(_flowCts.Token);
        return Task.CompletedTask;
    }

    private async Task RunFlowAsync(CancellationToken ct)
    {
        try
        {
            // Each word is played and repeated MaxSpeechTries times before moving on; cancellation
            // ends the loop at any await.
            while (CurrentIndex < _words.Count && !ct.IsCancellationRequested)
            {
                _currentWordSpeechCount = 0;
                OnPropertyChanged(nameof(SpeechCountDisplay));
                await PrepareMediaUrlAsync();

                while (_currentWordSpeechCount < MaxSpeechTries && !ct.IsCancellationRequested)
                {
                    StatusMessage = "";
                    await PlayCurrentWordAudioAsync(ct);
                    if (ct.IsCancellationRequested) break;

                    var ok = await WaitForSpeechAsync(ct);
                    if (ct.IsCancellationRequested) break;
                    // A false result without cancellation means the microphone was refused, so the
                    // whole flow stops and Completed is not raised.
                    if (!ok) return;

                    _currentWordSpeechCount++;
                    OnPropertyChanged(nameof(SpeechCountDisplay));

                    await Task.Delay(300, ct);
                }

                if (ct.IsCancellationRequested) break;

                // Completed is raised right after the last word's tries instead of incrementing
                // past the end.
                if (CurrentIndex >= _words.Count - 1)
                {
                    StatusMessage = "연습 1단계 완료";
                    Completed?.Invoke();
                    return;
                }

                StatusMessage = "";
                await Task.Delay(500, ct);
                CurrentIndex++;
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            Debug.WriteLine($"[WordStep1_1] {ex.Message}");
        }
        finally
        {
            IsRecording = false;
        }
    }

    private async Task PrepareMediaUrlAsync()
    {
        CurrentImageUrl = null;
        CurrentVideoUrl = null;

        var item = CurrentWord?.Content;
        if (item == null) return;

        if (item.LearningType == WordLearningType.Image && !string.IsNullOrEmpty(item.ImageUrl))
        {
            CurrentImageUrl = await _cdnService.GetSignedUrlAsync(item.ImageUrl);
        }
        else if (item.LearningType == WordLearningType.Etymology && !string.IsNullOrEmpty(item.VideoUrl))
        {
            CurrentVideoUrl = await _cdnService.GetSignedUrlAsync(item.VideoUrl);
        }
    }

    private async Task PlayCurrentWordAudioAsync(CancellationToken ct = default)
    {
        var url = CurrentWord?.Content.AudioUrl;
        if (string.IsNullOrEmpty(url)) return;

        await _audioCache.PreloadAsync(url, ct);
        var audio = _audioCache.GetCachedBytes(url);
        if (audio == null) return;

        if (CurrentWord?.Content.LearningType == WordLearningType.Etymology)
            ReplayVideoRequested?.Invoke();

        // The animation replays only from the second try on, since the first showing needs no
        // replay.
        if (CurrentWord?.Content.LearningType == WordLearningType.EtymologyAnimation
            && _currentWordSpeechCount > 0)
            ReplayEtymologyAnimationRequested?.Invoke();

        await _audioPlayer.PlayAsync(audio, ct);
    }

    private async Task<bool> WaitForSpeechAsync(CancellationToken ct)
    {
        var word = CurrentWord?.Content.Word ?? "";

        while (!ct.IsCancellationRequested)
        {
            StatusMessage = "따라 말하세요...";
            IsRecording = true;

            // Recording stops after 5 seconds or 400 ms of silence.
            var result = await _recorder.RecordAsync(maxSeconds: 5, silenceGapMs: 400, ct: ct);
            IsRecording = false;

            if (ct.IsCancellationRequested) return false;

            if (result.MicPermissionDenied)
            {
                MicPermissionDenied = true;
                StatusMessage = "마이크 권한이 필요합니다";
                return false;
            }

            // Only loudness is checked to accept a try; speech recognition runs afterwards and
            // does not affect the count.
            bool hasSpeech = ComputePeakRms(result.WavData) >= 0.01f;

            if (!hasSpeech)
            {
                StatusMessage = "소리가 들리지 않았어요. 다시 말해주세요";
                await Task.Delay(500, ct);
                continue;
            }

            // Recognition is not awaited, so the learner moves on at once and the result is only
            // logged.
            _ = RecognizeInBackgroundAsync(result.WavData, word);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Assumes a 44-byte WAV header followed by 16-bit little-endian mono samples; a file of header
    /// only gives 0.
    /// </summary>
    private static float ComputePeakRms(byte[] wav)
    {
        if (wav is null || wav.Length <= 44) return 0f;
        int sampleCount = (wav.Length - 44) / 2;
        if (sampleCount == 0) return 0f;

        // Each window holds 1600 samples, 0.1 s at 16 kHz; the loudest window decides, so a short
        // word in a long silence still passes.
        const int windowSize = 1600;
        float peakRms = 0f;

        for (int offset = 0; offset < sampleCount; offset += windowSize)
        {
            int count = Math.Min(windowSize, sampleCount - offset);
            long sumSq = 0;
            for (int i = 0; i < count; i++)
            {
                int byteOffset = 44 + (offset + i) * 2;
                short sample = (short)(wav[byteOffset] | (wav[byteOffset + 1] << 8));
                sumSq += (long)sample * sample;
            }
            // Dividing by 32768 scales RMS to 0..1; e.g. a window of constant amplitude 328 gives
            // about 0.01, the speech threshold.
            float rms = (float)(Math.Sqrt((double)sumSq / count) / 32768.0);
            if (rms > peakRms) peakRms = rms;
        }

        return peakRms;
    }

    private async Task RecognizeInBackgroundAsync(byte[] wavData, string word)
    {
        try
        {
            var score = await _scorer.ScoreAsync(wavData, word);
            bool wordSpoken = IsWordSpoken(score.StudentInput, word);
            Debug.WriteLine($"[WordStep1_1][BG] STT: \"{score.StudentInput}\" | wordSpoken={wordSpoken}");
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"[WordStep1_1][BG] STT 오류: {ex.Message}");
        }
    }

    private static bool IsWordSpoken(string recognized, string word)
    {
        // Case, spaces and punctuation are dropped, so "Ice-cream!" matches "icecream"; the word
        // may appear anywhere in the text.
        static string Norm(string s) => new(s.ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());
        if (string.IsNullOrWhiteSpace(recognized) || string.IsNullOrWhiteSpace(word)) return false;
        return Norm(recognized).Contains(Norm(word));
    }

    private void StopFlow()
    {
        _flowCts?.Cancel();
        // Stopping playback may throw if nothing is playing; any error is ignored so the status
        // still updates.
        try { _audioPlayer.Stop(); } catch { }
        IsRecording = false;
        StatusMessage = "정지됨";
    }

    private void RetryMicPermission()
    {
        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = "ms-settings:privacy-microphone",
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"[WordStep1_1] 설정 열기 실패: {ex.Message}");
        }

        // The flag is cleared right after opening settings; the flow stays stopped until the
        // learner starts it again.
        MicPermissionDenied = false;
        StatusMessage = "권한을 허용한 뒤 학습을 다시 시작해 주세요";
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _flowCts?.Cancel();
            _flowCts?.Dispose();
            try { _audioPlayer.Stop(); } catch { }
        }
        base.Dispose(disposing);
    }
}
