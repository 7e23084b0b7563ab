using System.ComponentModel;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Selmelin.WPF.Common.Models.Content.Phonics;
using Selmelin.WPF.Common.Services.Database;
using Selmelin.WPF.Common.Services.Network;
using Selmelin.Learning.Kit.Audio.Playback;
using Selmelin.Learning.Phonics.Services;
using Selmelin.WPF.Common.Services.System;
using Selmelin.WPF.Common.ViewModels.Base;
using AppLog = Selmelin.WPF.Common.Services.System.AppLog;

namespace Selmelin.Learning.Phonics.ViewModels.Phases;

public class PhonicsBlankFullViewModel : BaseViewModel
{
    private const int PausePerWordMs = 1000;    // 정답·소리가 지난 뒤 다음 단어까지의 여백
    private const int FeedbackMs = 900;         // O/X 표시 시간
    private const int HintFirstLetterAttempts = 1;  // 틀린 횟수가 이 값 이상이면 첫 글자 힌트
    private const int HintFullWordAttempts = 2;     // 틀린 횟수가 이 값 이상이면 전체 힌트

    /// <summary>
    /// One client is shared by all instances for picture downloads.
    /// </summary>
    private static readonly System.Net.Http.HttpClient Http = new();

    private readonly ContentDatabaseService _contentDb;
    private readonly ICdnService _cdnService;
    private readonly IAudioCache _audioCache;
    private readonly IAudioPlayer _audioPlayer;
    private readonly LogService _log;
    private readonly CancellationTokenSource _cts = new();

    private List<PhonicsData> _words = [];
    private Task<ImageSource?>[] _imageLoads = [];         // 단어별 그림
    private Task<ImageSource?>? _headsetLoad;              // all3 스텝에서 단어 그림 대신 보이는 헤드셋 그림
    private bool _showWordPicture = true;                  // all3: 빈칸 단어 그림 숨김, all4: 그림 유지
    private bool _showMeaning = true;                      // all3: 의미 숨김(본문에서 푼 단어라 스포일러 방지)
    private int _wordIndex;
    private string _answer = "";     // 현재 단어 답
    private int _maxExampleLength;   // 예시 단어 최장 길이 — 입력칸 폭 기준
    private int _attempts;           // 현재 단어에서 틀린 횟수 (힌트·정답 기록에 쓰임)
    private bool _isJudging;
    private bool _startRequested;                     // 시작 처리(사전 로딩) 중복 방지
    private readonly List<bool> _firstTryResults = []; // 단어별 첫 시도 정답 여부 — 스텝 종료 로그용
    private bool _started;

    public Action? OnCompleted { get; set; }
    public Action<string, string, bool>? RecordAnswer { get; set; }
    public Action? OnExitRequested { get; set; }
    public Action? FocusInputRequested { get; set; }

    public RelayCommand ExitCommand { get; }
    public RelayCommand StartCommand { get; }
    public RelayCommand ReplaySoundCommand { get; }  // 소리 다시 듣기
    public RelayCommand SubmitCommand { get; }

    private string _direction = "";
    public string Direction { get => _direction; set => SetProperty(ref _direction, value); }

    private string _progressText = "";
    public string ProgressText { get => _progressText; set => SetProperty(ref _progressText, value); }

    private int _progressNo;
    public int ProgressNo { get => _progressNo; set => SetProperty(ref _progressNo, value); }

    private int _progressTotal;
    public int ProgressTotal { get => _progressTotal; set => SetProperty(ref _progressTotal, value); }

    private string _counterText = "";
    public string CounterText { get => _counterText; set => SetProperty(ref _counterText, value); }

    private ImageSource? _currentImage;
    public ImageSource? CurrentImage { get => _currentImage; set => SetProperty(ref _currentImage, value); }

    private bool _isStartVisible = true; // 단어가 덮인 동안 true — 시작 클릭으로 해제
    public bool IsStartVisible { get => _isStartVisible; set => SetProperty(ref _isStartVisible, value); }

    private bool _isImageVisible = true;
    public bool IsImageVisible { get => _isImageVisible; set => SetProperty(ref _isImageVisible, value); }

    private string _meaning = "";
    public string Meaning { get => _meaning; set => SetProperty(ref _meaning, value); }

    private bool _hasMeaning;
    public bool HasMeaning { get => _hasMeaning; set => SetProperty(ref _hasMeaning, value); }

    // 풍부 스텝(all3 중모음·all4 특수음)의 예시 단어 2줄
    private bool _hasExamples;
    public bool HasExamples { get => _hasExamples; set => SetProperty(ref _hasExamples, value); }

    private bool _hasExampleTitles;   // 단모음/장모음 머리 구분 — all3에만 있다
    public bool HasExampleTitles { get => _hasExampleTitles; set => SetProperty(ref _hasExampleTitles, value); }

    private string _exampleLeftTitle = "";
    public string ExampleLeftTitle { get => _exampleLeftTitle; set => SetProperty(ref _exampleLeftTitle, value); }

    private string _exampleRightTitle = "";
    public string ExampleRightTitle { get => _exampleRightTitle; set => SetProperty(ref _exampleRightTitle, value); }

    private List<string> _exampleLeft = [];
    public List<string> ExampleLeft { get => _exampleLeft; set => SetProperty(ref _exampleLeft, value); }

    private List<string> _exampleRight = [];
    public List<string> ExampleRight { get => _exampleRight; set => SetProperty(ref _exampleRight, value); }

    private double _exampleFontSize = 44;
    public double ExampleFontSize { get => _exampleFontSize; set => SetProperty(ref _exampleFontSize, value); }

    private string _hintText = "";
    public string HintText { get => _hintText; set => SetProperty(ref _hintText, value); }

    private bool _hasHint;
    public bool HasHint { get => _hasHint; set => SetProperty(ref _hasHint, value); }

    private string _inputText = "";
    public string InputText { get => _inputText; set => SetProperty(ref _inputText, value); }

    private int _maxInputLength = 1;
    public int MaxInputLength { get => _maxInputLength; set => SetProperty(ref _maxInputLength, value); }

    private bool _isAnswered;
    public bool IsAnswered { get => _isAnswered; set => SetProperty(ref _isAnswered, value); }

    private bool _isFeedbackVisible;
    public bool IsFeedbackVisible { get => _isFeedbackVisible; set => SetProperty(ref _isFeedbackVisible, value); }

    private bool _isFeedbackCorrect;
    public bool IsFeedbackCorrect { get => _isFeedbackCorrect; set => SetProperty(ref _isFeedbackCorrect, value); }

    private string _feedbackText = "";
    public string FeedbackText { get => _feedbackText; set => SetProperty(ref _feedbackText, value); }

    public PhonicsBlankFullViewModel(
        ContentDatabaseService contentDb,
        ICdnService cdnService,
        IAudioCache audioCache,
        IAudioPlayer audioPlayer,
        LogService log)
    {
        _contentDb = contentDb;
        _cdnService = cdnService;
        _audioCache = audioCache;
        _audioPlayer = audioPlayer;
        _log = log;

        ExitCommand = new RelayCommand(() => OnExitRequested?.Invoke());
        StartCommand = new RelayCommand(() => StartLearningAsync());
        ReplaySoundCommand = new RelayCommand(() => ReplaySoundAsync());
        SubmitCommand = new RelayCommand(() => SubmitAsync());
    }

    public async Task SetStepAsync(PhonicsStep step, int stepNo, int totalSteps)
    {
        // all3(중모음)은 별도 스텝 타입이 없다: 단어 그림 숨김·의미 숨김(스포일러 방지)으로 구분한다
        var isAll3 = step.StudyType == "phonicsBlankAll3";
        // all4(특수음)은 그림을 유지하고 안내 문구만 다르다
        var isAll4 = step.StudyType == "phonicsBlankAll4";

        _showWordPicture = !isAll3;
        _showMeaning = !isAll3;

        Direction = string.IsNullOrWhiteSpace(step.Direction)
            ? (isAll4 ? "소리를 듣고 단어를 선택해 쓰세요." : "소리를 듣고 단어를 쓰세요.")
            : step.Direction;
        ProgressText = $"{stepNo} / {totalSteps}";
        ProgressNo = stepNo;
        ProgressTotal = totalSteps;
        BuildExamplePanels(step.Example, isAll3, isAll4);

        _words = await _contentDb.GetPhonicsDataByStepAsync(step.StepId);

        var ct = _cts.Token;
        if (_showWordPicture)
        {
            // 그림(지연 — 시작 클릭 전에 미리받고, 덮개 아래에서 완료를 기다린다)
            _imageLoads = new Task<ImageSource?>[_words.Count];
            // The signed URLs are fetched one after another. Each image download starts
            // immediately and runs in parallel with the next URL request.
            for (var i = 0; i < _words.Count; i++)
            {
                var url = await _cdnService.GetSignedUrlAsync(PhonicsMediaPaths.WordPicture(_words[i].Word));
                _imageLoads[i] = LoadImageAsync(url, ct);
            }
        }
        else
        {
            // 단어 그림 대신 헤드셋 그림을 미리받는다
            _imageLoads = [];
            var url = await _cdnService.GetSignedUrlAsync(PhonicsMediaPaths.WordPicture("headset2"));
            _headsetLoad = LoadImageAsync(url, ct);
        }

        // 음원(지연 — 시작 클릭 전에 백그라운드에서 미리받는다)
        var words = _words.ToList();
        // This is fire-and-forget. Cancellation from Dispose stops it between words and inside
        // PreloadAsync. PlayWordSoundAsync preloads again, so a missed preload only delays
        // playback.
        _ = Task.Run(async () =>
        {
            foreach (var w in words)
            {
                if (ct.IsCancellationRequested)
                    return;
                await _audioCache.PreloadAsync(PhonicsMediaPaths.WordSound(w.Word), ct);
            }
        }, ct);

        _wordIndex = 0;
    }

    /// <summary>
    /// 풍부 스텝(all3·all4)의 예시 단어를 공백으로 나눠 좌우 2컬럼으로 보여 준다(왼쪽이 절반 올림).
    /// all3에만 단모음/장모음 머리 제목이 붙고 글자 크기가 44, all4는 30이다.
    /// 그 밖의 스텝이나 예시가 없으면 패널을 숨긴다.
    /// </summary>
    private void BuildExamplePanels(string? example, bool isAll3, bool isAll4)
    {
        var tokens = (example ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
        // Steps other than all3/all4, and empty or whitespace-only examples, take this branch. The
        // zero width means MaxInputLength falls back to the answer length.
        if ((!isAll3 && !isAll4) || tokens.Count == 0)
        {
            HasExamples = false;
            HasExampleTitles = false;
            ExampleLeft = [];
            ExampleRight = [];
            _maxExampleLength = 0;
            return;
        }

        // 입력칸 폭 — 예시 단어 중 가장 긴 길이에 맞춰, 정답의 길이가 드러나지 않게 한다
        _maxExampleLength = tokens.Max(t => t.Length);

        // Rounds up so the left column gets the extra item. For 5 tokens, half is 3, giving 3 on
        // the left and 2 on the right.
        var half = (tokens.Count + 1) / 2;

        ExampleLeft = tokens.Take(half).ToList();
        ExampleRight = tokens.Skip(half).ToList();

        HasExamples = true;
        HasExampleTitles = isAll3;
        ExampleLeftTitle = isAll3 ? "단모음" : "";
        ExampleRightTitle = isAll3 ? "장모음" : "";
        ExampleFontSize = isAll3 ? 44 : 30;
    }

    private async Task StartLearningAsync()
    {
        // A second click during the wait is ignored. The flag is never reset, so start runs once
        // per view model.
        if (_startRequested)
            return;
        _startRequested = true;

        // 미리받는 그림이 모두 준비된 뒤 덮개를 걷는다 — 그림이 뒤따라 나타나지 않게 한다.
        _log.Info($"[PhonicsBlankFull] 시작 클릭 — 그림 미리받기 대기 (단어 {_words.Count}개)");
        // An empty array completes at once, as in all3 steps, where only the headset picture is
        // waited on.
        await Task.WhenAll(_imageLoads);
        if (_headsetLoad is not null)
            await _headsetLoad;
        // If the view was disposed while images loaded, the cover stays up and nothing starts.
        if (_cts.IsCancellationRequested)
            return;

        IsStartVisible = false;

        // 첫 단어를 표시한다(음원은 ShowCurrentWordAsync에서 재생)
        await ShowCurrentWordAsync();
        _log.Info($"[PhonicsBlankFull] 덮개 해제 — 첫 단어 표시");
    }

    public void OnViewLoaded()
    {
        if (_started)
            return;
        _started = true;

        // A step with no words completes as soon as the view loads, without showing the start
        // cover's content.
        if (_words.Count == 0)
        {
            OnCompleted?.Invoke();
            return;
        }

        // 단어가 덮인 동안은 시작 클릭을 기다린다 — StartLearningAsync
    }

    /// <summary>
    /// 입력칸 Enter 또는 확인 버튼 — 단어 단위 판정.
    /// 오답이면 O/X(900ms) → 입력 초기화 → 포커스 요청 → 단어 소리 다시 재생,
    /// 첫 번째 틀림부터 첫 글자 힌트, 두 번째부터 전체 힌트(다음 단어에서 리셋).
    /// 정답이면 채운 뒤 O/X(900ms)와 그 단어 음원 1회 → 1,000ms 쉬고 다음 단어로.
    /// 판정은 대소문자를 구분하지 않고, 시작 전·정답 처리 후·다른 판정 중에는 무시한다.
    /// </summary>
    private async Task SubmitAsync()
    {
        // Every path that could judge twice is blocked here: a pending judgement, the start cover
        // still up, a word already answered (the 1,000 ms pause runs while IsAnswered is true), or
        // an index past the last word.
        if (_isJudging || IsStartVisible || IsAnswered || _wordIndex >= _words.Count)
            return;

        var input = InputText.Trim();
        if (input.Length == 0)
            return;

        _isJudging = true;
        var ct = _cts.Token;

        try
        {
            var word = _words[_wordIndex];
            // Comparison ignores case, so "Cat" matches "cat". The input is trimmed above and the
            // answer is compared as stored.
            var correct = string.Equals(input, _answer, StringComparison.OrdinalIgnoreCase);
            _log.Info($"[PhonicsBlankFull] 판정 — {_wordIndex + 1}번째 {word.Word}: 입력 '{input}' → {(correct ? "정답" : "오답")}");

            // 답 기록은 첫 시도만
            if (_attempts == 0)
                RecordAnswer?.Invoke(word.Word, input, correct);

            if (!correct)
            {
                // The miss count drives the hint. After 1 miss "cat" shows "c _ _", after 2 or
                // more it shows "c a t".
                _attempts++;
                UpdateHint();
                await ShowFeedbackAsync(false, ct);

                // 입력칸은 비우고 포커스를 다시 요청한다
                InputText = "";
                FocusInputRequested?.Invoke();

                // 틀린 뒤 단어 소리를 다시 들려준다
                _ = HintSoundAsync(word.Word);
                return;
            }

            // This records true only if the word was solved with no earlier miss. One entry is
            // added per finished word, so the count equals the number of words at the end.
            _firstTryResults.Add(_attempts == 0);

            InputText = _answer;
            IsAnswered = true;

            // O/X 표시와 단어 음원을 동시에 시작하고, 둘 다 끝나면 다음 단어로
            var feedback = ShowFeedbackAsync(true, ct);
            await PlayWordSoundAsync(word.Word, ct);
            await feedback;

            // Cancellation during the pause throws and is swallowed below, so the index is not
            // advanced after disposal.
            await Task.Delay(PausePerWordMs, ct);

            _wordIndex++;

            if (_wordIndex >= _words.Count)
            {
                // 스텝 통계 로그
                var firstTryCorrect = _firstTryResults.Count(r => r);
                _log.Info($"[PhonicsBlankFull] 스텝 완료 — 첫 시도 정답 {firstTryCorrect}/{_firstTryResults.Count}");
                OnCompleted?.Invoke();
            }
            else
            {
                await ShowCurrentWordAsync();
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            _log.Error("[PhonicsBlankFull] 판정 진행 오류", ex);
        }
        finally
        {
            _isJudging = false;
        }
    }

    private void UpdateHint()
    {
        if (_attempts >= HintFullWordAttempts)
        {
            // Letters are joined with spaces: "ship" becomes "s h i p".
            HintText = string.Join(' ', _answer.Select(c => c.ToString()));
            HasHint = true;
        }
        else if (_attempts >= HintFirstLetterAttempts)
        {
            // Only the first letter is kept and every other letter becomes "_": "ship" becomes "s
            // _ _ _".
            HintText = string.Join(' ', _answer.Select((c, i) => i == 0 ? c.ToString() : "_"));
            HasHint = true;
        }
        else
        {
            HintText = "";
            HasHint = false;
        }
    }

    /// <summary>소리 다시 듣기 버튼</summary>
    private async Task ReplaySoundAsync()
    {
        // Replay is allowed during feedback and during judging. It may overlap the sound already
        // playing.
        if (IsStartVisible || _wordIndex >= _words.Count)
            return;
        _log.Info($"[PhonicsBlankFull] 다시 듣기 — {_wordIndex + 1}번째 {_words[_wordIndex].Word}");
        try
        {
            await PlayWordSoundAsync(_words[_wordIndex].Word, _cts.Token);
        }
        catch (OperationCanceledException)
        {
        }
    }

    private async Task ShowCurrentWordAsync()
    {
        var word = _words[_wordIndex];
        CounterText = $"{_wordIndex + 1} / {_words.Count}";
        Meaning = _showMeaning ? word.Meaning ?? "" : "";
        HasMeaning = _showMeaning && !string.IsNullOrWhiteSpace(word.Meaning);

        _answer = word.Word;
        // The box width is at least the longest example word, so it does not show the answer
        // length. With answer "cat" and longest example "boat", the result is 4. Without examples
        // it equals the answer length.
        MaxInputLength = Math.Max(_answer.Length, _maxExampleLength);
        InputText = "";
        IsAnswered = false;
        // Resetting here is what scopes hints and first-try recording to one word.
        _attempts = 0;
        UpdateHint();

        // These tasks were started in SetStepAsync and have already completed by now, because
        // StartLearningAsync waited on them all. A failed load yields null, and the image is then
        // hidden.
        CurrentImage = _showWordPicture ? await _imageLoads[_wordIndex] : (_headsetLoad is not null ? await _headsetLoad : null);
        IsImageVisible = CurrentImage is not null;

        FocusInputRequested?.Invoke();

        _log.Info($"[PhonicsBlankFull] 단어 표시 — {_wordIndex + 1}번째 {_answer} ({_answer.Length}글자)");

        // 단어 음원 1회 재생
        _ = HintSoundAsync(_answer);
    }

    // 기다리지 않고 호출하는 단어 음원 재생 — 취소는 조용히 넘긴다
    private async Task HintSoundAsync(string word)
    {
        try
        {
            await PlayWordSoundAsync(word, _cts.Token);
        }
        catch (OperationCanceledException)
        {
        }
    }

    private async Task ShowFeedbackAsync(bool correct, CancellationToken ct)
    {
        IsFeedbackCorrect = correct;
        FeedbackText = correct ? "CORRECT" : "WRONG";
        IsFeedbackVisible = true;
        try
        {
            await Task.Delay(FeedbackMs, ct);
        }
        finally
        {
            IsFeedbackVisible = false;
        }
    }

    private static async Task<ImageSource?> LoadImageAsync(string url, CancellationToken ct)
    {
        try
        {
            // 단어 그림은 작으므로 byte[]로 받아 디코드하고,
            // 그림 하나의 실패가 사전 로딩 전체를 깨뜨리지 않도록 실패 시 null을 돌려준다.
            var bytes = await Http.GetByteArrayAsync(url, ct);
            var bi = new BitmapImage();
            bi.BeginInit();
            // OnLoad decodes the whole stream during EndInit. Freeze then makes the bitmap usable
            // from the UI thread, since it was built in an async continuation.
            bi.CacheOption = BitmapCacheOption.OnLoad;
            bi.StreamSource = new MemoryStream(bytes);
            bi.EndInit();
            bi.Freeze();
            return PhonicsPictureTrimmer.Trim(bi);
        }
        catch (Exception ex)
        {
            // All errors, including cancellation, become null. The shared WhenAll in
            // StartLearningAsync therefore never faults.
            AppLog.Warn($"[PhonicsBlankFullViewModel] 그림 미리받기 실패 — {url}", ex);
            return null;
        }
    }

    // 단어 음원 1회 — 재생이 끝나면 완료된다(음원이 없으면 건너뜀). 재생 오류는 기록하고 건너뛴다.
    // 끝 신호가 오지 않으면 8초 뒤 강제 정지하고 다음 단계로 진행한다.
    private static readonly TimeSpan SoundFallback = TimeSpan.FromSeconds(8);

    private async Task PlayWordSoundAsync(string word, CancellationToken ct)
    {
        var path = PhonicsMediaPaths.WordSound(word);
        try
        {
            await _audioCache.PreloadAsync(path, ct);
            var bytes = _audioCache.GetCachedBytes(path);
            // No cached bytes means there is no sound for this word. The step continues silently
            // instead of waiting.
            if (bytes is null)
            {
                _log.Info($"[PhonicsBlankFull] 음원 없음 — {path} (건너뜀)");
                return;
            }

            var playTask = _audioPlayer.PlayAsync(bytes, ct);
            // The delay shares the token, so cancellation ends the wait. If the player never
            // signals the end, playback is stopped after 8 s so the step keeps moving.
            var finished = await Task.WhenAny(playTask, Task.Delay(SoundFallback, ct));
            if (!ReferenceEquals(finished, playTask))
            {
                _log.Info($"[PhonicsBlankFull] 재생 완료 신호 {SoundFallback.TotalSeconds:0}초 초과 — 강제 정지 후 진행: {path}");
                _audioPlayer.Stop();
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation is passed up so callers such as SubmitAsync stop advancing. All other
            // playback errors are logged and treated as a finished sound.
            throw;
        }
        catch (Exception ex)
        {
            AppLog.Warn($"[PhonicsBlankFullViewModel] 재생 실패 — {path}", ex);
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Cancelling first ends pending delays, preloads and playback waits before the source
            // is disposed.
            _cts.Cancel();
            _cts.Dispose();
            _audioPlayer.Stop();
        }
        base.Dispose(disposing);
    }
}

/// <summary>
/// One letter cell of a word. Fixed cells show their letter, and blank cells show the learner's
/// input. Setters raise change notices for every derived property they affect.
/// </summary>
public class PhonicsLetterSlot : INotifyPropertyChanged
{
    public string Letter { get; }
    public int IndexInWord { get; }
    public bool IsBlank { get; }
    public bool IsVowel { get; }

    private string _input = "";
    public string Input
    {
        get => _input;
        set
        {
            // Equal values return early, so bindings get no redundant change notices.
            if (_input == value) return;
            _input = value;
            Raise(nameof(Input));
            Raise(nameof(DisplayText));
            Raise(nameof(IsHintVisible));
        }
    }

    private bool _isLocked;
    public bool IsLocked
    {
        get => _isLocked;
        set
        {
            if (_isLocked == value) return;
            _isLocked = value;
            Raise(nameof(IsLocked));
            Raise(nameof(IsColored));
            Raise(nameof(DisplayText));
            Raise(nameof(IsHintVisible));
        }
    }

    private bool _isFocused;
    public bool IsFocused
    {
        get => _isFocused;
        set
        {
            if (_isFocused == value) return;
            _isFocused = value;
            Raise(nameof(IsFocused));
        }
    }

    private string _hint = "";
    public string Hint
    {
        get => _hint;
        set
        {
            if (_hint == value) return;
            _hint = value;
            Raise(nameof(Hint));
            Raise(nameof(IsHintVisible));
        }
    }

    // 화면에 보이는 글자: 정해진 글자칸은 고정 글자, 빈칸은 입력한 글자
    public string DisplayText => IsBlank ? Input : Letter;

    // 정해진 글자칸 또는 확인된 빈칸은 다른 색
    public bool IsColored => !IsBlank || IsLocked;

    // 힌트는 아직 비어 있는 빈칸에서만
    public bool IsHintVisible => IsBlank && !IsLocked && _hint.Length > 0 && _input.Length == 0;

    public PhonicsLetterSlot(string letter, int indexInWord, bool isBlank)
    {
        Letter = letter;
        IndexInWord = indexInWord;
        IsBlank = isBlank;
        // Vowel status is fixed at construction from the letter and its position in the word.
        IsVowel = PhonicsWordSegment.ToneOf(letter, indexInWord) == PhonicsSegmentTone.Vowel;
    }

    private void Raise(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    public event PropertyChangedEventHandler? PropertyChanged;
}
