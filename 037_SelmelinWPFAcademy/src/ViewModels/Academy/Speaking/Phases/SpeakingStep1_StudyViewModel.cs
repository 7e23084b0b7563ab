using Selmelin.Learning.Kit.Audio.Recording;
using Selmelin.WPF.Academy.Services.Network;
using Selmelin.WPF.Common.Models.Content.Speaking;
using Selmelin.WPF.Common.ViewModels.Base;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;

namespace Selmelin.WPF.Academy.ViewModels.Academy.Speaking.Phases
{
    /// <summary>
    /// 스피킹 학습 Step 1 (Study) ViewModel.
    /// 문장 목록(NewSentences)을 순차 학습 — Video → VAD 자동 녹음 루프.
    /// 같은 문장을 5회 반복하면 다음 문장으로 넘어간다.
    /// </summary>
    public class SpeakingStep1_StudyViewModel : BaseViewModel
    {
        private readonly IReadOnlyList<SpeakingSentence>   _sentences;
        private readonly IVadDetector                      _vad;
        private readonly CdnService                        _cdn;

        private const int RequiredRepeatCount = 5;

        /// <summary>모든 문장 학습 완료 시 호출되는 콜백.</summary>
        public Action? Completed { get; set; }

        /// <summary>반복이 더 필요할 때 View 에 Video 재생을 요청하는 콜백.</summary>
        public Action? ReplayVideoRequested { get; set; }

        /// <summary>전체 문장 수만큼 생성되는 진도 인디케이터</summary>
        public ObservableCollection<bool> SentenceDots { get; } = new();

        /// <summary>Repeat 5회 인디케이터</summary>
        public ObservableCollection<bool> RepeatDots   { get; } = new();

        private int _currentSentenceIndex = 0;
        /// <summary>현재 학습 중인 문장 인덱스 (0-based).</summary>
        public int CurrentSentenceIndex
        {
            get => _currentSentenceIndex;
            private set
            {
                if (_currentSentenceIndex == value) return;
                SetProperty(ref _currentSentenceIndex, value);
                // SetProperty would only notify CurrentSentenceIndex, so the text properties that
                // derive from it are raised by hand.
                OnPropertyChanged(nameof(CurrentSentence));   // 파생 속성 명시적 갱신
                OnPropertyChanged(nameof(SituationQuestion));
                OnPropertyChanged(nameof(SentenceKo));
                OnPropertyChanged(nameof(SentenceEn));
                // The dots are redrawn after every change to the index, so the progress indicator
                // stays in step with the current sentence.
                RebuildSentenceDots();
            }
        }

        /// <summary>현재 학습 중인 문장 데이터. CurrentSentenceIndex 변경 시 자동 갱신.</summary>
        public SpeakingSentence? CurrentSentence
            => _currentSentenceIndex >= 0 && _currentSentenceIndex < _sentences.Count
                ? _sentences[_currentSentenceIndex]
                : null;

        private string? _videoUrl;
        /// <summary>비디오 서명 URL. 없거나 실패 시 null.</summary>
        public string? VideoUrl
        {
            get => _videoUrl;
            private set => SetProperty(ref _videoUrl, value);
        }

        /// <summary>상황 질문 (SITUATION_QUESTION)</summary>
        public string SituationQuestion  => CurrentSentence?.SituationQuestion ?? "";

        /// <summary>한국어 뜻 (SENTENCE_KO)</summary>
        public string SentenceKo         => CurrentSentence?.SentenceKo ?? "";

        /// <summary>영어 문장 (SENTENCE_EN)</summary>
        public string SentenceEn         => CurrentSentence?.SentenceEn ?? "";

        private int _repeatCount = 0;
        /// <summary>현재 문장 반복 횟수 (0~5)</summary>
        public int RepeatCount
        {
            get => _repeatCount;
            private set
            {
                // The setter returns early when the value is unchanged, so the repeat dots are not
                // redrawn needlessly.
                if (_repeatCount == value) return;
                SetProperty(ref _repeatCount, value);
                RebuildRepeatDots();
            }
        }

        private bool _isListening;
        /// <summary>VAD 청취 중 여부</summary>
        public bool IsListening
        {
            get => _isListening;
            private set => SetProperty(ref _isListening, value);
        }

        public SpeakingStep1_StudyViewModel(
            IReadOnlyList<SpeakingSentence> sentences,
            IVadDetector vad,
            CdnService cdn)
        {
            _sentences = sentences ?? throw new ArgumentNullException(nameof(sentences));
            _vad       = vad       ?? throw new ArgumentNullException(nameof(vad));
            _cdn       = cdn       ?? throw new ArgumentNullException(nameof(cdn));

            RebuildSentenceDots();
            RebuildRepeatDots();
        }

        /// <summary> 
        /// 화면 진입 시 1회: 첫 문장 표시 상태 초기화 및 Video URL 로딩.
        /// VAD 는 Video 재생 완료 후 OnVideoEndedAsync 에서 시작된다.
        /// </summary>
        public async Task InitializeAsync()
        {
            // 빈 문장 목록 방어 — CurrentSentence = null 상태로 화면 표시되는 문제 방지
            if (_sentences.Count == 0)
            {
                // 학습할 문장이 없으면 즉시 완료 처리
                Completed?.Invoke();
                return;
            }

            // 프로퍼티 초기화 (private setter 우회 — OnPropertyChanged 를 통해 바인딩 갱신)
            _currentSentenceIndex = 0;
            OnPropertyChanged(nameof(CurrentSentenceIndex));
            OnPropertyChanged(nameof(CurrentSentence));
            OnPropertyChanged(nameof(SituationQuestion));
            OnPropertyChanged(nameof(SentenceKo));
            OnPropertyChanged(nameof(SentenceEn));
            RebuildSentenceDots();

            _repeatCount = 0;
            OnPropertyChanged(nameof(RepeatCount));
            RebuildRepeatDots();

            // 첫 문장 Video URL 로딩
            await LoadVideoUrlAsync();
        }

        /// <summary>
        /// 현재 문장의 VIDEO_CLIP_URL 에서 CDN 서명 URL 을 가져와 VideoUrl 을 설정.
        /// URL 이 없거나 예외 발생 시 null 로 설정.
        /// </summary>
        private async Task LoadVideoUrlAsync()
        {
            var sentence = CurrentSentence;
            if (sentence == null || string.IsNullOrWhiteSpace(sentence.VideoClipUrl))
            {
                VideoUrl = null;
                return;
            }

            try
            {
                // Runs again for each new sentence. A failure leaves VideoUrl null and ends no
                // phase.
                VideoUrl = await _cdn.GetSignedUrlAsync(sentence.VideoClipUrl);
            }
            catch (System.Exception)
            {
                VideoUrl = null;
            }
        }

        /// <summary>
        /// View 에서 Video 재생 완료 콜백 수신 시 호출.
        /// 현재 문장이 있으면 VAD 를 시작한다.
        /// </summary>
        public async Task OnVideoEndedAsync()
        {
            if (CurrentSentence == null) return;
            await StartVadAsync();
        }

        // ── VAD 처리 ──────────────────────────────────────────

        private async Task StartVadAsync()
        {
            // Set before starting, so the listening indicator shows at once. It is reset below if
            // the detector does not start.
            IsListening = true;

            var started = await _vad.StartAsync(
                OnSpeechDetected,
                OnSilenceTimeout,
                500);

            if (!started)
            {
                // When start fails and mic permission is not the cause, no message appears and
                // listening does not restart on its own.
                IsListening = false;
                if (_vad.MicPermissionDenied)
                {
                    System.Windows.MessageBox.Show(
                        "마이크에 접근할 수 없습니다. 마이크가 연결되어 있는지 확인해 주세요.",
                        "Selmelin English",
                        System.Windows.MessageBoxButton.OK,
                        System.Windows.MessageBoxImage.Warning);
                }
            }
        }

        /// <summary>
        /// 발화 감지 시 호출 → 반복 횟수 증가 → VAD 정지.
        /// 5 회 반복 완료 시 다음 문장으로 자동 전환, 그렇지 않으면 Video 재생 요청.
        /// </summary>
        private async void OnSpeechDetected()
        {
            // RepeatCount++ → VAD 정지
            RepeatCount++;
            await _vad.StopAsync();
            IsListening = false;

            // Below 5, the video is replayed, and listening resumes from OnVideoEndedAsync when
            // the video ends.
            if (RepeatCount >= SpeakingStep1_StudyViewModel.RequiredRepeatCount)
            {
                // 5 회 완료 → 다음 문장 전환
                await AdvanceToNextSentenceAsync();
            }
            else
            {
                // 아직 반복 필요 → Video 1 회 재생 요청
                ReplayVideoRequested?.Invoke();
            }
        }

        /// <summary>
        /// 무응답 시간 초과 시 호출 → 경고 1 회 후 즉시 재시작.
        /// </summary>
        private async void OnSilenceTimeout()
        {
            // The detector is stopped before the modal message so it is not still running while
            // the message is shown.
            await _vad.StopAsync();
            IsListening = false;

            // The message says 10 seconds, but this class does not set the timeout itself.
            System.Windows.MessageBox.Show(
                "10초간 발화가 감지되지 않았습니다.\n마이크를 확인해 주세요.",
                "Selmelin English",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Information);

            // 타이머 만료 즉시 VAD 재시작
            if (CurrentSentence != null)
                await StartVadAsync();
        }

        /// <summary>
        /// 5 회 완료 후 다음 문장으로 전환.
        /// 모든 문장을 순환한 경우 Completed 콜백 호출.
        /// </summary>
        private async Task AdvanceToNextSentenceAsync()
        {
            // 마지막 문장이면 완료
            if (CurrentSentenceIndex >= _sentences.Count - 1)
            {
                Completed?.Invoke();
                return;
            }

            // 다음 문장으로 이동 (CurrentSentenceIndex 변경 → SentenceDots 자동 갱신)
            RepeatCount = 0;
            CurrentSentenceIndex++;

            // 새 문장 Video URL 로딩
            // 화면 갱신(상황/뜻/영어 텍스트)은 CurrentSentenceIndex 변경으로 자동 처리됨
            await LoadVideoUrlAsync();
            // Video ended 후 OnVideoEndedAsync 에서 VAD 재시작
        }

        public async Task CleanupAsync()
        {
            // Also called after Completed, so stopping must be harmless when the detector is
            // already stopped.
            await _vad.StopAsync();
            IsListening = false;
        }

        // ── 인디케이터 빌드 헬퍼 ──────────────────────────────

        /// <summary>로드된 문장 수만큼 SentenceDots 를 재구성한다.</summary>
        private void RebuildSentenceDots()
        {
            SentenceDots.Clear();
            for (int i = 0; i < _sentences.Count; i++)
                SentenceDots.Add(i <= _currentSentenceIndex);
        }

        /// <summary>RequiredRepeatCount(5) 만큼 RepeatDots 를 재구성한다.</summary>
        private void RebuildRepeatDots()
        {
            RepeatDots.Clear();
            for (int i = 0; i < SpeakingStep1_StudyViewModel.RequiredRepeatCount; i++)
                RepeatDots.Add(i < _repeatCount);
        }
    }
}
