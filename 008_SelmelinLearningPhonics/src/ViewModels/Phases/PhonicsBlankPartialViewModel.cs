using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Selmelin.Learning.Kit.Audio.Playback;
using Selmelin.WPF.Common.Models.Content.Phonics;
using Selmelin.WPF.Common.Services.Database;
using Selmelin.WPF.Common.Services.Network;
using Selmelin.WPF.Common.Services.System;
using Selmelin.WPF.Common.ViewModels.Base;

namespace Selmelin.Learning.Phonics.ViewModels.Phases;

/// <summary>
/// 빈칸 채우기 학습 — 스텝 1회 실행 어댑터 겸 단어 학습 컨트롤러.
/// 단어를 순서대로 진행하며 소리를 듣고 빈칸 글자를 타자한다.
/// 스타트 버튼이 덮개를 걷어 단어 영역을 드러내며 학습이 진행되고,
/// 모든 단어를 진행하면 OnCompleted로 단계 완료를 알린다.
/// </summary>
public class PhonicsBlankPartialViewModel : BaseViewModel
{
    // 타이밍
    private const int PausePerWordMs = 1000; // 다음으로 넘어가기 전 포즈
    private const int FeedbackMs = 900;      // 오답/정답 피드백 표시 시간

    /// <summary>
    /// 오답이 이 횟수에 이르면 빈칸의 정답 글자를 힌트로 보여 준다.
    /// </summary>
    private const int HintAnswerAttempts = 2;
    private static readonly HttpClient Http = new();

    // ── 워크플로우 상태 ──
    private readonly ContentDatabaseService _contentDb;
    private readonly ICdnService _cdnService;
    private readonly IAudioCache _audioCache;
    private readonly IAudioPlayer _audioPlayer;
    private readonly LogService _log;

    // ── 코디네이터 연동 ──
    public Action? OnCompleted { get; set; }
    /// <summary>판정 결과 보고 (단어, 입력, 정답 여부) — 단어마다 첫 시도 결과만 보고된다.</summary>
    public Action<string, string, bool>? RecordAnswer { get; set; }
    /// <summary>X 버튼으로 학습 화면에서 나가기를 요청한다. 실행하는 쪽이 배정 중지나 타이틀 이동을 정한다.</summary>
    public Action? OnExitRequested { get; set; }
    /// <summary>단어가 표시되거나 다시 입력받을 때 입력창 포커스를 요청한다.</summary>
    public Action? FocusInputRequested { get; set; }

    // ── 명령 ──
    public RelayCommand ExitCommand { get; }
    public RelayCommand StartCommand { get; }
    public RelayCommand ReplaySoundCommand { get; }
    public RelayCommand SubmitCommand { get; }

    // ── 화면 문구·진행도·그림·패널·오버레이 ──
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

    private bool _isStartVisible = true;
    public bool IsStartVisible { get => _isStartVisible; set => SetProperty(ref _isStartVisible, value); }

    private bool _isImageVisible = true;
    public bool IsImageVisible { get => _isImageVisible; set => SetProperty(ref _isImageVisible, value); }

    private string _meaning = "";
    public string Meaning { get => _meaning; set => SetProperty(ref _meaning, value); }

    private bool _hasMeaning;
    public bool HasMeaning { get => _hasMeaning; set => SetProperty(ref _hasMeaning, value); }

    private List<string> _exampleLeft = new();
    public List<string> ExampleLeft { get => _exampleLeft; set => SetProperty(ref _exampleLeft, value); }

    private List<string> _exampleRight = new();
    public List<string> ExampleRight { get => _exampleRight; set => SetProperty(ref _exampleRight, value); }

    private bool _hasExampleLeft;
    public bool HasExampleLeft { get => _hasExampleLeft; set => SetProperty(ref _hasExampleLeft, value); }

    private bool _hasExampleRight;
    public bool HasExampleRight { get => _hasExampleRight; set => SetProperty(ref _hasExampleRight, value); }

    private double _exampleFontSize = 64; // 예시 패널 글자 크기 — 예시 단어가 두 글자 이상이면 48로 줄어든다
    public double ExampleFontSize { get => _exampleFontSize; set => SetProperty(ref _exampleFontSize, value); }

    private string _prefixText = "";
    public string PrefixText { get => _prefixText; set => SetProperty(ref _prefixText, value); }

    private string _suffixText = "";
    public string SuffixText { get => _suffixText; set => SetProperty(ref _suffixText, value); }

    private string _inputText = "";
    public string InputText
    {
        get => _inputText;
        set { SetProperty(ref _inputText, value); UpdateHintVisible(); }
    }

    private string _hintText = ""; // 빈칸 정답 글자 힌트 — 오답 HintAnswerAttempts회부터 채워지고 입력이 있으면 숨는다
    public string HintText
    {
        get => _hintText;
        set { SetProperty(ref _hintText, value); UpdateHintVisible(); }
    }

    private bool _isHintVisible;
    public bool IsHintVisible { get => _isHintVisible; set => SetProperty(ref _isHintVisible, value); }

    private int _maxInputLength = 1;
    public int MaxInputLength { get => _maxInputLength; set => SetProperty(ref _maxInputLength, value); }

    private bool _isAnswerVowel;
    public bool IsAnswerVowel { get => _isAnswerVowel; set => SetProperty(ref _isAnswerVowel, value); }

    private bool _isAnswered;
    public bool IsAnswered { get => _isAnswered; set => SetProperty(ref _isAnswered, value); }

    private bool _isFeedbackVisible;
    public bool IsFeedbackVisible { get => _isFeedbackVisible; set => SetProperty(ref _isFeedbackVisible, value); }

    private bool _isFeedbackCorrect; // true = 정답, false = 오답
    public bool IsFeedbackCorrect { get => _isFeedbackCorrect; set => SetProperty(ref _isFeedbackCorrect, value); }

    private string _feedbackText = "";
    public string FeedbackText { get => _feedbackText; set => SetProperty(ref _feedbackText, value); }

    // ── 규칙·단어 목록 ──
    private enum BlankRule { Front, Back, Caret, Find }

    private readonly CancellationTokenSource _cts = new();
    private List<PhonicsData> _words = new();
    private Task<ImageSource?>[] _imageLoads = System.Array.Empty<Task<ImageSource?>>();
    private Task<ImageSource?>? _headsetLoad;      // 단어 그림 없이 진행하는 스텝(Bb4)의 헤드셋 이미지
    private bool _showWordPicture = true;          // Bb4는 단어 그림을 보여 주지 않는다
    private int _wordIndex;

    // ── 판정 상태 ──
    private BlankRule _rule;
    private string _answer = "";
    private int _attempts;               // 현재 단어의 오답 횟수 — 2회부터 정답 글자 힌트
    private bool _exampleFromRow;        // true: 예시 패널을 단어별 WordChoice로 채운다
    private int _maxExampleLength;       // 예시 단어의 가장 긴 단어 길이 — 칸·타자창 글자 수로 쓴다
    private readonly List<bool> _firstTryResults = new();
    private bool _isJudging;

    // ── 스타트 버튼 ──
    private bool _startRequested;

    // ── 뷰 준비 신호 ──
    private bool _viewReady;             // View.OnLoaded 도착 여부

    public PhonicsBlankPartialViewModel(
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

    // ── 단계 설정 ──
    public async Task SetStepAsync(PhonicsStep step, int stepNo, int totalSteps)
    {
        _rule = step.StudyType switch
        {
            "phonicsBlank1f"   => BlankRule.Front,
            "phonicsBlank1b"   => BlankRule.Back,
            "phonicsBlankforb" => BlankRule.Caret,
            _                  => BlankRule.Find,
        };
        // For these step types, the shared step example is ignored and each word fills the panel
        // from its own WordChoice.
        _exampleFromRow = step.StudyType is "phonicsBlankBb4"or "phonicsBlankBb6"or "phonicsBlankBb7"or "phonicsBlankBb7b"or "phonicsBlankBb7c";
        // Bb4만 단어 그림을 숨긴다. 단어·예시·정답은 그대로다.
        _showWordPicture = step.StudyType != "phonicsBlankBb4";

        Direction = !string.IsNullOrWhiteSpace(step.Direction) ? step.Direction : _rule switch
        {
            BlankRule.Front => "소리를 듣고 보기에서 첫 글자를 골라 쓰세요.",
            BlankRule.Back  => "소리를 듣고 보기에서 끝 글자를 골라 쓰세요.",
            BlankRule.Caret => "소리를 듣고 보기에서 첫 글자 또는 끝 글자를 골라 쓰세요.",
            _               => "소리를 듣고 단어를 완성하세요.",
        };
        ProgressText = $"{stepNo} / {totalSteps}";
        ProgressNo = stepNo;
        ProgressTotal = totalSteps;

        // A null source clears the panels, and they are rebuilt per word later.
        BuildExamplePanels(_exampleFromRow ? null : step.Example);

        _words = await _contentDb.GetPhonicsDataByStepAsync(step.StepId);

        // 단어 그림을 미리 받아 둔다 — 스타트 버튼은 전부 받은 뒤 덮개를 걷는다.
        var imgCt = _cts.Token;
        if (_showWordPicture)
        {
            // One task per word in list order, so ShowCurrentWordAsync can index it by _wordIndex.
            _imageLoads = new Task<ImageSource?>[_words.Count];
            for (int i = 0; i < _words.Count; i++)
            {
                // URLs are fetched one by one, but each image download starts immediately and
                // overlaps the next URL request.
                var url = await _cdnService.GetSignedUrlAsync(PhonicsMediaPaths.WordPicture(_words[i].Word));
                _imageLoads[i] = LoadImageAsync(url, imgCt);
            }
        }
        else
        {
            _imageLoads = System.Array.Empty<Task<ImageSource?>>();
            var headsetUrl = await _cdnService.GetSignedUrlAsync(PhonicsMediaPaths.WordPicture("headset2"));
            _headsetLoad = LoadImageAsync(headsetUrl, imgCt); // 모든 단어가 함께 쓰는 헤드셋 이미지
        }

        // 단어 소리를 백그라운드에서 미리 받아 둔다.
        var ct = _cts.Token;
        // The preload loop works on a copy so it is unaffected if _words is reassigned.
        var words = _words.ToList();
        _ = Task.Run(async () =>
        {
            foreach (var w in words)
            {
                if (ct.IsCancellationRequested) break;
                await _audioCache.PreloadAsync(PhonicsMediaPaths.WordSound(w.Word), ct);
            }
        }, ct);

        _wordIndex = 0;
    }

    /// <summary>공백으로 나눈 예시 단어를 좌우 패널에 나눠 넣는다. 단어가 없으면 패널도 숨긴다.</summary>
    private void BuildExamplePanels(string? source)
    {
        var tokens = (source ?? "").Split(' ', System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries).ToList();
        if (tokens.Count == 0)
        {
            ExampleLeft = new List<string>();
            ExampleRight = new List<string>();
            HasExampleLeft = false; HasExampleRight = false;
            _maxExampleLength = 0;
            return;
        }
        _maxExampleLength = tokens.Max(t => t.Length); // 가장 긴 예시 단어 길이
        // Seven words split 4 left and 3 right, because (7+1)/2 is 4; five words all go left.
        if (tokens.Count >= 6) // 6단어 이상이면 두 패널로 나눈다
        {
            int half = (tokens.Count + 1) / 2;
            ExampleLeft = tokens.Take(half).ToList();
            ExampleRight = tokens.Skip(half).ToList();
        }
        else
        {
            ExampleLeft = tokens;
            ExampleRight = new List<string>();
        }
        HasExampleLeft = ExampleLeft.Count > 0;
        HasExampleRight = ExampleRight.Count > 0;
        // The font size is set only when examples exist, so an empty list keeps the previous size.
        ExampleFontSize = _maxExampleLength <= 1 ? 64 : 48; // 한 글자 예시는 64, 그 외는 48
    }

    // ── 학습 시작 (스타트 버튼) ──
    private async Task StartLearningAsync()
    {
        // A second Start click while pictures are still downloading would otherwise show the first
        // word twice.
        if (_startRequested) return;
        _startRequested = true;
        _log.Info($"[PhonicsBlank] 시작 클릭 — 그림 미리받기 대기 (단어 {_words.Count}개, 규칙 {_rule})");

        // 그림을 전부 받은 뒤 덮개를 걷는다
        await Task.WhenAll(_imageLoads);
        if (_headsetLoad is not null) await _headsetLoad;
        // Disposing during the download must not lift the cover on a torn-down screen.
        if (_cts.IsCancellationRequested) return;

        IsStartVisible = false;
        await ShowCurrentWordAsync();
        _log.Info("[PhonicsBlank] 덮개 해제 — 첫 단어 표시");
    }

    /// <summary>View가 Loaded 되었을 때 한 번 호출 — 단어가 0개면 바로 완료한다.</summary>
    public void OnViewLoaded()
    {
        if (_viewReady) return;
        _viewReady = true;
        // With no words, Start would index an empty list, so the step completes as soon as the
        // view loads.
        if (_words.Count == 0) { OnCompleted?.Invoke(); return; }
    }

    // ── 입력 판정 ──
    /// <summary>
    /// 타자 입력을 현재 단어의 정답과 비교한다.
    /// 정답이면 단어 소리를 들려준 뒤 잠시 쉬고 다음 단어로 넘어가고,
    /// 오답이면 피드백 후 같은 단어를 다시 입력받는다(2회 오답부터 정답 글자 힌트).
    /// </summary>
    private async Task SubmitAsync()
    {
        // Submits are ignored while a previous judgement is still pausing, before Start, and after
        // the answer is accepted, so a double Enter cannot advance two words.
        if (_isJudging || IsStartVisible || IsAnswered || _wordIndex >= _words.Count) return;
        string input = InputText.Trim(); // 앞뒤 공백 제거
        if (input.Length == 0) return;

        _isJudging = true; // 판정 진행 중에는 다른 입력이 판정되지 않도록 막는다
        var ct = _cts.Token;
        try
        {
            var currentWord = _words[_wordIndex];
            var correct = string.Equals(input, _answer, System.StringComparison.OrdinalIgnoreCase);
            _log.Info($"[PhonicsBlank] 판정 — {_wordIndex + 1}번째 {currentWord.Word}: 입력 '{input}' → {(correct ? "정답" : "오답")}");

            // Only the first submission per word is reported, so later retries after a miss never
            // reach RecordAnswer.
            if (_attempts == 0) RecordAnswer?.Invoke(currentWord.Word, input, correct); // 첫 시도 결과만 보고한다

            if (!correct)
            {
                _attempts++;
                await ShowFeedbackAsync(false, ct);
                UpdateHint(); // 오답이 쌓이면 정답 글자를 힌트로 보여 준다
                InputText = "";
                FocusInputRequested?.Invoke();
                _ = HintSoundAsync(currentWord.Word); // 오답 뒤 단어 소리를 다시 들려준다
                return;
            }

            // 정답 — 다시 판정되지 않도록 입력을 막는다
            _firstTryResults.Add(_attempts == 0);
            // Setting InputText also calls UpdateHintVisible, so any shown hint disappears as the
            // answer fills in.
            InputText = _answer; // 입력을 정답 표기(대소문자)로 맞춘다
            IsAnswered = true;

            // The feedback delay and word sound run together. The next word waits for whichever of
            // the two finishes last.
            var feedback = ShowFeedbackAsync(true, ct);
            await PlayWordSoundAsync(currentWord.Word, ct); // 단어 소리가 끝난 뒤 진행한다
            await feedback;

            await Task.Delay(PausePerWordMs, ct);

            // Advancing happens only after the pause, so a cancel during the pause leaves
            // _wordIndex on the answered word.
            _wordIndex++;
            if (_wordIndex >= _words.Count)
            {
                int firstTryCorrect = _firstTryResults.Count(r => r);
                _log.Info($"[PhonicsBlank] 스텝 완료 — 첫 시도 정답 {firstTryCorrect}/{_firstTryResults.Count}");
                OnCompleted?.Invoke();
                return;
            }
            await ShowCurrentWordAsync();
        }
        catch (OperationCanceledException)
        {
            // 화면 종료로 중단 — 후속 작업 없음
        }
        catch (System.Exception ex)
        {
            _log.Error("[PhonicsBlank] 판정 진행 오류", ex);
        }
        finally
        {
            _isJudging = false;
        }
    }

    // ── 다시 듣기 버튼 ──
    private async Task ReplaySoundAsync()
    {
        // 현재 단어의 음원을 다시 재생한다.
        if (IsStartVisible || _wordIndex >= _words.Count) return;
        _log.Info($"[PhonicsBlank] 다시 듣기 — {_wordIndex + 1}번째 {_words[_wordIndex].Word}");
        try { await PlayWordSoundAsync(_words[_wordIndex].Word, _cts.Token); }
        catch (OperationCanceledException) { /* 화면 종료로 중단 — 무시 */ }
    }

    /// <summary>현재 단어를 화면에 표시하고 입력 칸·진행도·그림·예시 패널을 갱신한다. 그림은 미리 받아 둔 것을 쓴다.</summary>
    private async Task ShowCurrentWordAsync()
    {
        var word = _words[_wordIndex];
        CounterText = $"{_wordIndex + 1} / {_words.Count}";
        Meaning = _showWordPicture ? (word.Meaning ?? "") : "";
        HasMeaning = _showWordPicture && !string.IsNullOrWhiteSpace(word.Meaning);
        if (_exampleFromRow) BuildExamplePanels(word.WordChoice); // 예시 패널을 이 단어의 WordChoice로 채운다

        var text = word.Word;
        var (blankStart, blankLength) = FindBlank(text, word.WordRed?.Trim() ?? "");
        PrefixText = text[..blankStart];
        _answer = text.Substring(blankStart, blankLength);
        SuffixText = text[(blankStart + blankLength)..];
        // With answer "a" and an example panel whose longest word is "sh", the input box takes 2
        // characters, so the answer length alone does not give the learner away.
        MaxInputLength = System.Math.Max(_answer.Length, _maxExampleLength); // 정답 길이와 예시 단어 최대 길이 중 큰 값
        IsAnswerVowel = PhonicsWordSegment.ToneOf(_answer, blankStart) == PhonicsSegmentTone.Vowel;
        InputText = "";
        IsAnswered = false;
        // Resetting attempts here is what lets the next word report its own first try and start
        // without a hint.
        _attempts = 0;
        UpdateHint(); // 첫 시도에서는 숨긴다

        // This waits on the same task StartLearningAsync already awaited, so the picture is
        // normally ready. A failed download yields null and the image area is hidden rather than
        // blocking the word.
        var loaded = _showWordPicture ? await _imageLoads[_wordIndex] : (_headsetLoad != null ? await _headsetLoad : null);
        CurrentImage = loaded;
        IsImageVisible = loaded != null;
        FocusInputRequested?.Invoke();

        _log.Info($"[PhonicsBlank] 단어 표시 — {_wordIndex + 1}번째 {text} (빈칸 '{_answer}')");
        _ = HintSoundAsync(text); // 단어 소리를 들려준다
    }

    // ── 정답 글자 힌트 ──
    /// <summary>오답이 HintAnswerAttempts회에 이르면 빈칸의 정답 글자를 힌트로 둔다. 입력이 생기면 숨긴다.</summary>
    private void UpdateHint()
    {
        HintText = _attempts >= HintAnswerAttempts ? _answer : "";
    }

    private void UpdateHintVisible()
    {
        // 힌트는 입력이 비어 있을 때만 보인다.
        IsHintVisible = _hintText.Length > 0 && _inputText.Length == 0;
    }

    /// <summary>빈칸 위치 계산 — 규칙에 따라 정답 글자를 단어의 앞·끝·^ 마커·포함 위치에서 찾고, 못 찾으면 앞 한 글자를 빈칸으로 한다.</summary>
    private (int Start, int Length) FindBlank(string word, string red)
    {
        switch (_rule)
        {
            case BlankRule.Front:
                // When WordRed is empty or does not prefix the word, one leading letter becomes
                // the blank.
                return (0, red.Length > 0 && word.StartsWith(red, System.StringComparison.OrdinalIgnoreCase) ? red.Length : 1);
            case BlankRule.Back:
                int endLength = red.Length > 0 && word.EndsWith(red, System.StringComparison.OrdinalIgnoreCase) ? red.Length : 1;
                // With "dog" and no match, endLength is 1, giving (2, 1), which is the last letter
                // "g".
                return (word.Length - endLength, endLength);
            case BlankRule.Caret:
                // "글자^"는 단어 앞, "^글자"는 단어 끝이 빈칸이다.
                // 맞지 않으면 앞 한 글자를 빈칸으로 두고 진단 로그만 남긴다.
                if (red.EndsWith('^'))
                {
                    // For "sh^" on "ship", the blank is (0, 2). For "^ip", it is (2, 2).
                    var left = red[..^1];
                    if (left.Length > 0 && word.StartsWith(left, System.StringComparison.OrdinalIgnoreCase)) return (0, left.Length);
                }
                else if (red.StartsWith('^'))
                {
                    var right = red[1..];
                    if (right.Length > 0 && word.EndsWith(right, System.StringComparison.OrdinalIgnoreCase)) return (word.Length - right.Length, right.Length);
                }
                _log.Info($"[PhonicsBlank] ^ 마커 이상 — {word} / '{red}' → 앞 1글자로 처리");
                return (0, 1);
            default:
                // The first occurrence wins. "a" in "banana" gives (1, 1).
                int found = red.Length > 0 ? word.IndexOf(red, System.StringComparison.OrdinalIgnoreCase) : -1;
                if (found < 0)
                {
                    _log.Info($"[PhonicsBlank] 정답 글자를 단어에서 못 찾음 — {word} / '{red}' → 앞 1글자로 처리");
                    return (0, 1);
                }
                return (found, red.Length);
        }
    }

    // ── 소리 ──
    private async Task HintSoundAsync(string word)
    {
        try { await PlayWordSoundAsync(word, _cts.Token); }
        catch (OperationCanceledException) { /* 화면 종료로 중단 — 후속 작업 없음 */ }
    }

    /// <summary>판정 피드백을 잠깐 보여 준 뒤 숨긴다.</summary>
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
            var bytes = await Http.GetByteArrayAsync(url, ct);
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            // OnLoad decodes now so the MemoryStream isn't needed later, and Freeze allows use
            // across threads.
            bitmap.CacheOption = BitmapCacheOption.OnLoad; // 스트림 내용을 바로 읽어 둔다
            bitmap.StreamSource = new System.IO.MemoryStream(bytes);
            bitmap.EndInit();
            bitmap.Freeze();
            return Selmelin.Learning.Phonics.Services.PhonicsPictureTrimmer.Trim(bitmap);
        }
        catch (System.Exception ex)
        {
            // 내려받기 실패 — 단어는 그림 없이 진행한다
            AppLog.Warn($"[PhonicsBlankPartialViewModel] 그림 미리받기 실패 — {url}", ex);
            return null;
        }
    }

    private async Task PlayWordSoundAsync(string word, CancellationToken ct)
    {
        string path = PhonicsMediaPaths.WordSound(word);
        try
        {
            await _audioCache.PreloadAsync(path, ct);
            byte[]? bytes = _audioCache.GetCachedBytes(path);
            if (bytes == null)
            {
                _log.Info($"[PhonicsBlank] 음원 없음 — {path} (건너뜀)");
                return;
            }

            // 재생 완료 대기에 8초 상한을 둔다 — 완료 신호가 오지 않아도 진행한다
            var playback = _audioPlayer.PlayAsync(bytes, ct);
            // The delay shares the token, so cancellation surfaces as OperationCanceledException
            // and is rethrown below.
            if (await Task.WhenAny(playback, Task.Delay(System.TimeSpan.FromSeconds(8), ct)) != playback)
            {
                _log.Info($"[PhonicsBlank] 재생 완료 신호 8초 초과 — 강제 정지 후 진행: {path}");
                _audioPlayer.Stop(); // 음원이 이중 재생되지 않도록 끊고 진행
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation must reach callers so SubmitAsync stops advancing after dispose.
            throw;
        }
        catch (System.Exception ex)
        {
            AppLog.Warn($"[PhonicsBlankPartialViewModel] 재생 실패 — {path}", ex);
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Cancelling stops pending preloads, delays and playback waits before the token source
            // is disposed.
            _cts.Cancel();
            _cts.Dispose();
            _audioPlayer.Stop();
        }
        base.Dispose(disposing);
    }
}
