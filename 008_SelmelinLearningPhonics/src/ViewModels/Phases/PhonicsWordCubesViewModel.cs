using Selmelin.Learning.Kit.Audio.Playback;
using Selmelin.WPF.Common.Models.Content.Phonics;
using Selmelin.WPF.Common.Services.Database;
using Selmelin.WPF.Common.Services.System;
using Selmelin.WPF.Common.ViewModels.Base;

namespace Selmelin.Learning.Phonics.ViewModels.Phases;

/// <summary>
/// 파닉스 주사위/단어 학습 스텝 ViewModel:
/// 단어 1개를 낱자/소리 단위로 분해해 주사위로 표시한다.
/// 시작 버튼으로 단어별 자동 진행을 시작한다.
///   화면 재생 순서:
///   1) 보드: 해당 단어의 주사위 구성 표시
///   2) 잠시 텀 후 가려진 주사위 굴림(phonicsRotation5a는 동시, 그 외 순차)
///   3) 발음 검증 스텝(*test)만 읽기 안내문 노출
///   4) 단어 음원 1회 재생 후 다음 단어로 진행
/// </summary>
public class PhonicsWordCubesViewModel : BaseViewModel
{
    private const int PauseBeforeRollMs = 500;    // 주사위(보드) 출현 → 주사위 굴림 시작
    private const int PauseAfterRollMs = 300;     // 굴림 완료 → 안내문/단어 음원
    private const int PauseAfterSoundMs = 800;    // 단어 음원 직후
    private const int PauseBetweenWordsMs = 500;  // 단어 간격
    private const int ReadInstructionMs = 3000;   // 발음 검증 스텝의 읽기 안내문 노출 시간

    private readonly ContentDatabaseService _contentDb;
    private readonly IAudioCache _audioCache;
    private readonly IAudioPlayer _audioPlayer;
    private readonly LogService _log;
    private readonly CancellationTokenSource _cts = new();
    private List<PhonicsData> _words = [];
    private bool _viewReady;
    private string _baseType = "";   // StudyType에서 "test" 접미사를 뗀 값
    private bool _isTest;
    private bool _simultaneous;

    public Action? OnCompleted { get; set; }
    public Action? OnExitRequested { get; set; }
    /// <summary>단어별 보드 주사위 구성 적용 — 뷰 code-behind가 주사위 컨트롤을 채운다.</summary>
    public Func<IReadOnlyList<PhonicsCubeSpec>, Task>? SetWordCubesAsync { get; set; }
    /// <summary>주사위 굴림 — 지정 인덱스의 주사위를 굴린다(true: 동시 굴림).</summary>
    public Func<IReadOnlyList<int>, bool, Task>? RollCubesAsync { get; set; }
    public RelayCommand ExitCommand { get; }
    public RelayCommand StartCommand { get; }

    public string Direction { get => field; set => SetProperty(ref field, value); } = "";
    public string ProgressText { get => field; set => SetProperty(ref field, value); } = "";
    public int ProgressNo { get => field; set => SetProperty(ref field, value); }
    public int ProgressTotal { get => field; set => SetProperty(ref field, value); }
    /// <summary>보드 상단 진행 카운터("단어 N / 전체").</summary>
    public string CounterText { get => field; set => SetProperty(ref field, value); } = "";
    /// <summary>true: 시작 전(시작 버튼 표시) — 자동 진행 시작 시 false. 중복 실행 가드.</summary>
    public bool IsStartVisible { get => field; set => SetProperty(ref field, value); } = true;
    /// <summary>발음 검증 스텝에서 주사위 굴림 후 읽기 안내문 노출.</summary>
    public bool IsReadingVisible { get => field; set => SetProperty(ref field, value); }

    public PhonicsWordCubesViewModel(ContentDatabaseService contentDb, IAudioCache audioCache,
        IAudioPlayer audioPlayer, LogService log)
    {
        _contentDb = contentDb;
        _audioCache = audioCache;
        _audioPlayer = audioPlayer;
        _log = log;
        ExitCommand = new RelayCommand(() => OnExitRequested?.Invoke());
        // The returned task is discarded; RunAutoPlayAsync catches its own exceptions and logs
        // them, so none surface through the command.
        StartCommand = new RelayCommand(() => RunAutoPlayAsync());
    }

    public async Task SetStepAsync(PhonicsStep step, int stepNo, int totalSteps)
    {
        _isTest = step.StudyType.EndsWith("test");
        // StudyType ending in "test" loses exactly those four characters, e.g.
        // "phonicsRotation4test" becomes "phonicsRotation4"; every later rule compares against
        // this base value, so test and non-test steps share the same reveal and roll behaviour.
        _baseType = _isTest ? step.StudyType[..^4] : step.StudyType;
        _simultaneous = _baseType == "phonicsRotation5a";
        Direction = string.IsNullOrWhiteSpace(step.Direction)
            ? (_isTest ? "단어를 읽은 후 발음을 확인하세요." : "단어를 듣고 따라하세요.")
            : step.Direction;
        ProgressText = $"{stepNo} / {totalSteps}";
        ProgressNo = stepNo;
        ProgressTotal = totalSteps;

        var words = await _contentDb.GetPhonicsDataByStepAsync(step.StepId);
        // 단어 순서를 매 회 무작위로 섞는다
        _words = [.. words.OrderBy(_ => Random.Shared.Next())];
        CounterText = $"단어 0 / {_words.Count}";

        // 단어 음원을 미리 캐시 — 재생 시 지연을 최소화
        var ct = _cts.Token;
        var preloadWords = _words.Select(w => w.Word).ToList();
        // Preloading runs in the background and is not awaited; PlayWordSoundAsync preloads the
        // same path again, so playback does not depend on this loop having finished.
        _ = Task.Run(async () =>
        {
            foreach (var w in preloadWords)
            {
                // The token is checked before each word so disposal stops preloading between
                // files.
                if (ct.IsCancellationRequested) return;
                await _audioCache.PreloadAsync(PhonicsMediaPaths.WordSound(w), ct);
            }
        }, ct);
    }

    /// <summary>뷰 로딩 완료 후 호출 — 자동 실행은 StartCommand가 담당.</summary>
    public void OnViewLoaded()
    {
        if (_viewReady)
            return;
        // The guard is set before the empty check, so OnCompleted fires at most once from here
        // even if the view loads again.
        _viewReady = true;   // 재호출 시 보드를 다시 첫 단어로 리셋하지 않도록 가드
        // A step with no words completes immediately, because the Start loop would have nothing to
        // play.
        if (_words.Count == 0)
        {
            OnCompleted?.Invoke();
            return;
        }

        // 보드에 먼저 첫 단어 구성 표시
        _ = SetWordCubesAsync?.Invoke(BuildSpecs(0));
    }

    /// <summary>"시작" 버튼 — 단어 순차 자동 재생(주사위 굴림 → 단어 음원 1회).</summary>
    private async Task RunAutoPlayAsync()
    {
        // IsStartVisible doubles as the re-entry guard: a second Start press while playback runs
        // returns here instead of starting a parallel loop.
        if (!IsStartVisible)
            return;

        IsStartVisible = false;
        var ct = _cts.Token;
        try
        {
            for (var i = 0; i < _words.Count; i++)
            {
                ct.ThrowIfCancellationRequested();

                // 1) 보드에 단어 주사위 구성 표시
                var specs = BuildSpecs(i);
                if (SetWordCubesAsync is not null)
                    await SetWordCubesAsync(specs);
                CounterText = $"단어 {i + 1} / {_words.Count}";

                // 2) 보드 로딩 후 텀 → 가려진 칸만 굴림(phonicsRotation5a는 동시) — 이미 보이는 칸은 굴리지 않는다
                await Task.Delay(PauseBeforeRollMs, ct);
                var toRoll = new List<int>();
                for (var ci = 0; ci < specs.Count; ci++)
                    if (!specs[ci].IsRevealed) toRoll.Add(ci);
                // Already revealed cubes are left out, and when every cube is revealed the roll
                // call is skipped but the pauses still run.
                if (toRoll.Count > 0 && RollCubesAsync is not null)
                    await RollCubesAsync(toRoll, _simultaneous);
                await Task.Delay(PauseAfterRollMs, ct);

                // 2') 발음 검증 스텝(*test)만: 굴림 후 읽기 안내문 노출
                if (_isTest)
                {
                    IsReadingVisible = true;
                    // The finally hides the prompt even when cancellation interrupts the delay, so
                    // it never stays on screen after leaving.
                    try { await Task.Delay(ReadInstructionMs, ct); }
                    finally { IsReadingVisible = false; }
                }

                // 3) 단어 음원 1회 재생
                await PlayWordSoundAsync(_words[i].Word, ct);
                await Task.Delay(PauseAfterSoundMs, ct);
                // No gap follows the last word, so completion fires right after the post-sound
                // pause.
                if (i < _words.Count - 1)
                    await Task.Delay(PauseBetweenWordsMs, ct);
            }

            _log.Info($"[PhonicsWordCubes] 스텝 완료 — {_baseType}{(_isTest ? "test" : "")}, 단어 {_words.Count}개");
            OnCompleted?.Invoke();
        }
        catch (OperationCanceledException) { /* 학습 화면 이탈 */ }
        catch (Exception ex) { _log.Error("[PhonicsWordCubes] 자동 진행 오류", ex); }
    }

    /// <summary>단어 하나를 낱자/소리 단위 주사위 spec들로 구성한다.</summary>
    private List<PhonicsCubeSpec> BuildSpecs(int wordIndex)
    {
        var letters = SplitLetters(_words[wordIndex].Word);
        // 가려진 면 표시 — phonicsRotation5a는 첫 단어만 물음표, 이후는 빈 면
        var question = _baseType == "phonicsRotation5a" && wordIndex > 0 ? "" : "?";
        var specs = new List<PhonicsCubeSpec>(letters.Count);
        for (var i = 0; i < letters.Count; i++)
        {
            var revealed = IsRevealed(i, letters[i], letters.Count);
            specs.Add(new PhonicsCubeSpec
            {
                Letter = letters[i],
                FrontText = revealed ? letters[i] : question,
                IsVowel = IsVowel(letters[i]),
                IsRevealed = revealed
            });
        }
        return specs;
    }

    /// <summary>노출 규칙: rotation3=두 번째 낱자 노출, rotation4=두 번째 낱자가 모음이면 노출 + 끝 e 노출, 그 외=전부 가려짐.</summary>
    private bool IsRevealed(int index, string letter, int total) => _baseType switch
    {
        "phonicsRotation3" => index == 1,
        "phonicsRotation4" => (index == 1 && IsVowel(letter))
                              || (index == total - 1 && letter.Equals("e", StringComparison.OrdinalIgnoreCase)),
        _ => false
    };

    /// <summary>qu/ck는 한 낱자로 묶고 나머지는 글자 단위로 분해한다.</summary>
    public static List<string> SplitLetters(string word)
    {
        var parts = new List<string>();
        int i = 0;
        while (i < word.Length)
        {
            // The bound check keeps Substring(i, 2) inside the word on the last character; an
            // empty word yields an empty list.
            if (i < word.Length - 1)
            {
                // The pair is lower-cased for the comparison and the lower-cased pair is what gets
                // stored, so "Qu" becomes the cube "qu" while single letters keep their case.
                // Example: "Quick" splits into "qu", "i", "ck".
                var two = word.Substring(i, 2).ToLowerInvariant();
                if (two == "qu" || two == "ck")
                {
                    parts.Add(two);
                    i += 2;
                    continue;
                }
            }
            parts.Add(word[i].ToString());
            i += 1;
        }
        return parts;
    }

    /// <summary>
    /// Only the first character is tested, so the combined cube "qu" does not count as a vowel; an
    /// empty string returns false instead of throwing.
    /// </summary>
    public static bool IsVowel(string letter) => letter.Length > 0 && "aeiou".Contains(char.ToLowerInvariant(letter[0]));

    // ── 단어 음원 재생 ────────────────────────────────────────────

    private async Task PlayWordSoundAsync(string word, CancellationToken ct)
    {
        var path = PhonicsMediaPaths.WordSound(word);
        try
        {
            await _audioCache.PreloadAsync(path, ct);
            var bytes = _audioCache.GetCachedBytes(path);
            if (bytes is null)
            {
                _log.Info($"[PhonicsWordCubes] 음원 없음 — {path} (건너뜀)");
                return;
            }

            // 재생 완료 신호가 늦을 수 있어 안전 타임아웃(8s) 부여
            var playTask = _audioPlayer.PlayAsync(bytes, ct);
            // The 8-second delay shares the token, so cancelling ends the wait at once instead of
            // holding disposal up.
            var done = await Task.WhenAny(playTask, Task.Delay(TimeSpan.FromSeconds(8), ct));
            if (done != playTask)
            {
                _log.Info($"[PhonicsWordCubes] 재생 완료 신호 8초 초과 — 강제 정지 후 진행: {path}");
                // The timed-out play task is not awaited further; Stop ends the sound so it cannot
                // overlap the next word.
                _audioPlayer.Stop(); // 진행 중인 소리를 강제 종료해 다음 단어와의 중첩을 방지
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so the outer loop ends; any other failure only skips this
            // word's sound.
            throw;
        }
        catch (Exception ex)
        {
            AppLog.Warn($"[PhonicsWordCubesViewModel] 재생 실패 — {path}", ex);
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Cancelling before Dispose lets the running loop and preload task see the token
            // before the source is released.
            _cts.Cancel();
            _cts.Dispose();
            _audioPlayer.Stop();
        }
        base.Dispose(disposing);
    }
}

    /// <summary>단어 카드. Segments가 비어 있으면 Word를 단색으로 표시하고, 색분할 시 Segments를 사용한다.</summary>
    public class PhonicsWordCard : BaseViewModel
    {
        public int Number { get; set; }
        public string Word { get; set; } = "";
        /// <summary>단어의 낱자 단위 색분할 — 비어 있으면 Word를 단색으로 표시한다</summary>
        public List<PhonicsWordSegment> Segments { get; set; } = [];
        public int ColorIndex { get; set; }
        public bool IsDone { get => field; set => SetProperty(ref field, value); }
        public bool IsPlaying { get => field; set => SetProperty(ref field, value); }
    }

    /// <summary>보드 화살표</summary>
    public class PhonicsBoardArrow
    {
        public string Glyph { get; set; } = "→";
    }

    /// <summary>보드의 단어 줄</summary>
    public class PhonicsBoardRow
    {
        public List<object> Cells { get; set; } = [];
        public bool IsReversed { get; set; }
        /// <summary>true: 이 줄 끝에 줄바꿈 연결 화살표 표시</summary>
        public bool ShowConnector { get; set; }
        /// <summary>true: 연결 화살표를 줄의 오른쪽 끝에 표시</summary>
        public bool ConnectorAtRight { get; set; }
    }
