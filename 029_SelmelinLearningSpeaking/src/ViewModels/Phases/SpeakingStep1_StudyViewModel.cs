using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Selmelin.Learning.Kit.Audio.Playback;
using Selmelin.Learning.Kit.Audio.Recording;
using Selmelin.Learning.Kit.Audio.Scoring;
using Selmelin.Learning.Kit.Controls;
using Selmelin.WPF.Common.Models.Content.Speaking;
using Selmelin.WPF.Common.Services.Network;
using Selmelin.WPF.Common.Services.System;
using Selmelin.WPF.Common.ViewModels.Base;

namespace Selmelin.Learning.Speaking.ViewModels.Phases
{
    /// <summary>
    ///  Step 1 학습 — 원어민 문장 클립 재생 → 마이크 켜기 → 따라 말하기 → 자동 종료
    ///  학습 7회 / 수정 3회 시도 후 다음 문장
    ///  1회 시도 최대 10초
    /// </summary>
    public class SpeakingStep1_StudyViewModel : BaseViewModel
    {
        private readonly IReadOnlyList<SpeakingSentence> _sentences;
        private readonly IAudioRecorder _recorder;
        private readonly IMoviePhonemeScorer _scorer;
        private readonly ISpeechGrader _grader;
        private readonly ICdnService _cdn;
        private readonly ISoundEffectPlayer _sfx;

        private bool _stopped;
        private int _noAttemptStreak;
        // ★ 멈춤 상태 — TogglePause 가 관리. Halted 가 (Step 종료 OR 멈춤) 을 한 번에 본다
        private bool _isPaused;
        // 현재 문장 (전체 목록 기준 인덱스)
        private int _currentSentenceIndex;

        private string? _videoUrl;
        public Action? ReplayVideoRequested { get; set; }
        /// <summary>문장 이동 직전 필름 효과 콜백 — 화면이 연결(비동기, 끝날 때까지 대기).</summary>
        public Func<Task>? SentenceAdvancing { get; set; }

        // 옆/다음 클립 — 필름 사진 자리에 바인딩
        private string? _prevVideoUrl;
        private string? _nextVideoUrl;

        public int CurrentSentenceIndex
        {
            get => _currentSentenceIndex;
            private set
            {
                // Skipping equal values avoids rebuilding the dots and raising every dependent
                // property with no change.
                if (_currentSentenceIndex == value) return;
                SetProperty(ref _currentSentenceIndex, value);
                OnPropertyChanged(nameof(CurrentSentence));
                OnPropertyChanged(nameof(SentenceKo));
                OnPropertyChanged(nameof(SentenceEn));
                OnPropertyChanged(nameof(PitchPoints));
                OnPropertyChanged(nameof(PitchWordBounds));
                OnPropertyChanged(nameof(ClipAspect));
                OnPropertyChanged(nameof(SentenceProgressLabel));
                RebuildSentenceDots();
            }
        }

        public SpeakingSentence? CurrentSentence
        {
            get
            {
                // Null outside the range; the text, pitch and aspect properties fall back to empty
                // values or 0.
                if (_currentSentenceIndex < 0 || _currentSentenceIndex >= _sentences.Count) return null;
                return _sentences[_currentSentenceIndex];
            }
        }

        public string? VideoUrl
        {
            get => _videoUrl;
            private set { SetProperty(ref _videoUrl, value); OnPropertyChanged(nameof(HasVideo)); }
        }

        /// <summary>
        ///  비디오 URL 이 채워져 있는지
        /// </summary>
        public bool HasVideo => _videoUrl != null;

        public string? PrevVideoUrl
        {
            get => _prevVideoUrl;
            private set => SetProperty(ref _prevVideoUrl, value);
        }

        public string? NextVideoUrl
        {
            get => _nextVideoUrl;
            private set => SetProperty(ref _nextVideoUrl, value);
        }

        // ─────────────────────────────────────────────
        //  문장 텍스트 (SentenceKo / SentenceEn)
        // ─────────────────────────────────────────────

        public string SentenceKo => CurrentSentence?.SentenceKo ?? "";
        public string SentenceEn => CurrentSentence?.SentenceEn ?? "";

        // ★ 발화 곡선 — 문장마다 달라지므로 CurrentSentenceIndex 변경 시 발송.
        public double[] PitchPoints => CurrentSentence?.PitchPoints ?? Array.Empty<double>();

        // ★ 단어 경계 — 발화 곡선의 단어별 구간 분할선.
        public double[] PitchWordBounds => CurrentSentence?.PitchWordBounds ?? Array.Empty<double>();

        // ★ 영상 가로:세로 비율 (width/height — 예 9:16 세로 클립이면 ≈0.5625).
        public double ClipAspect => CurrentSentence?.ClipAspect ?? 0;

        // 진행정보 (현재 문장 / 전체 문장)
        public string SentenceProgressLabel => $"문장 {Math.Min(_currentSentenceIndex + 1, _sentences.Count)} / {_sentences.Count}";

        // ─────────────────────────────────────────────
        //  상태
        // ─────────────────────────────────────────────

        private bool _isVideoPlaying;
        public bool IsVideoPlaying
        {
            get => _isVideoPlaying;
            set
            {
                if (_isVideoPlaying == value) return;
                SetProperty(ref _isVideoPlaying, value);
                RaiseMicState();
            }
        }

        private double _micLevel;
        public double MicLevel
        {
            get => _micLevel;
            private set => SetProperty(ref _micLevel, value);
        }

        private bool _hasVoiceStarted;
        public bool HasVoiceStarted
        {
            get => _hasVoiceStarted;
            private set => SetProperty(ref _hasVoiceStarted, value);
        }

        // 이 레벨 이상이면 목소리가 들린 것으로 본다
        private const double VoiceOnLevel = 0.03;

        /// <summary>마이크 듣는 중 여부 — View 가 소프트 링 펄스 활성화에 bind.</summary>
        private bool _isListening;
        public bool IsListening
        {
            get => _isListening;
            private set { SetProperty(ref _isListening, value); RaiseMicState(); }
        }

        /// <summary>채점 중 — View 가 체크 회전에 bind.</summary>
        private bool _isChecking;
        public bool IsChecking
        {
            get => _isChecking;
            private set { SetProperty(ref _isChecking, value); RaiseMicState(); }
        }

        // SpeakingGame.xaml 의 CenterFeedback/SuccessSubText/HintText Style Trigger 용

        private string _feedbackText = "";
        public string FeedbackText
        {
            get => _feedbackText;
            private set => SetProperty(ref _feedbackText, value);
        }

        private string _feedbackKind = "";
        public string FeedbackKind
        {
            get => _feedbackKind;
            private set => SetProperty(ref _feedbackKind, value);
        }

        /// <summary>
        /// Order sets priority: checking beats recording beats playing, and a waiting state shows
        /// only when none is active.
        /// </summary>
        public string MicState
        {
            get
            {
                if (IsChecking) return "checking";
                if (IsListening) return "recording";
                if (IsVideoPlaying) return "playing";
                if (_awaitingSpeak) return _isRetryWait ? "retry" : "ready";
                return "idle";
            }
        }

        public string SuccessSubText
        {
            get
            {
                if (RepeatCount < TotalRepeatCount)
                    return "클립이 다시 재생돼요";
                return "다음 문장으로 넘어갑니다";
            }
        }

        // 수정 모드(3회) 여부 — 아니면 학습 모드(7회)
        public bool IsFixMode { get; }

        ///<summary>현재 시도 번호(1부터) — 큐 시간 계산의 단일 원천. RepeatCount 는 시도 완료로
        ///증가하므로 여기에 +1 해야 "지금 따라할 시도" 가 나온다.</summary>
        public int CurrentAttemptNo => Math.Min(_repeatCount + 1, TotalRepeatCount);

        /// <summary>시도별 큐(따라하기) 시간(ms) — 시도 번호(1부터). 7회 [1200,1000,1000,1000,1000,1000,1000],
        /// 3회 [1000,1000,1000].</summary>
        private static readonly int[] StudyCueMs = { 1200, 1000, 1000, 1000, 1000, 1000, 1000 };
        private static readonly int[] FixCueMs = { 1000, 1000, 1000 };

        private int CueMsFor(int attemptNo)
        {
            var arr = IsFixMode ? FixCueMs : StudyCueMs;
            // Out-of-range attempt numbers mean no cue, not an exception.
            if (attemptNo < 1 || attemptNo > arr.Length) return 0;
            return arr[attemptNo - 1];
        }

        private bool _isCueShowing;
        /// <summary>따라하기 큐(카운트다운) 진행 중 — 화면이 카운트다운 보드 오버레이에 바인딩.</summary>
        public bool IsCueShowing
        {
            get => _isCueShowing;
            private set => SetProperty(ref _isCueShowing, value);
        }

        private bool _isClipHeld;
        /// <summary>영상 보류 — 큐 구간 동안 클립 재생을 막는다. false 가 되면 새 URL 로 재생 가능.</summary>
        public bool IsClipHeld
        {
            get => _isClipHeld;
            private set => SetProperty(ref _isClipHeld, value);
        }

        /// <summary>큐(따라하기) 시작 — 클립 보류 + 카운트다운 보드. showText=false 면 보드 없이 보류만.</summary>
        private int BeginCue(bool showText = true)
        {
            int ms = CueMsFor(CurrentAttemptNo);
            // Attempt numbers past the table give 0: no hold and no board, and the caller plays at
            // once or not at all.
            if (ms <= 0) return 0;   // 큐 없는 시도 — 보류 없이 평소대로 종료
            IsClipHeld = true;
            if (showText) IsCueShowing = true;
            return ms;
        }

        private void ClearCue()
        {
            IsCueShowing = false;
            IsClipHeld = false;
        }

        /// <summary>큐 시간(ms)만큼 카운트다운 보드를 띄운 뒤 클립을 다시 재생.
        /// 큐 없는 시도(ms=0)는 바로 재생.</summary>
        private async Task EndCueAndPlayAsync(int ms)
        {
            if (ms > 0)
            {
                IsCueShowing = true;
                // A cancelled cue closes the board and releases the hold but never replays the
                // clip; resume is what plays it.
                try { await Task.Delay(ms, _cts.Token); } catch (OperationCanceledException) { ClearCue(); return; }
                ClearCue();   // 보드 닫음 + 보류 해제
                // A pause can arrive after the delay but before replay; this check stops the clip
                // from starting while paused.
                if (Halted) return;
            }
            ReplayVideoRequested?.Invoke();
        }

        /// <summary>큐 보드 후 재생.</summary>
        private async Task RunCueThenReplayAsync()
        {
            int ms = BeginCue();
            await EndCueAndPlayAsync(ms);
        }

        /// <summary>영어 문장은 항상 표시한다.</summary>
        public bool ShowEnglish => true;

        private void RaiseAttemptProps()
        {
            OnPropertyChanged(nameof(CurrentAttemptNo));
        }

        public string HintText
        {
            get
            {
                return MicState switch
                {
                    "checking" => "",
                    "recording" => "",
                    "playing" => "잘 들으세요",
                    "retry" or "ready" => "말하세요",
                    _ => "",
                };
            }
        }

        public string HintKind
        {
            get
            {
                return MicState switch
                {
                    "retry" or "ready" => "light",
                    _ => "dim",
                };
            }
        }

        private void SetFeedback(string text, string kind)
        {
            FeedbackText = text;
            FeedbackKind = kind;
            RaiseMicState();
        }

        private void RaiseMicState()
        {
            OnPropertyChanged(nameof(MicState));
            OnPropertyChanged(nameof(HintText));
            OnPropertyChanged(nameof(HintKind));
            OnPropertyChanged(nameof(SuccessSubText));
        }

        /// <summary>
        ///  문장 진행 도트 (0=미진행, 1=완료, 2=현재 문장).
        /// </summary>
        public ObservableCollection<int> SentenceDots { get; } = new ObservableCollection<int>();
        public ObservableCollection<int> RepeatDots { get; } = new ObservableCollection<int>();

        /// <summary>
        ///  이번 문장에서 끝난 시도 수 (도트 자리)
        /// </summary>
        public int RepeatCount
        {
            get => _repeatCount;
            private set
            {
                if (_repeatCount == value) return;
                SetProperty(ref _repeatCount, value);
                RebuildRepeatDots();
                RaiseAttemptProps();
            }
        }

        // ─────────────────────────────────────────────
        //  이벤트
        // ─────────────────────────────────────────────

        public Action? Completed { get; set; }
        public Action? ExitRequested { get; set; }

        /// <summary>개발자 UnitNo 점프 — 새 Speaking 세션(유닛)을 시작한다.</summary>
        public Action<int>? DevJumpToStep { get; set; }
        public bool IsDevPauseVisible => SpeakingModule.DevPause;
        public bool IsDevStepJumpVisible => SpeakingModule.DevStepJump;

        /// <summary>
        ///  정지 — 진행 중인 소리/영상/녹음을 멈춘다.
        ///  멈춤 해제는 같은 버튼으로만.
        /// </summary>
        public bool IsPaused
        {
            get => _isPaused;
            private set { SetProperty(ref _isPaused, value); OnPropertyChanged(nameof(PauseLabel)); }
        }

        public string PauseLabel => IsPaused ? "▶ 계속" : "❙❙ 정지";

        /// <summary>진행 정지 단일 지점 — Step 종료(_stopped) 또는 정지(_isPaused). 비동기 흐름이 이 값을 본다.</summary>
        private bool Halted => _stopped || _isPaused;

        public void TogglePause()
        {
            // Step 끝난 뒤 정지·재개 차단
            if (_stopped) return;
            if (!IsPaused)
            {
                // 정지 — 취소 → 대기 중 흐름 탈출. 큐 초기화.
                IsPaused = true;
                try { _cts.Cancel(); } catch (Exception ex) { AppLog.Warn("[SpeakingStep1_StudyViewModel] TogglePause 실패 — 넘어감", ex); }
                ClearCue();
                IsListening = false;
                IsChecking = false;
                MicLevel = 0;
                _awaitingSpeak = false;
                _attemptRunning = false;
                RaiseMicState();
            }
            else
            {
                // 재개 — 취소된 토큰 교체 후 현재 클립을 다시 재생(영상 없으면 말하기 대기).
                IsPaused = false;
                // Resume needs a fresh token, because the cancelled one would end every new wait
                // at once.
                _cts = new CancellationTokenSource();
                ClearCue();
                // Resume starts the current clip from the top and does not restart the interrupted
                // attempt; without a clip it goes straight to waiting to speak.
                if (HasVideo) ReplayVideoRequested?.Invoke();
                else SetAwaitSpeak(retry: false);
            }
        }

        // ─────────────────────────────────────────────
        //  화면 진행 — 판정은 뒤(백그라운드 채점)에서 따로
        // ─────────────────────────────────────────────

        private CancellationTokenSource _cts = new CancellationTokenSource();
        /// <summary>뒤 채점(ScoreInBackgroundAsync)끼리 겹쳐 인식 엔진을 동시에 쓰지 않도록 직렬화.</summary>
        private readonly SemaphoreSlim _scoreLock = new SemaphoreSlim(1, 1);
        // ★ 시도별 판정 마크 (4=채점 중·실패, 1=통과·판정 불가).
        //   RepeatCount = _attemptMarks.Count
        private readonly List<int> _attemptMarks = new List<int>();

        private int _repeatCount;
        private const int DotUpcoming = 0;
        private const int DotDone = 1;

        /// <summary>시도 결과 채점 중 또는 실패 마크.</summary>
        private const int DotTried = 4;

        // ★ 학습 7회 / 수정 3회
        private const int FixRepeatCount = 3;
        private readonly int TotalRepeatCount;
        private const int MaxRecordSeconds = 10;
        private const int SilenceMs = 1200;
        private const int StartGraceMs = 2500;
        private const int BeepGapMs = 200;  // 시작음 → 마이크 가동까지

        // ─────────────────────────────────────────────
        //  초기화
        // ─────────────────────────────────────────────

        public SpeakingStep1_StudyViewModel(
            IReadOnlyList<SpeakingSentence> sentences,
            IAudioRecorder recorder,
            IMoviePhonemeScorer scorer,
            ISpeechGrader grader,
            ICdnService cdn,
            ISoundEffectPlayer sfx,
            int unitNo = 0,
            bool isFixMode = false)
        {
            IsFixMode = isFixMode;
            TotalRepeatCount = isFixMode ? FixRepeatCount : 7;   // 학습 7회 / 수정 3회
            _sentences = sentences ?? throw new ArgumentNullException(nameof(sentences));
            _recorder = recorder ?? throw new ArgumentNullException(nameof(recorder));
            _scorer = scorer ?? throw new ArgumentNullException(nameof(scorer));
            _grader = grader ?? throw new ArgumentNullException(nameof(grader));
            _cdn = cdn ?? throw new ArgumentNullException(nameof(cdn));
            _sfx = sfx ?? throw new ArgumentNullException(nameof(sfx));

            UnitLabel = unitNo > 0 ? $"Unit {unitNo}" : "Unit";

            RebuildSentenceDots();
            RebuildRepeatDots();
        }

        /// <summary>세션 번호 표시용 (예: "Unit 4"). ctor 의 unitNo 로 채워진다.</summary>
        public string UnitLabel { get; }

        public async Task InitializeAsync()
        {
            // An empty list completes at once; every later path assumes at least one sentence.
            if (_sentences.Count == 0)
            {
                Completed?.Invoke();
                return;
            }

            // The backing field is set directly because the setter returns early when the value is
            // already 0, so the notifications are raised by hand.
            _currentSentenceIndex = 0;
            // ★ 초기화는 CurrentSentenceIndex setter 를 타지 않으므로 직접 발송
            OnPropertyChanged(nameof(CurrentSentenceIndex));
            OnPropertyChanged(nameof(CurrentSentence));
            OnPropertyChanged(nameof(SentenceKo));
            OnPropertyChanged(nameof(SentenceEn));
            OnPropertyChanged(nameof(PitchPoints));
            OnPropertyChanged(nameof(PitchWordBounds));
            OnPropertyChanged(nameof(ClipAspect));
            OnPropertyChanged(nameof(SentenceProgressLabel));
            RebuildSentenceDots();

            _attemptMarks.Clear();
            _repeatCount = 0;
            OnPropertyChanged(nameof(RepeatCount));
            RebuildRepeatDots();
            RaiseAttemptProps(); // ★ CurrentAttemptNo 바인딩 갱신

            // 첫 step 영상 로드 — 큐 구간 동안 보류 후 재생
            _ = CurrentSentence;
            // The hold is taken before the URL load so the bound player cannot start the clip
            // while the cue is still pending.
            int phase1Cue = BeginCue(showText: true);
            await LoadVideoUrlAsync();
            if (VideoUrl == null)
            {
                // 영상 없음 — 클립 재생 불가 → 시도 대기로 fallback
                ClearCue();
                SetAwaitSpeak(retry: false);
                return;
            }

            // 큐 시간(ms)을 카운트한 뒤 클립 재생
            if (phase1Cue > 0) await EndCueAndPlayAsync(phase1Cue);
        }

        private async Task LoadVideoUrlAsync()
        {
            var sentence = CurrentSentence;
            // Neighbour thumbnails are signed even when the current clip is missing.
            if (sentence == null || string.IsNullOrWhiteSpace(sentence.VideoClipUrl))
            {
                VideoUrl = null;
                PrevVideoUrl = await SignNeighborAsync(_currentSentenceIndex - 1);
                NextVideoUrl = await SignNeighborAsync(_currentSentenceIndex + 1);
                return;
            }
            try
            {
                // A signing failure is logged and treated like a missing clip, so callers fall
                // back to waiting to speak.
                VideoUrl = await _cdn.GetSignedUrlAsync(sentence.VideoClipUrl);
            }
            catch (Exception ex)
            {
                AppLog.Warn("[Step1_Study] Signed URL 변환 실패", ex);
                VideoUrl = null;
            }
            // 필름 띠 옆 사진(앞/다음 클립)
            PrevVideoUrl = await SignNeighborAsync(_currentSentenceIndex - 1);
            NextVideoUrl = await SignNeighborAsync(_currentSentenceIndex + 1);
        }

        /// <summary>인접 클립(index 범위 밖이면 null) 서명 URL — 필름 사진 표시용.</summary>
        private async Task<string?> SignNeighborAsync(int index)
        {
            // Out-of-range neighbours (before the first, after the last) have no thumbnail;
            // signing errors also give null.
            if (index < 0 || index >= _sentences.Count) return null;
            var url = _sentences[index].VideoClipUrl;
            if (string.IsNullOrWhiteSpace(url)) return null;
            try { return await _cdn.GetSignedUrlAsync(url); }
            catch (Exception ex) { AppLog.Warn($"[Step1_Study] 이웃 클립 URL 변환 실패 — index={index}", ex); return null; }
        }

        /// <summary>
        ///  영상 종료 콜백 — 화면(View)이 호출.
        ///  → 말하기 대기
        /// </summary>
        public Task OnVideoEndedAsync()
        {
            // A clip ending while paused or after cleanup does not enable speaking; resume replays
            // the clip instead.
            if (CurrentSentence == null || Halted) return Task.CompletedTask;
            SetAwaitSpeak(retry: _isRetryWait);
            return Task.CompletedTask;
        }

        /// <summary>
        ///  영상 재생 실패 콜백 — 화면(View)이 호출.
        ///  시도 횟수 소모/대사 진행 없이 안내 → 말하기 대기로.
        /// </summary>
        public void HandleMediaFailed(string reason)
        {
            AppLog.Warn("[Step1_Study] 클립 재생 실패 — 안내 후 말하기 대기로 — " + reason, null);
            if (CurrentSentence == null || Halted) return;
            SelmelinDialog.Show(SelmelinDialogKind.PlaybackError);
            // The dialog is modal, and a pause or cleanup may happen while it is open, so the
            // state is checked again.
            if (Halted) return;
            // Keeps the current retry state; a failed playback uses up no attempt and does not
            // move to another sentence.
            SetAwaitSpeak(retry: _isRetryWait);  // 시도 횟수 소모 없이 다시 시도
        }

        /// <summary>클립 끝난 뒤 말할 준비 상태</summary>
        private bool _awaitingSpeak;
        /// <summary>시도 중 단일 실행 가드</summary>
        private bool _attemptRunning;
        /// <summary>재시도 대기 여부 — MicState 가 "retry" 로 보인다.</summary>
        private bool _isRetryWait;

        public async Task OnSpeakClickedAsync()
        {
            // The guards keep attempts to one at a time; _attemptRunning also covers the beep gap,
            // before IsListening becomes true.
            if (!_awaitingSpeak || _attemptRunning || IsListening || IsChecking || Halted) return;
            _attemptRunning = true;
            try { await RunAttemptAsync(); }
            finally { _attemptRunning = false; }
        }

        /// <summary>클립 다시보기 — 현재 클립을 다시 재생한다. 클립이 없거나 정지 중이면 무시.</summary>
        public void RequestReplayClip()
        {
            if (Halted || !HasVideo) return;
            ReplayVideoRequested?.Invoke();
        }

        /// <summary>말할 준비 됨 표시 — MicState 갱신으로 "말하세요" 안내가 뜬다.</summary>
        private void SetAwaitSpeak(bool retry)
        {
            _awaitingSpeak = true;
            _isRetryWait = retry;
            RaiseMicState();
        }

        // ★ 1회 시도 — 시작음 → 녹음 → 무음 검사 → 마크 예약 + 뒤 채점 → 다음 큐/다음 문장
        private async Task RunAttemptAsync()
        {
            var current = CurrentSentence;
            if (current == null || Halted) return;

            try
            {
                // 이전 시도의 성공 피드백은 새 시도에서 비운다.
                if (FeedbackKind == "success")
                    SetFeedback("", "");

                // ★ 이 발화에서 목소리가 한 번이라도 들렸는지
                HasVoiceStarted = false;
                // ★ 시작음 — 비프 길이만큼 마이크 가동을 늦춘다.
                _sfx.Play(SoundEffect.BeepStart);
                // Cancelled by pause or cleanup: leave quietly. The pause path has already reset
                // mic state and the wait flags.
                try { await Task.Delay(BeepGapMs, _cts.Token); } catch (OperationCanceledException) { return; }
                // Pause can land right after the delay completes, so the flag is checked again
                // before the mic starts.
                if (Halted) return;

                // The ready state is dropped before recording so a second speak click is ignored
                // while listening.
                _awaitingSpeak = false;
                IsListening = true;
                var result = await _recorder.RecordAsync(
                    maxSeconds: MaxRecordSeconds,
                    silenceMs: SilenceMs,
                    ct: _cts.Token,
                    onLevelChanged: lvl => { MicLevel = lvl; if (lvl >= VoiceOnLevel) HasVoiceStarted = true; },
                    startGraceMs: StartGraceMs);
                IsListening = false;
                MicLevel = 0;
                // A pause during recording cancels it; the result is then discarded, not scored,
                // and the attempt is not counted.
                if (Halted) return;

                if (result.MicPermissionDenied)
                {
                    SelmelinDialog.Show(SelmelinDialogKind.MicDenied);
                    // Permission denial uses no attempt; the user is put back in retry wait.
                    SetAwaitSpeak(retry: true);
                    return;
                }

                // ★ 녹음 없이(목소리 미감지) 넘어갈 수 없다
                var wavData = result.WavData;
                // Byte count divided by 32000 gives rough seconds, e.g. 24000 bytes ≈ 0.75 s. The
                // header is included, so very short clips come out slightly long.
                double audioSec = (wavData?.Length ?? 0) / 32000.0; // 16k·16bit·mono = 32KB/s 헤더 포함
                // An attempt counts only if the audio is at least 0.5 s long and the level reached
                // VoiceOnLevel at least once; otherwise no dot is used and the user is asked
                // again.
                if (wavData == null || wavData.Length <= 0 || audioSec < 0.5 || !HasVoiceStarted)
                {
                    // 2회 연속 무발화 시 마이크 점검 안내
                    _noAttemptStreak++;
                    // Two silent attempts in a row show the mic-check dialog. The counter resets
                    // so it appears at most every second silent attempt, and any voiced attempt
                    // resets it.
                    if (_noAttemptStreak >= 2)
                    {
                        _noAttemptStreak = 0;
                        SelmelinDialog.Show(
                                SelmelinDialogKind.MicCheck);
                    }
                    SetFeedback("목소리가 안 들렸어요 — 다시 말해 보세요", "warn");
                    SetAwaitSpeak(retry: true);
                    return;
                }
                _noAttemptStreak = 0;
                _isRetryWait = false;

                // 시도 1건 = 마크 1 예약(채점 중) — 도트가 발화와 함께 차오른다
                int markIdx = _attemptMarks.Count;
                _attemptMarks.Add(DotTried);
                RepeatCount = _attemptMarks.Count;
                SetFeedback("", "");   // ★ 통과·실패 피드백은 뒤 채점 도착 시만(ApplyLateVerdict)

                // 뒤 채점(fire & forget) — 채점이 화면을 막지 않는다.
                ScoreInBackgroundAsync(current.SentenceId, wavData!, markIdx);

                // 도트 전부 참 = 이 문장 끝 → 다음 문장.
                if (RepeatCount >= TotalRepeatCount)
                {
                    await AdvanceToNextSentenceAsync();
                    return;
                }

                if (HasVideo)
                {
                    await RunCueThenReplayAsync();   // 큐 → 재생
                    return;
                }
                SetAwaitSpeak(retry: false);
            }
            catch (OperationCanceledException)
            {
                IsListening = false;
                IsChecking = false;
            }
            catch (Exception ex)
            {
                IsListening = false;
                IsChecking = false;
                AppLog.Warn("[Step1_Study] RunAttempt 예외", ex);
                SetAwaitSpeak(retry: true);
            }
        }

        /// <summary>
        /// ★ 뒤 채점. 판정 결과로 예약된 마크를 확정한다.
        /// 채점끼리는 _scoreLock 으로 직렬화하여 인식 엔진 경합을 막는다.
        /// </summary>
        private async Task ScoreInBackgroundAsync(int sentenceId, byte[] wav, int markIndex)
        {
            bool? pass = null;
            try
            {
                // The wait uses the shared token, so pause or cleanup cancels queued scorings and
                // returns without touching any mark, which stays at 4.
                await _scoreLock.WaitAsync(_cts.Token);
                try
                {
                    var sentence = _sentences.FirstOrDefault(s => s.SentenceId == sentenceId);
                    var candidates = await _scorer.GetCandidatesAsync(sentenceId, _cts.Token);
                    var variants = await _scorer.GetVariantsAsync(sentenceId, _cts.Token);
                    var verdict = await _grader.GradeSentenceAsync(
                        wav, sentence?.SentenceEn ?? "", candidates, Array.Empty<string>(), variants, SpeechGradeMode.FullSentence, _cts.Token);
                    pass = verdict.IsCorrect ? true : (await IsUndecidableAsync(verdict) ? null : false);
                }
                finally
                {
                    _scoreLock.Release();
                }
            }
            catch (OperationCanceledException) { return; }
            catch (Exception ex)
            {
                AppLog.Warn("[Step1_Study] 뒤 채점 예외(판정 불가=통과)", ex);
                pass = null;
            }

            // After cleanup no mark is changed and the dispatcher is not called.
            if (_stopped) return;
            // The verdict arrives off the UI thread; the bound ObservableCollection and properties
            // must be changed on the dispatcher. With no Application (for example in a test host),
            // it is applied directly.
            var ui = System.Windows.Application.Current?.Dispatcher;
            if (ui == null) ApplyLateVerdict(sentenceId, markIndex, pass);
            else ui.Invoke(() => ApplyLateVerdict(sentenceId, markIndex, pass));
        }

        /// <summary>인식 결과가 비었고 보조 판정도 3초 안에 오지 않거나 없으면 판정 불가.
        /// ★ 판정 불가 = PASS 로 취급한다.</summary>
        private static async Task<bool> IsUndecidableAsync(SpeechSentenceVerdict verdict)
        {
            // Any recognized text makes the verdict decidable, so an incorrect result stays a
            // failure.
            if (verdict.Recognized.Length > 0)
                return false;
            // When nothing was recognized, the secondary result gets at most 3 s; a timeout or a
            // null result counts as undecidable, which the caller treats as a pass.
            var winner = await Task.WhenAny(verdict.Machine, Task.Delay(3000));
            return winner != verdict.Machine || await verdict.Machine == null;
        }

        /// <summary>판정 도착 — 예약된 마크를 확정한다. 다른 문장으로 넘어간 뒤 도착한 판정은 건너뜀.</summary>
        private void ApplyLateVerdict(int sentenceId, int markIndex, bool? verdict)
        {
            if (_stopped) return;
            // The marks list is cleared on every sentence change, so a verdict for an earlier
            // sentence would point at a wrong slot; it is dropped here.
            if (CurrentSentence?.SentenceId != sentenceId) return;
            // markIndex can be out of range once the list has been cleared for the next sentence.
            if (markIndex < 0 || markIndex >= _attemptMarks.Count) return;

            // ★ 실패(false)만 마크 4로 남고, 통과(true)·판정 불가(null)는 완료(1).
            bool mark = verdict != false;
            _attemptMarks[markIndex] = mark ? DotDone : DotTried;
            RebuildRepeatDots();
            // 가장 최근 시도의 판정이고 다음 시도가 진행 중이 아닐 때만 피드백을 띄운다.
            if (markIndex != _attemptMarks.Count - 1 || IsListening || _attemptRunning) return;
            if (verdict == true)
                SetFeedback("잘 말했어요", "success");
            else if (verdict == false)
                SetFeedback("아쉬워요 — 다음엔 더 또박또박!", "retry");
        }

        private async Task AdvanceToNextSentenceAsync()
        {
            // 다음 문장이 있으면 이동, 마지막 문장이면 완료.
            if (_currentSentenceIndex >= _sentences.Count - 1)
            {
                Completed?.Invoke();
                return;
            }

            // Marks are cleared before the index changes; any verdict still pending for the old
            // sentence is then dropped by the sentence id check.
            _attemptMarks.Clear();
            RepeatCount = 0;

            // The clip is held, with no board, during the film effect and loading, so the new URL
            // does not auto-play before the cue ends.
            int phase1Cue = BeginCue(showText: false);   // 보드 없이 보류만 — 큐 끝나면 영상 재생

            // 문장 이동 필름 효과
            if (SentenceAdvancing != null)
            {
                // The transition effect is awaited before the index moves; if it fails, that is
                // logged and the move still happens.
                try { await SentenceAdvancing(); }
                catch (Exception ex) { AppLog.Warn("[Step1_Study] 필름 이동 효과 실패", ex); }
            }

            SetFeedback("", "");

            _awaitingSpeak = false;
            _isRetryWait = false;
            // The setter raises all per-sentence properties and rebuilds the sentence dots.
            CurrentSentenceIndex++;

            await LoadVideoUrlAsync();
            // Without a clip the cue hold is released and speaking is enabled directly, so the
            // step never stalls waiting for a video end.
            if (VideoUrl == null)
            {
                ClearCue();
                SetAwaitSpeak(retry: false);
                return;
            }

            if (phase1Cue > 0) await EndCueAndPlayAsync(phase1Cue);
        }

        public Task CleanupAsync()
        {
            // The flag goes up before cancelling so that continuations woken by the cancel see
            // Halted and stop.
            _stopped = true;
            try { _cts.Cancel(); } catch (Exception ex) { AppLog.Warn("[SpeakingStep1_StudyViewModel] CleanupAsync 실패 — 넘어감", ex); }

            ClearCue();   // 카운트다운 보드 종료
            IsListening = false;
            IsChecking = false;
            return Task.CompletedTask;
        }

        private void RebuildSentenceDots()
        {
            SentenceDots.Clear();
            // The dots are rebuilt whole for each change; the index is compared once per slot.
            for (int i = 0; i < _sentences.Count; i++)
            {
                // 0=미진행 1=완료 2=지금 문장
                SentenceDots.Add(i == _currentSentenceIndex ? 2 : (i < _currentSentenceIndex ? 1 : 0));
            }
        }

        private void RebuildRepeatDots()
        {
            // 마크 슬롯(1=통과·판정 불가 / 4=채점 중·실패) — 남은 자리는 미진행(0)
            RepeatDots.Clear();
            for (int i = 0; i < TotalRepeatCount; i++)
            {
                if (i < _attemptMarks.Count)
                    RepeatDots.Add(_attemptMarks[i]);
                else
                    RepeatDots.Add(DotUpcoming);
            }
        }
    }
}
