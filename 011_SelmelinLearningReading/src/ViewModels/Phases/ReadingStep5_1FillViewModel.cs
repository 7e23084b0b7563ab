using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;            // DispatcherTimer
using Selmelin.Learning.Kit.Audio.Playback;
using Selmelin.WPF.Common.Models.Content.Reading;
using Selmelin.WPF.Common.ViewModels.Base;

namespace Selmelin.Learning.Reading.ViewModels.Phases
{
    /// <summary>
    /// 리딩 Step 5-1 ViewModel — 빈칸 채우기
    /// 
    /// 흐름:
    ///  1. 음원 재생 시작 → 50ms 폴링 타이머 가동
    ///  2. 타이머가 현재 위치를 _wordTimings와 비교
    ///     - 빈칸 도달점 도달 + 아직 안 채워짐 → 일시정지 + 선택지 표시
    ///     - 일반 단어: 현재 하이라이트만
    ///  3. 사용자가 보기 클릭 → 정답/오답 피드백
    ///     - 정답: 파란색 + "Perfect!" + 빈칸 채움 → 1초 후 재생 재개
    ///     - 오답: 빨간색 + "Try Again!" + 오답 카운트 +1 → 1초 후 보기 원위치
    ///  4. 모든 빈칸 채워지고 음원 끝 도달 → 완료
    /// </summary>
    public class ReadingStep5_1FillViewModel : BaseViewModel
    {
        private readonly IAudioCache _audioCache;
        private readonly IAudioPlayer _audioPlayer;
        private readonly ISoundEffectPlayer _soundEffects;
        private readonly ReadingGrammarCard _card;

        private DispatcherTimer? _syncTimer;
        private CancellationTokenSource? _flowCts;
        private bool _isPaused;        // 빈칸 도달로 인한 일시정지 상태
        private bool _isProcessingClick; // 정답/오답 피드백 1초 대기 중 — 다중 클릭 방지

        private int _wrongClickCount;
        private int _completedBlankCount;
        private bool _isChoicesVisible;
        private string _statusMessage = "준비 중...";

        /// <summary>
        /// 어절별 토큰 목록 (UI에서 평문 + 하이라이트 + 빈칸 표시)
        /// </summary>
        public ObservableCollection<WordToken> WordTokens { get; } = new();

        /// <summary>
        /// 현재 빈칸의 선택지 최대 3개 (정답 + 더미 최대 2개, 섞여있음)
        /// </summary>
        public ObservableCollection<ChoiceItem> Choices { get; } = new();

        /// <summary>오답 클릭 횟수 (헤더 표시)</summary>
        public int WrongClickCount
        {
            get => _wrongClickCount;
            private set
            {
                SetProperty(ref _wrongClickCount, value);
                OnPropertyChanged(nameof(WrongCountDisplay));
            }
        }
        public string WrongCountDisplay => $"오답 횟수 : {_wrongClickCount}";

        /// <summary>채워진 빈칸 수</summary>
        public int CompletedBlankCount
        {
            get => _completedBlankCount;
            private set
            {
                SetProperty(ref _completedBlankCount, value);
                OnPropertyChanged(nameof(ProgressDisplay));
            }
        }

        /// <summary>전체 빈칸 수</summary>
        public int TotalBlankCount => _blankWordIndices.Length;

        /// <summary>"1 / 6" 진행 텍스트</summary>
        public string ProgressDisplay => $"{CompletedBlankCount} / {TotalBlankCount}";

        /// <summary>하단 상태 메시지</summary>
        public string StatusMessage { get => _statusMessage; private set => SetProperty(ref _statusMessage, value); }

        /// <summary>선택지 영역 표시 여부</summary>
        public bool IsChoicesVisible
        {
            get => _isChoicesVisible;
            private set => SetProperty(ref _isChoicesVisible, value);
        }

        /// <summary>다음 단계 (Step 5-2) 요청</summary>
        public Action? OnNextRequested { get; set; }

        // ════════════════════════════════════════════════════════
        //  내부 상태
        // ════════════════════════════════════════════════════════
        private ReadingGrammarCardWordTiming[] _wordTimings = Array.Empty<ReadingGrammarCardWordTiming>();
        private int[] _blankWordIndices = Array.Empty<int>();
        private string[][] _blankChoices = Array.Empty<string[]>();

        /// <summary>단어 인덱스 → 빈칸 번호 매핑</summary>
        private readonly Dictionary<int, int> _wordIdxToBlankNo = new();

        /// <summary>현재 빈칸 (선택지 표시 중일 때만 유효)</summary>
        private int _activeBlankNo = -1;
        private int _activeWordIdx = -1;
        private string _activeCorrectAnswer = "";

        public ReadingStep5_1FillViewModel(
            ReadingGrammarCard card,
            IAudioCache audioCache,
            IAudioPlayer audioPlayer,
            ISoundEffectPlayer soundEffects)
        {
            _card = card;
            _audioCache = audioCache;
            _audioPlayer = audioPlayer;
            _soundEffects = soundEffects;
        }

        /// <summary>
        /// 음원 로드 + 데이터 파싱 + 흐름 시작
        /// </summary>
        public async Task InitializeAsync()
        {
            // 데이터 파싱
            _wordTimings = _card.GetWordTimings();
            _blankWordIndices = _card.GetBlankWordIndices();
            _blankChoices = _card.GetBlankChoices();

            // Each blank needs a parallel choices entry; a length mismatch would break the blankNo
            // indexing into _blankChoices, so the step is skipped.
            if (_wordTimings.Length == 0 || _blankWordIndices.Length == 0 || _blankChoices.Length != _blankWordIndices.Length)
            {
                // 데이터 이상 → 다음 단계로 스킵
                OnNextRequested?.Invoke();
                return;
            }

            // 매핑 구축
            _wordIdxToBlankNo.Clear();
            for (int i = 0; i < _blankWordIndices.Length; i++)
                _wordIdxToBlankNo[_blankWordIndices[i]] = i;

            // 어절 토큰 생성
            WordTokens.Clear();
            foreach (var w in _wordTimings)
            {
                bool isBlank = _wordIdxToBlankNo.ContainsKey(w.Idx);
                // WordTokens is filled in _wordTimings order, and OnSyncTick reads WordTokens[idx]
                // and _wordTimings[idx] by word index, so each timing's Idx must equal its
                // position.
                WordTokens.Add(new WordToken(w, isBlank));
            }

            // 음원 로드
            if (string.IsNullOrEmpty(_card.AudioUrl))
            {
                OnNextRequested?.Invoke();
                return;
            }

            StatusMessage = "음원 준비 중...";
            await _audioCache.PreloadAsync(_card.AudioUrl);

            if (!_audioCache.IsCached(_card.AudioUrl))
            {
                OnNextRequested?.Invoke();
                return;
            }

            _flowCts = new CancellationTokenSource();

            // 음원 재생 시작 (BGM 처럼 흘러감) — fire & forget
            var bytes = _audioCache.GetCachedBytes(_card.AudioUrl);
            if (bytes == null) { OnNextRequested?.Invoke(); return; }

            StatusMessage = "잘 듣고 빈칸을 채워주세요";
            // Playback is not awaited; the timer drives progress by polling Position and IsPlaying
            // instead.
            _ = _audioPlayer.PlayAsync(bytes, _flowCts.Token);

            // 50ms 폴링 타이머
            _syncTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(50) };
            _syncTimer.Tick += OnSyncTick;
            _syncTimer.Start();
        }

        /// <summary>
        /// 50ms 폴링 — 현재 재생 위치를 _wordTimings와 비교
        /// </summary>
        private void OnSyncTick(object? sender, EventArgs e)
        {
            // While paused at a blank or during the 1-second feedback, polling does nothing so the
            // same blank is not re-entered.
            if (_isPaused || _isProcessingClick) return;

            int pos = (int)_audioPlayer.Position.TotalMilliseconds;
            bool isPlaying = _audioPlayer.IsPlaying;

            // ── 미채운 빈칸 중 시작 시간에 도달했는지 체크 ──
            // (가장 작은 인덱스의 미채운 빈칸부터 검사 — 순서대로 채워지도록 보장)
            for (int blankNo = 0; blankNo < _blankWordIndices.Length; blankNo++)
            {
                int idx = _blankWordIndices[blankNo];
                var token = WordTokens[idx];
                if (token.IsFilled) continue;

                var timing = _wordTimings[idx];
                // When playback has stopped, the pos check is skipped and the unfilled blank opens
                // anyway, so blanks past the end of the audio are still asked.
                if (isPlaying && pos < timing.StartMs)
                {
                    // 이 빈칸의 시작 시점에 아직 도달 안 함 → 다음 폴링까지 대기
                    break;
                }

                // ★ 빈칸 도달 → 일시정지 + 그 빈칸의 선택지 표시
                EnterBlankPause(blankNo, idx);
                return;
            }

            // ── 일반 단어: 현재 하이라이트만 ──
            int currentIdx = -1;
            for (int i = 0; i < _wordTimings.Length; i++)
            {
                // EndMs is exclusive; e.g. a word spanning 1200–1500 is highlighted at 1200 and
                // not at 1500.
                if (pos >= _wordTimings[i].StartMs && pos < _wordTimings[i].EndMs)
                {
                    currentIdx = i;
                    break;
                }
            }

            for (int i = 0; i < WordTokens.Count; i++)
                WordTokens[i].IsCurrent = (i == currentIdx);

            // ── 음원 끝까지 도달 → 완료 (단, 모든 빈칸이 채워진 경우만) ──
            if (!isPlaying && CompletedBlankCount >= TotalBlankCount)
            {
                CompleteFlow();
            }
        }

        // ════════════════════════════════════════════════════════
        //  일시정지 + 선택지 표시
        // ════════════════════════════════════════════════════════
        private void EnterBlankPause(int blankNo, int wordIdx)
        {
            _isPaused = true;
            _activeBlankNo = blankNo;
            _activeWordIdx = wordIdx;
            _activeCorrectAnswer = _wordTimings[wordIdx].Word;

            // 음원 일시정지
            try { _audioPlayer.Pause(); } catch { }

            // 현재 단어 하이라이트는 유지 (사용자에게 보여줌)
            for (int i = 0; i < WordTokens.Count; i++)
                WordTokens[i].IsCurrent = (i == wordIdx);

            // 선택지 생성: 정답 + 더미 2개, 무작위 순서로 섞기
            var dummies = _blankChoices[blankNo];
            // The correct answer is always present; at most two dummies are added, so there are
            // one to three choices.
            var candidates = new List<string> { _activeCorrectAnswer };
            if (dummies.Length >= 1) candidates.Add(dummies[0]);
            if (dummies.Length >= 2) candidates.Add(dummies[1]);

            var rnd = new Random();
            // Sorting by random keys shuffles the order; a new Random per blank is enough here.
            var shuffled = candidates.OrderBy(_ => rnd.Next()).ToList();

            Choices.Clear();
            foreach (var c in shuffled)
            {
                // Matching is by text, so a dummy equal to the correct word is also marked
                // correct.
                bool isCorrect = (c == _activeCorrectAnswer);
                var item = new ChoiceItem(c, isCorrect);
                item.SelectCommand = new RelayCommand(async () => await OnChoiceSelectedAsync(item));
                Choices.Add(item);
            }

            IsChoicesVisible = true;
            StatusMessage = "빈칸에 들어갈 단어를 골라주세요";
        }

        // ════════════════════════════════════════════════════════
        //  선택지 클릭 처리 — 정답/오답
        // ════════════════════════════════════════════════════════
        private async Task OnChoiceSelectedAsync(ChoiceItem clicked)
        {
            // Blocks further clicks during the 1-second feedback so one blank is not counted
            // twice.
            if (_isProcessingClick) return;

            if (clicked.IsCorrect)
            {
                await HandleCorrectAsync(clicked);
            }
            else
            {
                await HandleWrongAsync(clicked);
            }
        }

        /// <summary>
        /// 정답 처리:
        ///  - 정답 보기 파란 번쩍임 + "Perfect!"
        ///  - playCorrect 효과음
        ///  - 1초 대기 후:
        ///    · 빈칸 → 정답 단어로 채움
        ///    · 선택지 숨김
        ///    · 음원 재생 재개
        /// </summary>
        private async Task HandleCorrectAsync(ChoiceItem clicked)
        {
            // Set before the delay so both clicks and timer ticks are ignored until playback
            // resumes.
            _isProcessingClick = true;
            clicked.IsCorrectFeedback = true;
            _soundEffects.Play(SoundEffect.Correct);

            // Not cancellable: if the view closes during this second, the blank is still filled
            // and Resume is still called afterwards.
            await Task.Delay(1000);   // 사용자가 "Perfect!" 확인

            // 빈칸 채우기
            if (_activeWordIdx >= 0 && _activeWordIdx < WordTokens.Count)
            {
                WordTokens[_activeWordIdx].FilledText = _activeCorrectAnswer;
                WordTokens[_activeWordIdx].IsFilled = true;
            }

            CompletedBlankCount++;

            // 선택지 숨김 + 피드백 초기화
            IsChoicesVisible = false;
            Choices.Clear();
            _activeBlankNo = -1;
            _activeWordIdx = -1;
            _activeCorrectAnswer = "";

            // 모든 단어 하이라이트 해제
            for (int i = 0; i < WordTokens.Count; i++)
                WordTokens[i].IsCurrent = false;

            StatusMessage = "잘 듣고 빈칸을 채워주세요";

            // 음원 재생 재개
            try { _audioPlayer.Resume(); } catch { }
            // The pause flag is cleared only after Resume so the next tick reads the resumed
            // position.
            _isPaused = false;
            _isProcessingClick = false;
        }

        /// <summary>
        /// 오답 처리:
        ///  - 보기 빨간 번쩍임 + "Try Again!"
        ///  - playWrong 효과음
        ///  - 오답 카운트 +1
        ///  - 1초 대기 후 보기 원위치 (피드백만 사라짐, 선택지 그대로 유지)
        /// </summary>
        private async Task HandleWrongAsync(ChoiceItem clicked)
        {
            _isProcessingClick = true;
            clicked.IsWrongFeedback = true;
            _soundEffects.Play(SoundEffect.Wrong);

            // Counted before the delay so the header updates while the red feedback is shown.
            WrongClickCount++;

            await Task.Delay(1000);

            clicked.IsWrongFeedback = false;
            // 선택지는 그대로 유지되며 다시 클릭 가능
            _isProcessingClick = false;
        }

        /// <summary>모든 빈칸 채움 → 학습 완료</summary>
        private void CompleteFlow()
        {
            // Stopping and dropping the timer first keeps ticks from calling CompleteFlow and
            // OnNextRequested again.
            _syncTimer?.Stop();
            _syncTimer = null;

            // 현재 단어 하이라이트 해제
            for (int i = 0; i < WordTokens.Count; i++)
                WordTokens[i].IsCurrent = false;

            StatusMessage = "학습 완료";
            _soundEffects.Play(SoundEffect.Complete);

            OnNextRequested?.Invoke();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The timer is stopped before playback so no tick reads the player after Stop.
                _syncTimer?.Stop();
                _syncTimer = null;
                _flowCts?.Cancel();
                _flowCts?.Dispose();
                try { _audioPlayer.Stop(); } catch { }
            }
            base.Dispose(disposing);
        }
    }

    // ════════════════════════════════════════════════════════
    //  어절 토큰 (UI 바인딩용)
    // ════════════════════════════════════════════════════════
    /// <summary>
    /// 문장의 어절 하나 — UI에서 평문/하이라이트/빈칸 표시
    /// </summary>
    public class WordToken : BaseViewModel
    {
        private string _displayText;
        private bool _isFilled;
        private bool _isCurrent;

        public int Idx { get; }
        public string OriginalWord { get; }          // 원본 단어
        public bool IsBlank { get; }                 // 빈칸 여부

        public WordToken(ReadingGrammarCardWordTiming src, bool isBlank)
        {
            Idx = src.Idx;
            OriginalWord = src.Word;
            IsBlank = isBlank;
            // 빈칸은 "____"로 시작, 채우면 정답 단어로 변경
            _displayText = isBlank ? "____" : src.Word;
        }

        /// <summary>UI에 표시되는 텍스트 (빈칸이면 "____" 또는 채운 단어)</summary>
        public string DisplayText { get => _displayText; private set => SetProperty(ref _displayText, value); }

        /// <summary>이 빈칸이 채워졌는지</summary>
        public bool IsFilled { get => _isFilled; set => SetProperty(ref _isFilled, value); }

        /// <summary>채운 단어로 표시 변경 (DisplayText setter는 private이라 여기서 set)</summary>
        public string FilledText
        {
            // Write-only so only the view model can reveal the answer; the DisplayText setter
            // stays private.
            set => DisplayText = value;
        }

        /// <summary>현재 재생 중인 단어? (하이라이트)</summary>
        public bool IsCurrent { get => _isCurrent; set => SetProperty(ref _isCurrent, value); }
    }

    /// <summary>
    /// 선택지 하나
    /// </summary>
    public class ChoiceItem : BaseViewModel
    {
        public string Text { get; }
        public bool IsCorrect { get; }

        public ChoiceItem(string text, bool isCorrect)
        {
            Text = text;
            IsCorrect = isCorrect;
        }

        /// <summary>클릭 시 처리 커맨드 (ViewModel이 OnChoiceSelectedAsync와 묶음)</summary>
        public RelayCommand? SelectCommand { get; set; }

        private bool _isCorrectFeedback;
        /// <summary>정답 피드백 중 (파란색 + Perfect! 표시)</summary>
        public bool IsCorrectFeedback { get => _isCorrectFeedback; set => SetProperty(ref _isCorrectFeedback, value); }

        private bool _isWrongFeedback;
        /// <summary>오답 피드백 중 (빨간색 + Try Again! 표시)</summary>
        public bool IsWrongFeedback { get => _isWrongFeedback; set => SetProperty(ref _isWrongFeedback, value); }
    }
}
