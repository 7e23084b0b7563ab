using Selmelin.Learning.Kit.Audio.Playback;
using Selmelin.Learning.Phonics.Services;
using Selmelin.WPF.Common.Models.Content.Phonics;
using Selmelin.WPF.Common.Services.Database;
using Selmelin.WPF.Common.Services.Network;
using Selmelin.WPF.Common.Services.System;
using Selmelin.WPF.Common.ViewModels.Base;
using System.IO;
using System.Net.Http;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Selmelin.Learning.Phonics.ViewModels.Phases
{
    // 낱장 학습 페이즈 — "맞는 글자 고르기".
    // 그림과 뜻을 보고 들리는 단어의 빨간 글자를 보기 중에서 고른다.
    // 정답·오답을 즉시 보여주고, 맞히면 다음 문항으로 넘어간다.
    public class PhonicsChoiceViewModel : BaseViewModel
    {
        private const int FeedbackMs = 500;                          // 정오답 표시 지속
        private const int PauseAfterMs = 170;                        // 정답 뒤 다음 문항까지 잠깐 쉬는 시간
        private const int BlinkAnswerAttempts = 2;                   // 이 시도 횟수부터 정답 글자를 깜빡임

        private readonly ContentDatabaseService _contentDb;
        private readonly ICdnService _cdnService;
        private readonly IAudioCache _audioCache;
        private readonly IAudioPlayer _audioPlayer;
        private readonly LogService _log;
        private readonly CancellationTokenSource _cts = new();

        private List<Question> _questions = [];
        private Task<ImageSource?>[] _imageLoads = [];   // 문항별 그림 — 문항이 바뀔 때 화면엔 지금 문항 그림이 보여야 한다
        private static readonly HttpClient Http = new();
        private int _qIndex;
        private int _attempts;
        private bool _isJudging;
        private bool _started;

        // 진행 뱃지 — "어디까지 왔나"(4/14). 챕터 안 스텝 진행.
        private int _progressNo;
        private int _progressTotal;

        // 그림 — CDN의 낱말 그림을 받아 넣는다.
        private ImageSource? _currentImage;

        private string _direction = "";
        private string _progressText = "";
        private string _counterText = "";
        private string _meaning = "";
        private List<PhonicsChoiceLetter> _letters = [];
        private bool _isFeedbackVisible;
        private bool _isFeedbackCorrect;
        private string _feedbackText = "";

        /// <summary>스텝의 모든 문항을 마쳤을 때(문항이 없을 때도) 호출된다.</summary>
        public Action? OnCompleted { get; set; }

        /// <summary>학습을 마치기 전에 나가기 — ExitCommand가 호출한다.</summary>
        public Action? OnExitRequested { get; set; }

        /// <summary>
        /// 문항의 첫 시도에서 판정된 답을 기록한다. (워드, 고른 글자, 정오답).
        /// </summary>
        public Action<string, string, bool>? RecordAnswer { get; set; }

        public RelayCommand ExitCommand { get; }
        public RelayCommand<PhonicsChoiceLetter> LetterClickCommand { get; }
        public RelayCommand ReplayCommand { get; }

        public string Direction { get => _direction; set => SetProperty(ref _direction, value); }
        public string ProgressText { get => _progressText; set => SetProperty(ref _progressText, value); }   // 예: "4 / 14"
        public int ProgressNo { get => _progressNo; set => SetProperty(ref _progressNo, value); }            // 진행바 채움 길이
        public int ProgressTotal { get => _progressTotal; set => SetProperty(ref _progressTotal, value); }
        public string CounterText { get => _counterText; set => SetProperty(ref _counterText, value); }     // 예: "3 / 20"
        public ImageSource? CurrentImage { get => _currentImage; set => SetProperty(ref _currentImage, value); }
        public string Meaning
        {
            get => _meaning;
            // Both names are raised because HasMeaning is computed from Meaning and has no setter
            // of its own.
            set { _meaning = value; OnPropertyChanged(nameof(Meaning)); OnPropertyChanged(nameof(HasMeaning)); }
        }

        public bool HasMeaning => !string.IsNullOrWhiteSpace(Meaning);

        public List<PhonicsChoiceLetter> Letters { get => _letters; set => SetProperty(ref _letters, value); }

        // 정답·오답 표시(CORRECT/WRONG).
        public bool IsFeedbackVisible { get => _isFeedbackVisible; set => SetProperty(ref _isFeedbackVisible, value); }
        public bool IsFeedbackCorrect { get => _isFeedbackCorrect; set => SetProperty(ref _isFeedbackCorrect, value); }
        public string FeedbackText { get => _feedbackText; set => SetProperty(ref _feedbackText, value); }

        public PhonicsChoiceViewModel(ContentDatabaseService contentDb, ICdnService cdnService, IAudioCache audioCache,
                                      IAudioPlayer audioPlayer, LogService log)
        {
            _contentDb = contentDb;
            _cdnService = cdnService;
            _audioCache = audioCache;
            _audioPlayer = audioPlayer;
            _log = log;

            ExitCommand = new RelayCommand(() => OnExitRequested?.Invoke(), null);
            // The command discards the task, so JudgeAsync must catch its own exceptions; the
            // _isJudging flag is what rejects clicks made while a judgement is still running.
            LetterClickCommand = new RelayCommand<PhonicsChoiceLetter>(letter => { _ = JudgeAsync(letter); }, null);
            ReplayCommand = new RelayCommand(() => ReplayAsync(), null);
        }

        // 스텝의 데이터를 받아 문항을 만들고, 그림·음원을 미리 받아 둔다. 첫 문항은 화면이 뜬 뒤에 낸다.
        public async Task SetStepAsync(PhonicsStep step, int stepNo, int totalSteps)
        {
            Direction = string.IsNullOrWhiteSpace(step.Direction) ? "소리를 듣고 알맞은 글자를 고르세요." : step.Direction;
            ProgressText = $"{stepNo} / {totalSteps}";
            ProgressNo = stepNo;
            ProgressTotal = totalSteps;

            var datas = await _contentDb.GetPhonicsDataByStepAsync(step.StepId);
            // Rows that Build rejects (missing word, answer or choices, or an answer not among the
            // choices) are dropped, so the counter total can be smaller than the row count logged
            // below.
            _questions = datas.Select(Build).Where(q => q != null).Select(q => q!).ToList();
            _qIndex = 0;
            CounterText = $"0 / {_questions.Count}";
            _log.Info($"[PhonicsChoice] SetStepAsync — step={step.StepNo}, type={step.StudyType}, " +
                      $"문제 {_questions.Count}개 (원자료 {datas.Count}행)");

            var ct = _cts.Token;

            // 그림은 스텝 전체를 처음에 한 번에 받기 시작한다. 음원은 뒤에서 차례로 미리 받아 둔다.
            _imageLoads = new Task<ImageSource?>[_questions.Count];
            for (int i = 0; i < _questions.Count; i++)
            {
                // The signed URLs are fetched one by one and awaited, but each picture download
                // starts right after its URL, so downloads overlap while later URLs are still
                // being requested.
                string url = await _cdnService.GetSignedUrlAsync(PhonicsMediaPaths.WordPicture(_questions[i].Word));
                _imageLoads[i] = LoadImageAsync(url, ct);
            }
            var words = _questions.Select(q => q.Word).ToList();   // 뒤이어 올 문항의 음원을 여기서 미리 받아 둔다
            // Fire-and-forget and sequential, so sounds for early questions are cached first;
            // PlayWordSoundAsync preloads again anyway, so a slow prefetch only costs waiting
            // time.
            _ = Task.Run(async () =>
            {
                foreach (var w in words)
                {
                    if (ct.IsCancellationRequested) break;
                    await _audioCache.PreloadAsync(PhonicsMediaPaths.WordSound(w), ct);
                }
            }, ct);
        }

        // 첫 문항은 화면이 뜬 뒤에 낸다.
        public void OnViewLoaded()
        {
            // The view may load more than once; only the first load starts question one, so it is
            // never shown twice.
            if (_started) return;
            _started = true;

            // An empty step completes immediately, as the OnCompleted summary states.
            if (_questions.Count == 0) { OnCompleted?.Invoke(); return; }
            _ = ShowQuestionAsync(_cts.Token);
        }

        // 낱말의 빨간 글자를 고르는 문항 — (워드, 뜻, 고를 글자들, 정답 위치, 정답이 모음인지).
        // 워드장은 행 하나에 빨간 글자(WORD_RED)·보기 글자(WORD_CHOICE)·낱말(WORD)을 따로 둔다.
        private Question? Build(PhonicsData row)
        {
            string word = (row.Word ?? "").Trim();
            string answer = (row.WordRed ?? "").Trim();
            string choice = (row.WordChoice ?? "").Trim();
            if (word.Length == 0 || answer.Length == 0 || choice.Length == 0) return null;

            List<string> texts = SplitLetters(choice);
            if (texts.Count == 0) return null;

            // Matched case-insensitively against the split choices, so an answer "Qu" still
            // matches the two-letter choice "qu".
            int answerIndex = texts.FindIndex(t => string.Equals(t, answer, StringComparison.OrdinalIgnoreCase));
            if (answerIndex < 0) return null;  // 정답이 선택지에 없으면 고를 수 없다

            // 정답 글자가 낱말 앞쪽 글자와 같으면 첫머리, 아니면 그 위치에서 찾는다.
            int pos = word.StartsWith(answer, StringComparison.OrdinalIgnoreCase)
                ? 0
                : word.IndexOf(answer, StringComparison.OrdinalIgnoreCase);
            bool isVowel = PhonicsWordSegment.ToneOf(answer, pos) == PhonicsSegmentTone.Vowel;
            return new Question(word, (row.Meaning ?? "").Trim(), texts, answerIndex, isVowel);
        }

        // 보기 한 글자 — 'qu'는 글자를 나누지 않는다.
        private static List<string> SplitLetters(string choice)
        {
            var list = new List<string>();
            int i = 0;
            while (i < choice.Length)
            {
                // "qu" is kept as one choice, so "aquo" splits into "a", "qu", "o" rather than
                // four letters.
                if (i < choice.Length - 1 && choice.AsSpan(i, 2).Equals("qu", StringComparison.OrdinalIgnoreCase))
                {
                    list.Add(choice.Substring(i, 2));
                    i += 2;
                    continue;
                }
                list.Add(choice[i].ToString());
                i++;
            }
            return list;
        }

        private async Task ShowQuestionAsync(CancellationToken ct)
        {
            // Callers guarantee _qIndex is in range: OnViewLoaded returns early on an empty list
            // and JudgeAsync checks the count before calling.
            var q = _questions[_qIndex];
            CounterText = $"{_qIndex + 1} / {_questions.Count}";
            Meaning = q.Meaning;
            _attempts = 0;
            Letters = q.Texts.Select((t, i) => new PhonicsChoiceLetter(t, i == q.AnswerIndex, q.IsAnswerVowel)).ToList();

            ImageSource? image = null;
            // Guards a view that loads before SetStepAsync has filled _imageLoads; in that case
            // the question shows with no picture.
            if (_qIndex < _imageLoads.Length)
                image = await _imageLoads[_qIndex];
            // Checked after the await because the image task can finish after the view is
            // disposed, and properties should not change then.
            if (ct.IsCancellationRequested) return;
            CurrentImage = image;

            await PlayWordSoundAsync(q.Word, ct);
        }

        /// <summary>다시 듣기 — 판정이 돌지 않을 때만. 틀린 기록은 건드리지 않는다.</summary>
        private async Task ReplayAsync()
        {
            if (_isJudging || _qIndex >= _questions.Count) return;
            try
            {
                _log.Info($"[PhonicsChoice] 다시 듣기 — {_qIndex + 1}번째 '{_questions[_qIndex].Word}'");
                await PlayWordSoundAsync(_questions[_qIndex].Word, _cts.Token);
            }
            catch (OperationCanceledException) { }
        }

        // 고른 글자 판정 — 맞히면 정답을 보여준 뒤 다음 문항으로, 틀리면 같은 문항을 다시 고른다.
        private async Task JudgeAsync(PhonicsChoiceLetter? picked)
        {
            if (picked == null || _isJudging || _qIndex >= _questions.Count) return;
            _isJudging = true;
            var ct = _cts.Token;

            try
            {
                var q = _questions[_qIndex];
                bool correct = picked.IsAnswer;
                _log.Info($"[PhonicsChoice] 판정 — {_qIndex + 1}번째 '{q.Word}': 고른 '{picked.Text}'" +
                          $" (정답 '{q.Texts[q.AnswerIndex]}') → {(correct ? "정답" : "오답")} [시도 {_attempts + 1}번째]");

                // Only the first pick on a question is recorded, and _attempts is reset per
                // question in ShowQuestionAsync, so retries after a wrong answer never reach
                // RecordAnswer.
                if (_attempts == 0)
                    RecordAnswer?.Invoke(q.Word, picked.Text, correct);

                if (!correct)
                {
                    _attempts++;
                    picked.IsWrong = true;                       // 누른 글자만 오답 표시
                    await ShowFeedbackAsync(false, ct);
                    // Cleared after the feedback delay so the same letter can be marked wrong
                    // again on a later miss; if the delay is cancelled the mark stays, which only
                    // matters on a view being disposed.
                    picked.IsWrong = false;

                    // With BlinkAnswerAttempts at 2, the first miss only marks the picked letter
                    // and the second miss starts the answer blinking; blinking stays on until a
                    // correct pick or the next question builds new letters.
                    if (_attempts >= BlinkAnswerAttempts)
                        foreach (var l in Letters)               // 정답 글자가 깜빡임
                            if (l.IsAnswer) l.IsBlinking = true;

                    // Not awaited, so _isJudging is cleared in finally right away and the child
                    // can pick again while the word is still playing.
                    _ = HintSoundAsync(q.Word);                  // 틀리면 낱말 소리를 다시 들려 준다
                    return;
                }

                picked.IsSelected = true;
                picked.IsBlinking = false;                       // 깜빡임 끄기
                picked.IsAnswerRevealed = true;                  // 정답 글자 표시

                await ShowFeedbackAsync(true, ct);
                await Task.Delay(PauseAfterMs, ct);              // 잠깐 쉰 뒤 다음 문항으로

                // Advanced only after the feedback and pause, so Replay and new clicks during that
                // window still refer to the question just answered.
                _qIndex++;
                if (_qIndex >= _questions.Count)
                {
                    _log.Info("[PhonicsChoice] 스텝 완료");
                    OnCompleted?.Invoke();
                    return;
                }
                await ShowQuestionAsync(ct);
            }
            catch (OperationCanceledException) { /* 예상 */ }
            catch (Exception ex) { _log.Error("[PhonicsChoice] 판정 진행 오류", ex); }
            finally { _isJudging = false; }
        }

        // 틀린 글자를 누른 뒤 — 낱말을 다시 들려 준다.
        private async Task HintSoundAsync(string word)
        {
            try { await PlayWordSoundAsync(word, _cts.Token); }
            catch (OperationCanceledException) { }
        }

        private async Task ShowFeedbackAsync(bool correct, CancellationToken ct)
        {
            IsFeedbackCorrect = correct;
            FeedbackText = correct ? "CORRECT" : "WRONG";
            IsFeedbackVisible = true;
            try { await Task.Delay(FeedbackMs, ct); }
            finally { IsFeedbackVisible = false; }
        }

        private async Task PlayWordSoundAsync(string word, CancellationToken ct)
        {
            string path = PhonicsMediaPaths.WordSound(word);
            try
            {
                await _audioCache.PreloadAsync(path, ct);
                var bytes = _audioCache.GetCachedBytes(path);
                if (bytes == null) { _log.Info($"[PhonicsChoice] 음원 없음 — {path} (건너뜀)"); return; }

                // 재생 완료 신호가 8초 안에 오지 않으면 불발로 보고 정지한 뒤 진행한다.
                var play = _audioPlayer.PlayAsync(bytes, ct);
                // The delay shares the token, so on cancellation both tasks end cancelled and the
                // exception is rethrown below rather than being treated as a timeout.
                if (await Task.WhenAny(play, Task.Delay(TimeSpan.FromSeconds(8), ct)) != play)
                {
                    _log.Info($"[PhonicsChoice] 재생 완료 신호 8초 초과 — 강제 정지 후 진행: {path}");
                    _audioPlayer.Stop();
                }
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) { AppLog.Warn($"[PhonicsChoiceViewModel] 재생 실패 — {path}", ex); }
        }

        // CDN에서 낱말 그림을 받아 여백을 잘라 낸다 — 실패하면 그림 없이 진행한다.
        private static async Task<ImageSource?> LoadImageAsync(string url, CancellationToken ct)
        {
            try
            {
                byte[] data = await Http.GetByteArrayAsync(url, ct);
                var src = new BitmapImage();
                src.BeginInit();
                // OnLoad reads the whole stream during EndInit, which Freeze needs, and the frozen
                // image can then be used on the UI thread even though it was built elsewhere.
                src.CacheOption = BitmapCacheOption.OnLoad;
                src.StreamSource = new MemoryStream(data);
                src.EndInit();
                src.Freeze();
                return PhonicsPictureTrimmer.Trim(src);
            }
            catch (Exception ex)
            {
                // 그림이 없어도 소리만으로 답할 수 있으니 멈추진 않는다
                AppLog.Warn($"[PhonicsChoiceViewModel] 그림 미리받기 실패 — {url}", ex);
                return null;
            }
        }

        protected override void Dispose(bool disposing)
        {
            // Cancelling stops pending feedback delays, image awaits and the sound prefetch; Stop
            // ends any word that is still playing.
            if (disposing) { _cts.Cancel(); _cts.Dispose(); _audioPlayer.Stop(); }
            base.Dispose(disposing);
        }

        private sealed record Question(string Word, string Meaning, List<string> Texts, int AnswerIndex, bool IsAnswerVowel);
    }

    /// <summary>비교용 글자 하나 — 글자, 모음 여부, 소리 없는 글자 여부.</summary>
    public class PhonicsCompareLetter
    {
        public string Text { get; }
        public bool IsVowel { get; }
        public bool IsSilent { get; }   // 소리 없이 지나가는 글자

        public PhonicsCompareLetter(string text, bool isVowel, bool isSilent)
        {
            Text = text; IsVowel = isVowel; IsSilent = isSilent;
        }
    }
}
