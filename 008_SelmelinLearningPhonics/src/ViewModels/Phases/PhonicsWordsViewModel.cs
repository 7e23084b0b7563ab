/*
 * Runs a word board for one phonics step. SetStepAsync loads the step's words and turns each into
 * a numbered, colored card whose text is split into plain and emphasized segments. It lays the
 * cards out in rows of five that snake left-to-right, then right-to-left, with arrows between
 * cards, and starts preloading each word's audio in the background. Each card click plays that
 * word's sound and marks the card done. After every card is done and a short pause passes,
 * OnCompleted is raised. One cancellation source, cancelled only in Dispose, stops the preload,
 * any playback wait and that pause.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Selmelin.Learning.Kit.Audio.Playback;
using Selmelin.WPF.Common.Models.Content.Phonics;
using Selmelin.WPF.Common.Services.Database;
using Selmelin.WPF.Common.Services.System;
using Selmelin.WPF.Common.ViewModels.Base;

namespace Selmelin.Learning.Phonics.ViewModels.Phases;

/// <summary>
/// 단어 따라 읽기 페이즈 VM — 1페이지 보드 타입.
/// </summary>
public class PhonicsWordsViewModel : BaseViewModel
{
    /// <summary>
    /// Raised from two places: OnViewLoaded when the step has no cards, and OnCardClickedAsync
    /// after the last card is done and the pause has passed.
    /// </summary>
    public Action? OnCompleted { get; set; }
    public Action? OnExitRequested { get; set; }
    public RelayCommand ExitCommand { get; }
    public RelayCommand<PhonicsWordCard> CardClickCommand { get; }

    private readonly ContentDatabaseService _contentDb;
    private readonly IAudioCache            _audioCache;
    private readonly IAudioPlayer           _audioPlayer;
    private readonly LogService             _log;

    /// <summary>
    /// Created once for the view model's lifetime and never replaced, so tokens taken in different
    /// steps all cancel together when Dispose runs.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();

    /// <summary>
    /// Counts distinct cards marked done in the current step and is reset by SetStepAsync. While
    /// _isPlaying is set, further clicks are dropped, not queued.
    /// </summary>
    private int    _doneCount;
    private bool   _isPlaying;

    /// <summary>
    /// Cards per board row; it is also the divisor in the row-count calculation in SetStepAsync.
    /// </summary>
    private const int Columns = 5;
    private const int PauseAfterAllMs = 800;

    private string _direction = "";
    public string Direction { get => _direction; set => SetProperty(ref _direction, value); }

    private string _progressText = "";
    public string ProgressText { get => _progressText; set => SetProperty(ref _progressText, value); } // 예: "1 / 2"

    /// <summary>원형 진행률(현재/총 스텝).</summary>
    private int _progressNo;
    public int ProgressNo { get => _progressNo; set => SetProperty(ref _progressNo, value); }

    private int _progressTotal;
    public int ProgressTotal { get => _progressTotal; set => SetProperty(ref _progressTotal, value); }

    private string _counterText = "";
    public string CounterText { get => _counterText; set => SetProperty(ref _counterText, value); } // 예: "3 / 7"

    private List<PhonicsWordCard> _cards = new();
    public List<PhonicsWordCard> Cards
    {
        get => _cards;
        set => SetProperty(ref _cards, value);
    }

    private List<PhonicsBoardRow> _rows = new();
    /// <summary>
    /// 1페이지 보드에 들어갈 줄 목록 — ㄹ자형 가로 줄, 마지막 줄을 뺀 각 줄 끝에 내림 화살표.
    /// </summary>
    public List<PhonicsBoardRow> Rows
    {
        get => _rows;
        set => SetProperty(ref _rows, value);
    }

    public PhonicsWordsViewModel(
        ContentDatabaseService contentDb,
        IAudioCache            audioCache,
        IAudioPlayer           audioPlayer,
        LogService             log)
    {
        _contentDb   = contentDb;
        _audioCache  = audioCache;
        _audioPlayer = audioPlayer;
        _log         = log;

        ExitCommand      = new RelayCommand(() => OnExitRequested?.Invoke());
        // The task is discarded, so OnCardClickedAsync catches its own exceptions.
        CardClickCommand = new RelayCommand<PhonicsWordCard>(card => _ = OnCardClickedAsync(card));
    }

    public async Task SetStepAsync(PhonicsStep step, int stepNo, int totalSteps)
    {
        Direction    = string.IsNullOrWhiteSpace(step.Direction) ? "단어를 클릭하고 발음을 따라하세요." : step.Direction;
        ProgressText = $"{stepNo} / {totalSteps}";
        ProgressNo    = stepNo;
        ProgressTotal = totalSteps;

        // The order of the returned rows fixes each card's Number and its place on the board.
        var rows      = await _contentDb.GetPhonicsDataByStepAsync(step.StepId);

        // phonicsWords2 유형 — 카드 색은 1~11번과 12번~끝 두 가지
        bool isScene1 = step.StudyType == "phonicsWords2";

        var book = await _contentDb.GetPhonicsUnitAsync(step.UnitId);
        // If the unit is not found, course and unit become 0, and words without a highlight then
        // stay as one plain segment.
        int courseId = (int)(book?.CourseId ?? 0);
        int unitNo   = book?.UnitNo ?? 0;

        var cards = new List<PhonicsWordCard>(rows.Count);
        for (int i = 0; i < rows.Count; i++)
        {
            // For phonicsWords2, cards 1–11 use color 0 and later cards use color 1. Otherwise the
            // color changes every five cards and cycles through four colors: indices 0–4 give 0,
            // 5–9 give 1, 15–19 give 3, and 20–24 wrap back to 0.
            cards.Add(new PhonicsWordCard
            {
                Number     = i + 1,
                Word       = rows[i].Word,
                Segments   = BuildSegments(rows[i].Word, rows[i].WordRed, courseId, unitNo),
                ColorIndex = isScene1 ? (i >= 11 ? 1 : 0)   // 1~11번 / 12번~끝
                                      : (i / 5) % 4
            });
        }
        Cards = cards;

        // Ceiling division, so a partly filled last row still counts: 12 cards give (12+4)/5 = 3
        // rows of 5, 5 and 2.
        int rowCount = (cards.Count + Columns - 1) / Columns;
        var gridRows = new List<PhonicsBoardRow>(rowCount);
        for (int r = 0; r < rowCount; r++)
        {
            // The row is reversed after slicing, so card numbers keep rising along the snake. Row
            // 1 with cards 6–10 is stored as 10…6, and read right-to-left it runs 6 to 10.
            var rowCards  = cards.Skip(r * Columns).Take(Columns).ToList();
            bool reversed = r % 2 == 1;                      // ㄹ자형: 짝수 줄 좌→우, 홀수 줄 우→좌
            if (reversed) rowCards.Reverse();

            // 카드 사이 방향 화살표
            var cells = new List<object>();
            // Arrows go only between cards, so a row of n cards has 2n−1 cells, and the mixed
            // object list holds both cards and arrows.
            for (int i = 0; i < rowCards.Count; i++)
            {
                if (i > 0) cells.Add(new PhonicsBoardArrow { Glyph = reversed ? "←" : "→" });
                cells.Add(rowCards[i]);
            }
            gridRows.Add(new PhonicsBoardRow
            {
                Cells           = cells,
                IsReversed      = reversed,
                ShowConnector   = r < rowCount - 1,          // 마지막 줄에는 내림 화살표 없음
                ConnectorAtRight= !reversed                  // 짝수 줄은 오른쪽 끝, 홀수 줄은 왼쪽 끝에서 내림
            });
        }
        Rows = gridRows;

        // The counter starts from zero for every step, even though the cancellation source carries
        // over.
        _doneCount     = 0;
        CounterText    = $"0 / {cards.Count}";
        var ct         = _cts.Token;
        // The words are copied into a list first, so the background loop is unaffected if Cards is
        // replaced later.
        var preloadWords = cards.Select(c => c.Word).ToList();
        // A fire-and-forget preload that checks for cancellation between words. Clicks do not wait
        // for it, because PlayWordSoundAsync preloads its own path.
        _ = Task.Run(async () =>
        {
            foreach (var w in preloadWords)
            {
                if (ct.IsCancellationRequested) break;
                await _audioCache.PreloadAsync(PhonicsMediaPaths.WordSound(w), ct);
            }
        }, ct);
    }

    public void OnViewLoaded()
    {
        // Call this after SetStepAsync: a step with no word rows ends at once, because no click
        // can ever complete it.
        if (Cards.Count == 0)
            OnCompleted?.Invoke();
    }

    // ── 카드 클릭 → 단어 발음 1회 (오디오 끝날 때까지 대기, 재생 중 클릭 무시) ─
    private async Task OnCardClickedAsync(PhonicsWordCard? card)
    {
        // A null card or a click during playback returns at once and leaves the counter unchanged.
        if (card == null || _isPlaying) return;
        _isPlaying = true;
        var ct = _cts.Token;

        try
        {
            _log.Info($"[PhonicsWords] 카드 클릭 — {card.Word} (완료 {_doneCount}/{Cards.Count})");

            card.IsPlaying = true;
            // Playback errors other than cancellation are logged inside PlayWordSoundAsync and not
            // rethrown, so a card whose sound is missing is still marked done.
            await PlayWordSoundAsync(card.Word, ct);
            card.IsPlaying = false;

            // Clicking a card that is already done replays its sound without counting it again.
            if (!card.IsDone)
            {
                card.IsDone  = true;
                _doneCount++;
                CounterText  = $"{_doneCount} / {Cards.Count}";

                if (_doneCount >= Cards.Count)
                {
                    _log.Info("[PhonicsWords] 보드 완료 — 다음 스텝으로");
                    // If Dispose cancels the token during this pause, the resulting
                    // OperationCanceledException is caught below and OnCompleted is not raised.
                    await Task.Delay(PauseAfterAllMs, ct);
                    OnCompleted?.Invoke();
                }
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            _log.Error("[PhonicsWords] 카드 진행 오류", ex);
        }
        finally
        {
            // Reset on every path, including cancellation and errors, so the board always accepts
            // clicks again.
            _isPlaying     = false;
            card.IsPlaying = false;
        }
    }

    // ── DB 강조 컬럼으로 구역 나누기 ────────────────────────────────────
    // "sat", word_red="at" → [Base:"s", Emp:"at"]
    // "class", word_red="cla" → [Emp:"cla", Base:"ss"]
    // 일치 없음 → 전체 Base

    /// <summary>
    /// 강조 글씨(WordRed)가 있으면 단어 안의 그 글씨를 강조 칸으로 나누고,
    /// 없으면 과정/단원 규칙으로 칸을 나눈다.
    /// </summary>
    private static List<PhonicsWordSegment> BuildSegments(
        string word, string? red, int courseId, int unitNo)
    {
        var result = new List<PhonicsWordSegment>();
        if (string.IsNullOrWhiteSpace(red))
            return BuildRuleSegments(word, courseId, unitNo);

        // Matching ignores case, but segment text is cut from the word, so the word's own casing
        // is kept. Every non-overlapping occurrence is emphasized: "banana" with "an" gives "b",
        // "an", "an", "a".
        var hit = red.Trim();
        int cursor = 0;
        while (cursor < word.Length)
        {
            int idx = word.IndexOf(hit, cursor, StringComparison.OrdinalIgnoreCase);

            if (idx < 0)
            {
                // 나머지 전체 — Base
                result.Add(new PhonicsWordSegment { Text = word[cursor..] });
                break;
            }

            if (idx > cursor)
                result.Add(new PhonicsWordSegment { Text = word[cursor..idx] });

            result.Add(new PhonicsWordSegment
            {
                Text = word.Substring(idx, hit.Length),
                Tone = PhonicsWordSegment.ToneOf(hit, idx)
            });

            // The cursor jumps past the match, so the loop always moves forward. An empty word
            // skips the loop and returns an empty list.
            cursor = idx + hit.Length;
        }

        return result;
    }

    /// <summary>
    /// 규칙 자동 분리.
    /// 과정 5: 단원별 블렌드/이중자음 덩어리를 찾아 강조 칸으로 뽑는다.
    /// 과정 2~4: 모음을 한 칸씩 강조한다.
    /// </summary>
    private static List<PhonicsWordSegment> BuildRuleSegments(string word, int courseId, int unitNo)
    {
        // 과정 5 — 단원별 블렌드/이중자음
        if (courseId == 5)
        {
            // If the chunk is not found, or the unit has no entry in the table, the whole word
            // becomes one plain segment.
            var chunk = FindBook5Chunk(word, unitNo);
            if (chunk == null)
                return new List<PhonicsWordSegment> { new PhonicsWordSegment { Text = word } };

            // The chunk is a slice of this word, so the search finds it and idx is never −1.
            int idx = word.IndexOf(chunk, StringComparison.OrdinalIgnoreCase);
            var segs = new List<PhonicsWordSegment>();
            if (idx > 0)
                segs.Add(new PhonicsWordSegment { Text = word[..idx] });
            segs.Add(new PhonicsWordSegment
            {
                Text = word.Substring(idx, chunk.Length),
                Tone = ToneOfEmphasis(chunk, idx)
            });
            if (idx + chunk.Length < word.Length)
                segs.Add(new PhonicsWordSegment { Text = word[(idx + chunk.Length)..] });
            return segs;
        }

        // 과정 2~4 — 모음 매칭
        if (courseId is 2 or 3 or 4)
            return BuildVowelSegments(word);

        // 그 외 과정 — 전체 한 칸
        return new List<PhonicsWordSegment> { new PhonicsWordSegment { Text = word } };
    }

    /// <summary>모음 a e i o u 와 첫 글자가 아닌 y 를 한 칸씩 강조, qu 의 u 는 자음 쪽에 붙인다.</summary>
    private static List<PhonicsWordSegment> BuildVowelSegments(string word)
    {
        // "queen" gives "qu", "e", "e", "n"; "happy" gives "h", "a", "pp", "y"; a leading y, as in
        // "yes", stays plain.
        var segments = new List<PhonicsWordSegment>();
        var plain    = new StringBuilder();

        // Collects runs of non-vowels into a single plain segment; it is called before each vowel
        // and once at the end.
        void FlushPlain()
        {
            if (plain.Length == 0) return;
            segments.Add(new PhonicsWordSegment { Text = plain.ToString() });
            plain.Clear();
        }

        for (int i = 0; i < word.Length; i++)
        {
            char c     = word[i];
            char lower = char.ToLowerInvariant(c);
            // A u directly after q, in either case, is kept with the consonants.
            bool isQu  = lower == 'u' && i > 0 && char.ToLowerInvariant(word[i - 1]) == 'q';

            if (isQu)
            {
                // qu 의 u 는 모음으로 보지 않음
                plain.Append(c);
                continue;
            }

            bool isVowel = "aeiou".Contains(lower) || (lower == 'y' && i > 0);
            if (isVowel)
            {
                FlushPlain();
                segments.Add(new PhonicsWordSegment { Text = c.ToString(), Tone = PhonicsSegmentTone.Vowel });
            }
            else
            {
                plain.Append(c);
            }
        }

        FlushPlain();
        return segments;
    }

    /// <summary>
    /// Flattens the groups and keeps their order, and FindBook5Chunk checks chunks in that order.
    /// </summary>
    private static string[] Concat(params string[][] groups)
        => groups.SelectMany(g => g).ToArray();

    private static readonly string[] LBlends   = { "bl", "cl", "fl", "gl", "pl", "sl" };
    private static readonly string[] SBlends   = { "sc", "sk", "sp", "sm", "sn", "st", "sw" };
    private static readonly string[] EndBlends = { "mp", "nk", "ft", "ld", "nd", "lt" };
    private static readonly string[] Digraphs  = { "sh", "ch", "th", "ng", "wh", "ck", "mb", "kn" };

    /// <summary>
    /// 과정 5 단원 번호별로 찾을 블렌드/이중자음 목록.
    /// </summary>
    private static readonly Dictionary<int, string[]> Book5UnitChunks = new()
    {
        [1]  = LBlends, [2]  = LBlends,
        [3]  = SBlends, [4]  = SBlends,
        [5]  = EndBlends, [6] = EndBlends,
        [7]  = Concat(LBlends, SBlends, EndBlends),
        [8]  = Concat(LBlends, SBlends, EndBlends),
        [9]  = new[] { "sh" },
        [10] = new[] { "ch" },
        [11] = new[] { "th" },
        [12] = new[] { "ng" },
        [13] = new[] { "wh", "ck", "mb", "kn" },
        [14] = Digraphs, [15] = Digraphs,
        [16] = Concat(LBlends, SBlends, EndBlends, Digraphs),
        [17] = Concat(LBlends, SBlends, EndBlends, Digraphs),
        [18] = Concat(LBlends, SBlends, EndBlends, Digraphs),
        [19] = Concat(LBlends, SBlends, EndBlends, Digraphs),
        [20] = Concat(LBlends, SBlends, EndBlends, Digraphs)
    };

    /// <summary>강조 덩어리에서 톤을 고르는 규칙 — 두 글자 이상이면 끝의 e 는 빼고 판단.</summary>
    private static PhonicsSegmentTone ToneOfEmphasis(string red, int indexInWord)
        => PhonicsWordSegment.ToneOf(
            red.Length > 1 && red.EndsWith("e", StringComparison.OrdinalIgnoreCase) ? red[..^1] : red,
            indexInWord);

    /// <summary>
    /// 단원 목록에서 단어에 나오는 블렌드/이중자음을 골라낸다.
    /// th 단원에서 the 로 끝나면 끝의 the, 아니면 단어 시작 일치 우선, 그다음 가장 앞에 나오는 것.
    /// </summary>
    private static string? FindBook5Chunk(string word, int unitNo)
    {
        if (!Book5UnitChunks.TryGetValue(unitNo, out var chunks)) return null;

        // In any unit whose list includes "th", a word ending in "the" gets its last three letters
        // as the chunk: "bathe" gives "the".
        if (chunks.Contains("th") && word.EndsWith("the", StringComparison.OrdinalIgnoreCase))
            return word[^3..];

        // A chunk at the start of the word wins over any later one: in a unit using the full
        // combined list, "shrimp" gives "sh" rather than "mp".
        foreach (var chunk in chunks)
        {
            if (word.StartsWith(chunk, StringComparison.OrdinalIgnoreCase))
                return word[..chunk.Length];
        }

        // Otherwise the earliest occurrence wins, and because the comparison is strict, ties keep
        // the chunk listed first: in unit 13, "duck" gives "ck". If nothing matches, null is
        // returned.
        int bestIdx = -1;
        string? best = null;
        foreach (var chunk in chunks)
        {
            int idx = word.IndexOf(chunk, StringComparison.OrdinalIgnoreCase);
            if (idx >= 0 && (bestIdx < 0 || idx < bestIdx))
            {
                bestIdx = idx;
                best    = word.Substring(idx, chunk.Length);
            }
        }
        return best;
    }

    /// <summary>
    /// 단어 음원 재생. 파일이 없으면 조용히 건너뜀.
    /// </summary>
    private async Task PlayWordSoundAsync(string word, CancellationToken ct)
    {
        string path = PhonicsMediaPaths.WordSound(word);
        try
        {
            // Loaded first so the cached bytes can be read; a null result counts as a missing
            // sound and is skipped without an error.
            await _audioCache.PreloadAsync(path, ct);

            var bytes = _audioCache.GetCachedBytes(path);
            if (bytes == null)
            {
                _log.Info($"[PhonicsWords] 음원 없음 — {path} (건너뜀)");
                return;
            }

            // 오디오 끝날 때까지 대기 (타임아웃 안전망 8초)
            var playTask = _audioPlayer.PlayAsync(bytes, ct);
            // Waits for playback or 8 seconds, whichever comes first; on timeout it stops the
            // player and returns as if the sound had finished.
            if (await Task.WhenAny(playTask, Task.Delay(TimeSpan.FromSeconds(8), ct)) != playTask)
            {
                _log.Info($"[PhonicsWords] 재생 완료 신호 8초 초과 — 강제 정지 후 진행: {path}");
                _audioPlayer.Stop();
            }
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            AppLog.Warn($"[PhonicsWordsViewModel] 재생 실패 — {path}", ex);
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Cancelling first ends the preload loop, the playback wait and the completion pause
            // before the source is disposed and the player stopped.
            _cts.Cancel();
            _cts.Dispose();
            _audioPlayer.Stop();
        }
        base.Dispose(disposing);
    }
}
