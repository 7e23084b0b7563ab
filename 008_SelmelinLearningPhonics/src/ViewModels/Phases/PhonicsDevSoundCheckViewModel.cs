using System.Collections.ObjectModel;
using System.Linq;
using Selmelin.Learning.Kit.Audio.Playback;
using Selmelin.Learning.Phonics.Services;
using Selmelin.WPF.Common.Models.Content.Phonics;
using Selmelin.WPF.Common.Services.Database;
using Selmelin.WPF.Common.Services.System;
using Selmelin.WPF.Common.ViewModels.Base;

namespace Selmelin.Learning.Phonics.ViewModels.Phases;

/// <summary>
/// 소리 타이밍 확인 화면 ViewModel(핸드오프_파닉스_개발용도구.md D-3). 교재에 쓰이는 스펠링 단어 전부를
/// 자모로 쪼개 놓고, 단어 [1]이 눌리면 "소리 먼저 측정 → 덩어리마다 번호 · 초를 적고 → 소리와 함께 깜빡임을
/// 재생"합니다 — 측정과 재생이 같은 detector이고, 깜빡임이 도는 값이 확인창에 그대로 적힙니다. [전체 측정]
/// 은 번호 초를 한 번에 피고 이상(덩어리∧낱소리⁄늘임 두 자리⁄단어 자리 못 찾음)한 단어 수를 집계합니다.
/// </summary>
public class PhonicsDevSoundCheckViewModel : BaseViewModel
{
    private readonly ContentDatabaseService _contentDb;
    private readonly IAudioCache _audioCache;
    private readonly IAudioPlayer _audioPlayer;
    private readonly LogService _log;

    private readonly CancellationTokenSource _cts = new();
    private CancellationTokenSource? _playCts;

    /// <summary>왼쪽 단어 목록.</summary>
    public ObservableCollection<DevSoundWordItem> Words { get; } = new();

    /// <summary>상단 헤더(단어 기준 제목 + 개수).</summary>
    private string _headerText = "소리 타이밍 확인 (개발용)";
    public string HeaderText { get => _headerText; set => SetProperty(ref _headerText, value); }

    /// <summary>단어 목록 측정 진행 표시("측정 18 / 224 (이상 3)").</summary>
    private string _progressText = "";
    public string ProgressText { get => _progressText; set => SetProperty(ref _progressText, value); }

    /// <summary>오른쪽 단어(큰 글씨).</summary>
    private string _currentWord = "";
    public string CurrentWord { get => _currentWord; set => SetProperty(ref _currentWord, value); }

    /// <summary>오른쪽 출처(같은 단어가 여러 코스에 있는지 확인용).</summary>
    private string _currentInfo = "왼쪽에서 단어를 누르면 소리와 함께 깜빡임을 확인합니다.";
    public string CurrentInfo { get => _currentInfo; set => SetProperty(ref _currentInfo, value); }

    /// <summary>오른쪽 번호 · 초 한 줄("b 0.63 · a 0.83 · t 1.91 · 늘임 2.11 · 단어 5.70").</summary>
    private string _currentTimesText = "";
    public string CurrentTimesText { get => _currentTimesText; set => SetProperty(ref _currentTimesText, value); }

    /// <summary>오른쪽 그룹 카드 묶음(한 카드 = 자모 하나를 위아래로).</summary>
    private List<DevSoundGroup> _currentGroups = new();
    public List<DevSoundGroup> CurrentGroups { get => _currentGroups; set => SetProperty(ref _currentGroups, value); }

    public RelayCommand ExitCommand { get; }
    public RelayCommand MeasureAllCommand { get; }
    /// <summary>단어를 누르면 "번호 부르기 → 소리+카드 깜빡임" 재생.</summary>
    public RelayCommand<DevSoundWordItem> PlayCommand { get; }

    /// <summary>이 확인 화면을 끝내고 성취화면으로 돌아가기 요청.</summary>
    public Action? OnExitRequested { get; set; }
    /// <summary>새 단어를 틀 때 깜빡임·간격을 처음 색으로 되돌리기(뷰가 처리).</summary>
    public Action? ResetRequested { get; set; }
    /// <summary>자모 하나가 도는 순서(0부터)를 알려 그 카드 하나를 깜빡입니다(뷰가 처리).</summary>
    public Action<int>? BlinkGroupRequested { get; set; }
    /// <summary>늘림 자리(낱소리보다 뒤, 단어 자리보다 앞)에 닿으면 두 번째 줄 간격을 벌림(뷰가 처리).</summary>
    public Action<double>? StretchRequested { get; set; }
    /// <summary>단어 자리에 닿으면 호출 — 윗줄 모든 자모 카드 펄스(뷰가 처리).</summary>
    public Action? WordPulseRequested { get; set; }

    public PhonicsDevSoundCheckViewModel(ContentDatabaseService contentDb, IAudioCache audioCache,
        IAudioPlayer audioPlayer, LogService log)
    {
        _contentDb = contentDb;
        _audioCache = audioCache;
        _audioPlayer = audioPlayer;
        _log = log;

        ExitCommand = new RelayCommand(() => OnExitRequested?.Invoke());
        // The returned task is dropped. MeasureAllAsync catches its own exceptions, so failures
        // only reach ProgressText and the log.
        MeasureAllCommand = new RelayCommand(() => MeasureAllAsync());
        PlayCommand = new RelayCommand<DevSoundWordItem>(item => _ = PlayAsync(item));
    }

    /// <summary>step 발음이 출처 단어의 스펠링 소리인 학습 유형인지 — 교재에 쓰이는 발음은 이 도구가 전부 측정합니다.</summary>
    private static bool UsesSpellingSound(string studyType)
        => studyType.StartsWith("phonicsCompare", StringComparison.OrdinalIgnoreCase)
           || studyType.Length == "phonicsAnimation".Length + 1
               && studyType.StartsWith("phonicsAnimation", StringComparison.OrdinalIgnoreCase)
               && studyType[^1] is >= '1' and <= '6';

    /// <summary>DB에서 교재 단어를 모아 왼쪽 목록을 채웁니다(처음 한 번).</summary>
    public async Task InitializeAsync()
    {
        // Dedup is by sound file name, case-insensitive. When a file appears in several courses,
        // only the first course, unit and step reached keeps it and supplies the Source line.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var course in await _contentDb.GetPhonicsCoursesAsync())
        {
            foreach (var unit in await _contentDb.GetPhonicsUnitsByCourseAsync(course.CourseId))
            {
                foreach (var step in await _contentDb.GetPhonicsStepsByUnitAsync(unit.UnitId))
                {
                    if (!UsesSpellingSound(step.StudyType)) continue;

                    foreach (var data in await _contentDb.GetPhonicsDataByStepAsync(step.StepId))
                    {
                        // A non-blank WordChoice names the sound file directly. Otherwise the name
                        // comes from the word itself.
                        var file = string.IsNullOrWhiteSpace(data.WordChoice)
                            ? PhonicsSoundOnsetDetector.SpellingFileName(data.Word)
                            : data.WordChoice.Trim();
                        // The file name, not the displayed word, is the dedup key. Two words
                        // sharing one file show up once.
                        if (!seen.Add(file)) continue;

                        // 자모 쪼개기는 하이픈 기준이고, 모음 자리는 PhonicsWordSegment로 알아봅니다.
                        var groups = new List<DevSoundGroup>();
                        int pos = 0;
                        // pos is the character offset of each part within the hyphen-free word.
                        // For "sh-i-p", pos is 0, 2, 3. ToneOf gets that offset, not the part
                        // index.
                        foreach (var part in file.Split('-', StringSplitOptions.RemoveEmptyEntries))
                        {
                            groups.Add(new DevSoundGroup
                            {
                                Text = part,
                                IsVowel = PhonicsWordSegment.ToneOf(part, pos) == PhonicsSegmentTone.Vowel
                            });
                            pos += part.Length;
                        }

                        Words.Add(new DevSoundWordItem
                        {
                            Word = data.Word,
                            FileName = file,
                            Source = $"{course.CourseTitle} U{unit.UnitNo} · {step.StudyType.Replace("phonics", "")}",
                            Groups = groups
                        });
                    }
                }
            }
        }

        HeaderText = $"소리 타이밍 확인 (개발용) — 단어 {Words.Count}개";
        _log.Info($"[PhonicsDevSoundCheck] 확인 페이지 열림 — 스펠링 단어 {Words.Count}개");
    }

    /// <summary>
    /// 단어 하나를 재생합니다 — 소리 측정(덩어리),
    /// 발표 순서 해석(MapSpelling: 번호 부르기 → 부른 만큼 자모를 도는 값 → 늘림 → 단어 자리), 재생 동안
    /// 값대로 카드 하나만 도는 깜빡이 신호를 같은 detector로 갖습니다.
    /// </summary>
    private async Task PlayAsync(DevSoundWordItem? item)
    {
        if (item == null) return;

        // Cancelling the previous token stops the earlier PlayAsync's blink loop before the new
        // word starts. The new source is linked to _cts, so Dispose also ends it.
        _playCts?.Cancel();
        _playCts?.Dispose();
        _playCts = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
        var ct = _playCts.Token;

        // Stops any sound still playing, so two files never overlap.
        _audioPlayer.Stop();

        CurrentWord = item.Word;
        CurrentGroups = item.Groups;
        CurrentInfo = $"{item.Source} · {item.FileName}.mp3";
        CurrentTimesText = "측정 중…";
        // Card state is reset before measuring, so blinks from the previous word never remain on
        // the new cards.
        ResetRequested?.Invoke();

        try
        {
            // 소리(캐시에 없으면 받아 두기) + 소리 먼저 → 번호 부르기 · 자모 수 · 늘림 · 단어 자리(단어별 캐시)
            var (file, m) = await EnsureMeasuredAsync(item, ct);
            // EnsureMeasuredAsync has already written Status, including the failure text. When
            // there is no file, that text stays on screen and nothing plays.
            CurrentTimesText = item.Status;
            if (file == null) return;

            int spoken = SpokenCount(item);
            var map = m != null ? PhonicsSoundOnsetDetector.MapSpelling(m, spoken) : null;

            // 늘림: 해석이 없으면 자모 수 × 0.4초, 해석이 있으면 늘림 구간 길이(최소 0.5초).
            double stretchSec = spoken * 0.4;
            IReadOnlyList<double> onsets;
            if (map != null)
            {
                // Onset order is the contract with the callback below. Indexes 0..spoken-1 are
                // letters, index spoken is the stretch, and spoken+1 is the word. This assumes
                // LetterOnsetsSec has exactly spoken entries.
                var list = new List<double>(map.LetterOnsetsSec) { map.StretchStartSec, map.WordStartSec };
                onsets = list;
                stretchSec = Math.Max(0.5, map.StretchEndSec - map.StretchStartSec);
            }
            else
            {
                // Without a map, spoken+2 evenly spaced onsets fill the duration. If there is no
                // measurement at all, the duration is spoken+2 seconds. For 3 letters that is 5
                // onsets over 5 s.
                onsets = PhonicsSoundOnsetDetector.EvenOnsets(m?.DurationSec ?? spoken + 2, spoken + 2);
            }

            await PhonicsSoundOnsetDetector.PlayWithOnsetsAsync(_audioPlayer, file, onsets,
                m?.DurationSec ?? 10, i =>
                {
                    // Any index past spoken fires the word pulse. Extra onsets never blink a card.
                    if (i < spoken) BlinkGroupRequested?.Invoke(i);
                    else if (i == spoken) StretchRequested?.Invoke(stretchSec);
                    else WordPulseRequested?.Invoke();
                }, ct);
        }
        catch (OperationCanceledException)
        {
            // 다른 단어를 누르거나 나갈 때 — 그쪽이 다시 알려줍니다.
        }
        catch (Exception ex)
        {
            AppLog.Warn($"[{nameof(PhonicsDevSoundCheckViewModel)}] 재생 실패 — {item.FileName}", ex);
            CurrentTimesText = $"재생 오류 — {ex.Message}";
        }
    }

    /// <summary>
    /// "전체 측정" — 목록의 모든 단어를 소리·번호 초까지 측정해 카드에 적고(단어별 캐시 채우기), 이상 수를
    /// 진행 표시에 적습니다.
    /// </summary>
    private async Task MeasureAllAsync()
    {
        var ct = _cts.Token;

        try
        {
            int done = 0, warn = 0;
            // Words must not change while this loop runs, or the enumeration throws.
            foreach (var item in Words)
            {
                // Leaving the screen cancels _cts. That stops the loop between words as well as
                // inside a measurement.
                ct.ThrowIfCancellationRequested();
                await EnsureMeasuredAsync(item, ct);
                done++;
                if (item.IsWarn) warn++;
                ProgressText = $"측정 {done} / {Words.Count} (이상 {warn})";
            }

            ProgressText = $"측정 완료 — {Words.Count}개 중 이상 {warn}개";
            _log.Info($"[PhonicsDevSoundCheck] 전체 측정 — {Words.Count}개 중 이상 {warn}개");
        }
        catch (OperationCanceledException)
        {
            // 화면을 나갈 때
        }
        catch (Exception ex)
        {
            ProgressText = $"측정 중단 — {ex.Message}";
            _log.Error("[PhonicsDevSoundCheck] 전체 측정 오류", ex);
        }
    }

    /// <summary>단어의 소리(캐시에 없으면 받아 캐시에 둠)와 번호 초 측정(단어별 캐시, 없으면 계산) +
    /// 상태 표시. 전체 측정과 재생이 함께 씁니다 — 본 적 있는 단어는 소리도 측정도 캐시에서.</summary>
    private async Task<(byte[]? File, PhonicsSoundOnsetDetector.OnsetResult? Onsets)> EnsureMeasuredAsync(
        DevSoundWordItem item, CancellationToken ct)
    {
        var path = PhonicsMediaPaths.SpellingSound(item.FileName);

        // PreloadAsync fills the cache. The bytes are then read from the cache, so a failed load
        // shows up as null rather than an exception.
        await _audioCache.PreloadAsync(path, ct);
        var file = _audioCache.GetCachedBytes(path);
        if (file == null)
        {
            item.Status = "✕ 소리 없음";
            item.IsWarn = true;
            return (null, null);
        }

        // Measurement is cached per item. Status is written only when a measurement is made, so
        // later calls keep the earlier text. A null Detect result leaves Measured null, and the
        // word is measured again next time.
        if (item.Measured == null)
        {
            // Detection runs off the UI thread. The token only prevents it from starting; it does
            // not abort a detection already running.
            var measured = await Task.Run(() => PhonicsSoundOnsetDetector.Detect(file), ct);
            item.Measured = measured;

            int spoken = SpokenCount(item);
            var map = measured != null ? PhonicsSoundOnsetDetector.MapSpelling(measured, spoken) : null;
            if (map == null)
            {
                item.Status = $"✕ 해석 실패 — 덩어리 {measured?.Bursts.Count ?? 0} / 낱소리 {spoken}";
                item.IsWarn = true;
            }
            else
            {
                string letters = string.Join(" · ",
                    map.LetterOnsetsSec.Select((t, i) => $"{item.Groups[i].Text} {t:0.00}"));
                item.Status = $"{letters} · 늘임 {map.StretchStartSec:0.00} · 단어 {map.WordStartSec:0.00}";
                item.IsWarn = false;
            }
        }

        return (file, item.Measured);
    }

    /// <summary>낱소리(번호 부르기) 수 — 자모가 둘 이상이고 마지막이 e이면 그 e는 부르는 번호에서 뺍니다.</summary>
    private static int SpokenCount(DevSoundWordItem item)
    {
        int n = item.Groups.Count;
        // A final silent e is not called out. "m-a-k-e" gives 3. A word that is only "e" still
        // counts 1.
        if (n > 1 && item.Groups[^1].Text.Equals("e", StringComparison.OrdinalIgnoreCase)) n--;
        return n;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Playback is cancelled first, then the shared source, and only then is the player
            // stopped, so no callback fires after the sound ends.
            _playCts?.Cancel();
            _playCts?.Dispose();
            _cts.Cancel();
            _cts.Dispose();
            _audioPlayer.Stop();
        }

        base.Dispose(disposing);
    }
}
