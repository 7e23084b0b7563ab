/*
 * Runs a listen-and-repeat exercise over a reading unit's sentences, all cut from one audio file.
 * InitializeAsync preloads that file and starts RunFlowAsync without awaiting it. For each
 * sentence in QueNo order, the flow plays its audio segment, records up to 20 seconds, scores the
 * recording against the sentence text and stores the result on the matching SentenceListenItem.
 * _flowCts lets StopFlow and Dispose cancel the running loop. _resumeFlowOnRestart lets
 * RestartCommand start a new loop at CurrentIndex after a microphone denial or an error.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;           // ← Process.Start (마이크 설정 열기)
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Selmelin.Learning.Kit.Audio.Playback;
using Selmelin.Learning.Kit.Audio.Recording;
using Selmelin.Learning.Kit.Audio.Scoring;
using Selmelin.WPF.Common.Models.Content.Reading;
using Selmelin.WPF.Common.ViewModels.Base;

namespace Selmelin.Learning.Reading.ViewModels.Phases
{
    /// <summary>
    /// 리딩 Step 4-1 ViewModel — 듣고 따라 말하기 (반복)
    /// - 문장별 반복: 듣고 → 녹음 → 즉시 채점 → 다음 문장
    /// </summary>
    public class ReadingStep4_1ListenViewModel : BaseViewModel
    {
        private readonly IAudioCache _audioCache;
        private readonly IAudioPlayer _audioPlayer;
        private readonly ISoundEffectPlayer _soundEffects;
        private readonly IAudioRecorder _recorder;
        private readonly IReadingListenScorer _scorer;
        private readonly ReadingUnit _unit;

        /// <summary>
        /// Token source for the running flow; RestartCommand disposes and replaces it, while
        /// StopFlow and Dispose cancel it.
        /// </summary>
        private CancellationTokenSource? _flowCts;
        private int _currentIndex;
        private string _statusMessage = "준비 중...";
        private bool _isRecording;
        private bool _micPermissionDenied;
        private bool _canComplete;
        /// <summary>
        /// Set only by a microphone denial or an unexpected exception in the flow, never by
        /// StopFlow. After a plain stop, RestartCommand therefore replays the segment instead of
        /// resuming the loop.
        /// </summary>
        private bool _resumeFlowOnRestart;

        public ObservableCollection<SentenceListenItem> Sentences { get; } = new();

        public int CurrentIndex
        {
            get => _currentIndex;
            private set
            {
                SetProperty(ref _currentIndex, value);
                // ProgressDisplay is computed from CurrentIndex, so it has to be re-announced
                // whenever the index changes.
                OnPropertyChanged(nameof(ProgressDisplay));
            }
        }
        public int TotalCount => Sentences.Count;
        /// <summary>
        /// Math.Min keeps the left number within range; with no sentences, CurrentIndex 0 gives
        /// Min(1, 0) = 0, showing "0 / 0".
        /// </summary>
        public string ProgressDisplay => $"{Math.Min(CurrentIndex + 1, TotalCount)} / {TotalCount}";

        public string StatusMessage { get => _statusMessage; private set => SetProperty(ref _statusMessage, value); }
        public bool IsRecording { get => _isRecording; private set => SetProperty(ref _isRecording, value); }
        public bool MicPermissionDenied { get => _micPermissionDenied; private set => SetProperty(ref _micPermissionDenied, value); }
        public bool CanComplete { get => _canComplete; private set => SetProperty(ref _canComplete, value); }

        // 하단 버튼
        public RelayCommand RestartCommand { get; }
        public RelayCommand StopCommand { get; }
        public RelayCommand RetryMicCommand { get; }
        public RelayCommand SkipMicCommand { get; }
        public RelayCommand CompleteCommand { get; }

        public Action? OnNextRequested { get; set; }
        public Action? OnSkipRequested { get; set; }

        public ReadingStep4_1ListenViewModel(
            ReadingUnit unit,
            System.Collections.Generic.List<ReadingSentence> sentences,
            IAudioCache audioCache,
            IAudioPlayer audioPlayer,
            ISoundEffectPlayer soundEffects,
            IAudioRecorder recorder,
            IReadingListenScorer scorer)
        {
            _unit = unit;
            _audioCache = audioCache;
            _audioPlayer = audioPlayer;
            _soundEffects = soundEffects;
            _recorder = recorder;
            _scorer = scorer;

            // Sorting by QueNo makes CurrentIndex follow question order rather than list order;
            // the first item is flagged current so it is highlighted before the flow starts.
            foreach (var s in sentences.OrderBy(x => x.QueNo))
                Sentences.Add(new SentenceListenItem(s));
            if (Sentences.Count > 0) Sentences[0].IsCurrent = true;

            // After the flow has ended early, this resumes it at the current sentence; otherwise it
            // replays only the current sentence's segment with no cancellation token, so
            // StopCommand does not interrupt such a replay.
            RestartCommand = new RelayCommand(async () =>
            {
                if (_resumeFlowOnRestart)
                {
                    _resumeFlowOnRestart = false;
                    _flowCts?.Dispose();
                    _flowCts = new CancellationTokenSource();
                    await RunFlowAsync(_flowCts.Token);
                    return;
                }
                await PlayCurrentSegmentAsync();
            });
            StopCommand = new RelayCommand(StopFlow);
            RetryMicCommand = new RelayCommand(RetryMicPermission);
            SkipMicCommand = new RelayCommand(() => OnSkipRequested?.Invoke());
            // The enabled state reads CanComplete, but the command only re-queries it when
            // RunFlowAsync calls RaiseCanExecuteChanged.
            CompleteCommand = new RelayCommand(() => OnNextRequested?.Invoke(), () => CanComplete);
        }

        public async Task InitializeAsync()
        {
            // With no audio the step is skipped without starting the flow, so OnSkipRequested must
            // be assigned before InitializeAsync runs.
            if (string.IsNullOrEmpty(_unit.AudioUrl))
            {
                OnSkipRequested?.Invoke();
                return;
            }

            StatusMessage = "음원 준비 중...";
            await _audioCache.PreloadAsync(_unit.AudioUrl);

            // Preloading can finish without the file in the cache, which is treated the same as
            // having no audio.
            if (!_audioCache.IsCached(_unit.AudioUrl))
            {
                OnSkipRequested?.Invoke();
                return;
            }

            _flowCts = new CancellationTokenSource();
            // Not awaited, so InitializeAsync returns as soon as the flow starts; RunFlowAsync
            // catches its own exceptions.
            _ = RunFlowAsync(_flowCts.Token);
        }

        /// <summary>
        /// 문장별 듣고 따라 말하기 반복
        /// </summary>
        private async Task RunFlowAsync(CancellationToken ct)
        {
            try
            {
                while (CurrentIndex < Sentences.Count && !ct.IsCancellationRequested)
                {
                    var sentence = Sentences[CurrentIndex];
                    UpdateCurrentHighlight();

                    // ① 듣기
                    StatusMessage = "듣는 중...";
                    await PlayCurrentSegmentAsync(ct);
                    // The token is checked after each await, so cancellation stops the loop
                    // whether or not the awaited call throws.
                    if (ct.IsCancellationRequested) break;

                    // ② 녹음 시작음 + 녹음 (20번 시도)
                    _soundEffects.Play(SoundEffect.RecordingStart);
                    StatusMessage = "따라 말하세요...";
                    IsRecording = true;

                    var recordingResult = await _recorder.RecordAsync(maxSeconds: 20, ct: ct);

                    // The recording flag and stop sound are reset before the cancellation check,
                    // so a stopped run does not leave the UI showing a recording.
                    IsRecording = false;
                    _soundEffects.Play(SoundEffect.RecordingStop);

                    if (ct.IsCancellationRequested) break;

                    // ③ 마이크 권한 없음
                    if (recordingResult.MicPermissionDenied)
                    {
                        // Returns without advancing, so a restart repeats this same sentence from
                        // the listening step.
                        MicPermissionDenied = true;
                        _resumeFlowOnRestart = true;
                        StatusMessage = "마이크 권한이 필요합니다";
                        return;
                    }

                    // ④ 채점
                    StatusMessage = "채점 중...";
                    var wordPlus = sentence.Source.GetWordPlus();

                    // The scorer receives the recorded WAV bytes, the reference English text and
                    // the sentence's word-plus data, and returns the recognised text and a score.
                    var scoreResult = await _scorer.ScoreAsync(
                        recordingResult.WavData,
                        sentence.Source.EngText,
                        wordPlus);

                    sentence.StudentInput = scoreResult.StudentInput;
                    sentence.Score = scoreResult.Score;
                    sentence.IsScored = true;

                    // ⑤ 1초 대기 후 다음 문장
                    StatusMessage = "다음 문장으로...";
                    // Task.Delay throws OperationCanceledException when cancelled, which the first
                    // catch absorbs as a normal stop.
                    await Task.Delay(1000, ct);
                    if (ct.IsCancellationRequested) break;

                    // The last-sentence check comes before the increment, so CurrentIndex stays at
                    // Count - 1 and ProgressDisplay ends at "N / N".
                    if (CurrentIndex >= Sentences.Count - 1)
                    {
                        // 마지막 문장 완료
                        StatusMessage = "모든 문장 완료";
                        CanComplete = true;
                        CompleteCommand.RaiseCanExecuteChanged();
                        // 자동 완료는 하지 않고 사용자가 [다음] 버튼 누르도록 함 (Step 4-2 결과 확인)
                        return;
                    }

                    CurrentIndex++;
                }
            }
            catch (OperationCanceledException) { /* 정상 취소 */ }
            catch (Exception)
            {
                // Any other failure, such as in recording or scoring, stops the loop at the
                // current sentence and arms RestartCommand to resume there.
                _resumeFlowOnRestart = true;
                StatusMessage = "오류가 발생했습니다. [다시 듣기] 를 눌러주세요";
            }
            finally
            {
                // Runs on every exit path, including the early returns, so IsRecording is never
                // left true.
                IsRecording = false;
            }
        }

        /// <summary>현재 문장 구간을 듣기</summary>
        private async Task PlayCurrentSegmentAsync(CancellationToken ct = default)
        {
            // Guards against an index past the end and a missing or uncached file; each case
            // returns without playing anything.
            if (CurrentIndex >= Sentences.Count) return;
            if (string.IsNullOrEmpty(_unit.AudioUrl)) return;

            var item = Sentences[CurrentIndex];
            var bytes = _audioCache.GetCachedBytes(_unit.AudioUrl);
            if (bytes == null) return;

            // A missing start becomes 0, and a missing end becomes start + 5 in the same unit; for
            // example, a start of 12.5 gives an end of 17.5.
            double start = item.Source.AudioStart ?? 0;
            double end = item.Source.AudioEnd ?? (start + 5);

            await _audioPlayer.PlaySegmentAsync(bytes, start, end, ct);
        }

        private void UpdateCurrentHighlight()
        {
            // Every sentence before CurrentIndex is marked done and only the one at CurrentIndex
            // is marked current, so the view reflects the index alone.
            for (int i = 0; i < Sentences.Count; i++)
            {
                Sentences[i].IsCurrent = (i == CurrentIndex);
                Sentences[i].IsDone = (i < CurrentIndex);
            }
        }

        private void StopFlow()
        {
            // Cancelling ends the loop at its next await or check; the flags are also reset here
            // because the loop's finally block may run later.
            _flowCts?.Cancel();
            try { _audioPlayer.Stop(); } catch { }
            IsRecording = false;
            StatusMessage = "정지됨";
        }

        /// <summary>
        /// 마이크 권한 다시 확인 — Windows 10/11 설정 앱의 마이크 페이지를 직접 엶.
        /// 사용자가 토글 ON으로 바꾼 뒤 [다시 듣기]를 누르면 재시도.
        /// </summary>
        private void RetryMicPermission()
        {
            try
            {
                // A ms-settings: URI only opens through the shell, which is why UseShellExecute is
                // required; a failure to launch is ignored.
                Process.Start(new ProcessStartInfo
                {
                    FileName = "ms-settings:privacy-microphone",
                    UseShellExecute = true
                });
            }
            catch (Exception)
            {
            }

            // This only clears the warning and does not restart the flow; pressing Restart
            // resumes, because the denial already set _resumeFlowOnRestart.
            MicPermissionDenied = false;
            StatusMessage = "권한 변경 후 [다시 듣기] 를 눌러주세요";
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Cancelling before disposing lets a running loop observe the cancellation through
                // its token.
                _flowCts?.Cancel();
                _flowCts?.Dispose();
                try { _audioPlayer.Stop(); } catch { }
            }
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// 한 문장의 학습 상태 — 진행 표시 + 점수 표시에 사용
    /// </summary>
    public class SentenceListenItem : BaseViewModel
    {
        private bool _isCurrent;
        private bool _isDone;
        private bool _isScored;
        private int _score;
        private string _studentInput = "";

        public ReadingSentence Source { get; }

        /// <summary>
        /// Read-only pass-throughs to the wrapped ReadingSentence, so the view can bind directly to
        /// this item.
        /// </summary>
        public int SentenceId => Source.SentenceId;
        public int QueNo => Source.QueNo;
        public string EngText => Source.EngText;
        public string KorText => Source.KorText;

        /// <summary>현재 진행 중인 문장?</summary>
        public bool IsCurrent { get => _isCurrent; set => SetProperty(ref _isCurrent, value); }

        /// <summary>완료된 문장?</summary>
        public bool IsDone { get => _isDone; set => SetProperty(ref _isDone, value); }

        /// <summary>채점 완료?</summary>
        public bool IsScored { get => _isScored; set => SetProperty(ref _isScored, value); }

        /// <summary>0~99</summary>
        public int Score
        {
            get => _score;
            set
            {
                // ScoreCategory is derived from Score, so it is re-announced whenever Score
                // changes; a score of 79 reads as Mid and 80 as Good.
                SetProperty(ref _score, value);
                OnPropertyChanged(nameof(ScoreCategory));
            }
        }

        /// <summary>80+ = Good, 50~79 = Mid, 50 미만 = Bad</summary>
        public string ScoreCategory =>
            Score >= 80 ? "Good" :
            Score >= 50 ? "Mid" :
            "Bad";

        /// <summary>Whisper가 인식한 학생 발음 텍스트</summary>
        public string StudentInput { get => _studentInput; set => SetProperty(ref _studentInput, value); }

        public SentenceListenItem(ReadingSentence src)
        {
            Source = src;
        }
    }
}
