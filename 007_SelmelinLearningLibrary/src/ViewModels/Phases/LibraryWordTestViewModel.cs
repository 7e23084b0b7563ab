using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Selmelin.Learning.Kit.Audio.Playback;
using Selmelin.Shared.Scoring;
using Selmelin.WPF.Common.Models.Content.Library;
using Selmelin.WPF.Common.Services.System;
using Selmelin.WPF.Common.ViewModels.Base;

namespace Selmelin.Learning.Library.ViewModels.Phases;

/// <summary>
/// 단어 시험(4지선다) — 들음·봄 → 뜻 누르기 → 채점 → 끝.
/// <para>하는 일: 시험 문항을 <see cref="LibraryWordQuestion"/>으로 보관하고, 선택지를 누르면 → 정오를 표시하고 → 효과음을 내고 → 잠깐 보여 준 다음 다음 문
/// 제로 넘어간다. 끝에는 맞힌 수로 점수를 매기고, 틀린 단어(보충용)를 담는다. 점수는 <see cref="ScorePercent"/>로 계산한다.</para>
/// <para>문항이 시작될 때 그 단어를 <b>한 번</b> 발음한다. 정답/오답은 효과음과 판정 문구("맞았어요!" / "아쉬워요 — 정답은 …")로 알린다.</para>
/// </summary>
public sealed class LibraryWordTestViewModel : BaseViewModel
{
    /// <summary>선택지 개수(지선다).</summary>
    public const int ChoiceCount = 4;

    /// <summary>정답을 보여 주는 시간(ms).</summary>
    internal const int RightShowMs = 500;
    /// <summary>틀린 답을 고른 뒤 — 정답·오답을 보여 주는 시간(ms).</summary>
    internal const int AnswerShowMs = 1500;

    /// <summary>답을 기다리는 중.</summary>
    public const string KindAsk = "Ask";
    /// <summary>맞게 고름.</summary>
    public const string KindRight = "Right";
    /// <summary>틀리게 고름.</summary>
    public const string KindWrong = "Wrong";

    /// <summary>점수 원호 전체 길이.</summary>
    private const double RingFull = 54.03539364174444;

    private readonly Func<LibraryWord, CancellationToken, Task> _playWord;
    private readonly ISoundEffectPlayer _sounds;
    private readonly Random _random;
    private readonly Func<double> _paceScale;
    private readonly Action _changed;
    private readonly Action _finished;
    private CancellationTokenSource? _cts;
    private int _questionIndex;
    private bool _isTesting;
    private bool _isWordPlaying;
    private int _rightCount;
    private bool _isFinished;
    private int _score;

    /// <summary>시험 문항들.</summary>
    public ObservableCollection<LibraryWordQuestion> Questions { get; } = [];

    private string _testKind = KindAsk;

    /// <summary>끝 화면의 문제 번호 칩.</summary>
    public ObservableCollection<LibraryWordChip> EndChips { get; } = [];

    private IReadOnlyList<LibraryWordCard> _wrongWords = [];
    private string _nextText = "다음 학습";

    /// <param name="playWord">단어 발음.</param>
    /// <param name="sounds">효과음.</param>
    /// <param name="random">보기 섞기·시험 순서용.</param>
    /// <param name="paceScale">대기 시간 배율.</param>
    /// <param name="changed">진행도 새로 매기기.</param>
    /// <param name="finished">시험 완료.</param>
    /// <param name="again">틀린 단어 한 번 더 내기.</param>
    /// <param name="next">다음 활동.</param>
    /// <param name="hasSound">단어 발음을 쓰나.</param>
    public LibraryWordTestViewModel(Func<LibraryWord, CancellationToken, Task> playWord, ISoundEffectPlayer sounds, Random random, Func<double> paceScale, Action changed,
        Action finished, ICommand again, ICommand next, bool hasSound = true)
    {
        _playWord = playWord;
        _sounds = sounds;
        _random = random;
        _paceScale = paceScale;
        _changed = changed;
        _finished = finished;
        AgainCommand = again;
        NextActivityCommand = next;
        HasSound = hasSound;
        ReplayCommand = new RelayCommand(() => ReplayAsync());
    }

    /// <summary>시험을 낼 만큼 뜻이 모였나 — 비지 않은 서로 다른 뜻이 ≥ 4개.</summary>
    public static bool HasEnough(IEnumerable<string> meanings) => meanings.Select(m => m.Trim()).Where(m => m.Length > 0).Distinct().Count() >= ChoiceCount;
    // ──────────── 상태 ────────────

    /// <summary>지금 문항 번호(0~).</summary>
    public int QuestionIndex
    {
        get => _questionIndex;
        private set
        {
            SetProperty(ref _questionIndex, value);
            OnPropertyChanged(nameof(CurrentQuestion));
        }
    }

    /// <summary>지금 문항(없으면 null).</summary>
    public LibraryWordQuestion? CurrentQuestion =>
        Questions.Count == 0 ? null : Questions[Math.Clamp(QuestionIndex, 0, Questions.Count - 1)];

    /// <summary>시험이 진행 중인가.</summary>
    public bool IsTesting
    {
        get => _isTesting;
        private set
        {
            SetProperty(ref _isTesting, value);
            OnPropertyChanged(nameof(IsReveal));
        }
    }

    /// <summary>지금 단계(Ask/Right/Wrong).</summary>
    public string TestKind
    {
        get => _testKind;
        private set
        {
            SetProperty(ref _testKind, value);
            OnPropertyChanged(nameof(IsReveal));
            OnPropertyChanged(nameof(Verdict));
        }
    }

    /// <summary>판정을 보여 주는 중인가 — 시험 중이고 Right/Wrong일 때.</summary>
    public bool IsReveal => IsTesting && TestKind is KindRight or KindWrong;

    /// <summary>판정 문구.</summary>
    public string Verdict => TestKind == KindRight ? "맞았어요!" : TestKind == KindWrong && CurrentQuestion is { } q ? "아쉬워요 — 정답은 " + q.Card.Meaning : "";

    /// <summary>단어 발음을 쓰나.</summary>
    public bool HasSound { get; }

    /// <summary>단어 소리가 흐르는 동안.</summary>
    public bool IsWordPlaying
    {
        get => _isWordPlaying;
        private set => SetProperty(ref _isWordPlaying, value);
    }

    /// <summary>맞힌 문항 수.</summary>
    public int RightCount
    {
        get => _rightCount;
        private set => SetProperty(ref _rightCount, value);
    }

    /// <summary>다 풀었나.</summary>
    public bool IsFinished
    {
        get => _isFinished;
        private set => SetProperty(ref _isFinished, value);
    }

    /// <summary>100점 만점 점수.</summary>
    public int Score
    {
        get => _score;
        private set
        {
            SetProperty(ref _score, value);
            OnPropertyChanged(nameof(ScoreText));
            OnPropertyChanged(nameof(ScoreDash));
            OnPropertyChanged(nameof(ScoreTier));
        }
    }

    /// <summary>점수 표기.</summary>
    public string ScoreText => LibraryBookStartViewModel.PointText(Score);

    /// <summary>점수 구간.</summary>
    public string ScoreTier => LibraryReadAlongLine.TierOf(Score);

    /// <summary>점수 원호의 대시 패턴.</summary>
    public DoubleCollection ScoreDash
    {
        get
        {
            // The first dash is the filled arc and the gap is longer than the whole ring, so only
            // one arc is drawn. For example, a score of 75 fills 75% of RingFull. The collection
            // is frozen because a new one is built on every read.
            var dash = new DoubleCollection { RingFull * Math.Clamp(Score, 0, 100) / 100d, RingFull + 1d };
            dash.Freeze();
            return dash;
        }
    }

    /// <summary>채점표 한 줄.</summary>
    public string EndLine => $"{Questions.Count}문제 중 {RightCount}문제 맞혔어요";

    /// <summary>못 맞힌 단어(보충용).</summary>
    public IReadOnlyList<LibraryWordCard> WrongWords
    {
        get => _wrongWords;
        private set
        {
            SetProperty(ref _wrongWords, value);
            OnPropertyChanged(nameof(HasWrongWords));
        }
    }

    /// <summary>틀린 단어가 있나.</summary>
    public bool HasWrongWords => WrongWords.Count > 0;

    /// <summary>지금 단어를 다시 발음하기.</summary>
    public ICommand ReplayCommand { get; }

    /// <summary>틀린 단어 한 번 더 내기.</summary>
    public ICommand AgainCommand { get; }

    /// <summary>다음 활동.</summary>
    public ICommand NextActivityCommand { get; }

    /// <summary>다음 칸의 글.</summary>
    public string NextText { get => _nextText; set => SetProperty(ref _nextText, value); }

    // ──────────── 흐름 ────────────

    /// <summary>시험을 시작한다(첫 문항).</summary>
    public void Start(IReadOnlyList<LibraryWordCard> cards)
    {
        Build(cards);
        Ask(0);
    }

    /// <summary>시험 재료(문항·보기·번호 칩)를 만든다.</summary>
    private void Build(IReadOnlyList<LibraryWordCard> cards)
    {
        // Any running playback or delay is cancelled first, so callbacks from the previous test
        // cannot act on the rebuilt questions.
        Cancel();
        Questions.Clear();
        EndChips.Clear();
        var n = 1;
        // Question order is shuffled by a random sort key. Numbers and chips follow the shuffled
        // order, so chip i matches question i.
        foreach (var c in cards.OrderBy(_ => _random.Next()).ToList())
        {
            Questions.Add(new LibraryWordQuestion(c, n, ChoicesFor(c, cards, _random), o => PickAsync(o)));
            EndChips.Add(new LibraryWordChip(n++));
        }
        RightCount = 0;
        Score = 0;
        WrongWords = [];
        IsFinished = false;
        IsTesting = true;
    }

    /// <summary>보기: 정답 + 뜻이 다른 카드 중 셋을 섞어 고른다.</summary>
    /// <remarks>품사가 같고 뜻의 끝말(「…다」)이 같은 카드를 먼저 고른다.</remarks>
    public static List<LibraryWordCard> ChoicesFor(LibraryWordCard target, IReadOnlyList<LibraryWordCard> all, Random random)
    {
        // Distractors skip the target and any card sharing its meaning, and keep one card per
        // meaning, so no two options read the same. Rank 0 means same part of speech and same
        // verb-like ending; a mismatched ending costs 2 and outweighs a part-of-speech mismatch,
        // which costs 1. The jitter breaks ties randomly. With fewer than three other distinct
        // meanings, fewer than four options come back.
        List<LibraryWordCard> choices =
        [
            .. all.Where(c => c != target && c.Meaning != target.Meaning)
                .GroupBy(c => c.Meaning)
                .Select(g => g.First())
                .Select(c => (c, rank: (target.HasPos && c.HasPos && c.Pos == target.Pos ? 0 : 1) + (EndsLikeVerb(c.Meaning) == EndsLikeVerb(target.Meaning) ? 0 : 2)
                                          , jitter: random.Next()))
                .OrderBy(x => x.rank).ThenBy(x => x.jitter).Select(x => x.c)
                .Take(ChoiceCount - 1),
            target,
        ];
        // The target is appended last, so this final shuffle is what keeps the answer from always
        // sitting in the last slot.
        return choices.OrderBy(_ => random.Next()).ToList();
    }

    /// <summary>뜻이 「…다」로 끝나는지 — <see cref="ChoicesFor"/>의 값매김에만 쓴다.</summary>
    private static bool EndsLikeVerb(string meaning) => meaning.TrimEnd(' ', '.', ')').EndsWith('다');

    /// <summary>index번 문항을 제시한다.</summary>
    private void Ask(int index)
    {
        QuestionIndex = index;
        Questions[index].Item.Chip = "Now";
        TestKind = KindAsk;
        _changed();
        PlayQuestionAsync(NewToken());
    }

    /// <summary>문항이 시작될 때 그 단어를 한 번 발음한다. 소리를 안 쓰면 조용하다.</summary>
    private async Task PlayQuestionAsync(CancellationToken ct)
    {
        if (!HasSound || CurrentQuestion is not { } q) return;
        IsWordPlaying = true;
        try { await PlayAsync(q.Card.Source, ct); }
        catch (OperationCanceledException) { }
        finally
        {
            // 끊긴 경우엔 다음 문항이 이미 상태를 잡았으니 건드리지 않는다.
            if (!ct.IsCancellationRequested) IsWordPlaying = false;
        }
    }

    /// <summary>지금 단어를 다시 발음한다.</summary>
    private async Task ReplayAsync()
    {
        if (!HasSound || !IsTesting || CurrentQuestion is not { } q) return;
        // Replay shares the current question's token, so answering or moving on also cuts off a
        // replay. With no token source it plays uncancellable.
        var ct = _cts?.Token ?? CancellationToken.None;
        try { await PlayAsync(q.Card.Source, ct); }
        catch (OperationCanceledException) { }
    }

    private async Task PlayAsync(LibraryWord word, CancellationToken ct)
    {
        // Cancellation is rethrown so callers can tell it apart. Any other playback failure is
        // only logged, and the question carries on as text.
        try { await _playWord(word, ct); }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            AppLog.Warn($"[Library] 단어 소리 실패 — 글자만 ({word.Word})", ex);
        }
    }

    /// <summary>선택지를 누르면 — 정오 표시 + 효과음 + 잠깐 보여 준 뒤 다음.</summary>
    private async Task PickAsync(LibraryQuizOption option)
    {
        // Taps are ignored unless a question is open and waiting. This drops a second tap during
        // the reveal delay and drops options belonging to a question that has already moved on.
        if (!IsTesting || TestKind != KindAsk || CurrentQuestion is not { } q || !q.Item.Options.Contains(option)) return;
        // A new token cancels the pronunciation still running for this question, so the sound
        // stops once the user answers.
        var ct = NewToken();
        IsWordPlaying = false;
        q.Item.Pick(option.Value);
        try
        {
            ShowAnswer(q);
            // A right answer is shown for 500 ms and a wrong one for 1500 ms, both multiplied by
            // the pace scale. For example, a scale of 0.5 turns 1500 into 750.
            await DelayAsync(q.Item.IsRight ? RightShowMs : AnswerShowMs, ct);
            // This call is only reached if the token was not cancelled. Stop, Reset or a new Build
            // during the delay therefore leaves the test where it is instead of advancing.
            NextQuestion();
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            // 오류가 나도 시험이 멈추지 않게 다음 문제로 넘어간다.
            AppLog.Warn("[Library] 단어 시험 흐름 오류 — 다음 문제로 넘어간다", ex);
            NextQuestion();
        }
    }

    /// <summary>정답을 보여 준다 — 옳고 그름.</summary>
    private void ShowAnswer(LibraryWordQuestion q)
    {
        q.Item.Reveal();
        // This counts the chips marked as right after Reveal, so the running count during the test
        // reflects only the questions answered so far.
        RightCount = Questions.Count(x => x.Item.Chip == KindRight);
        _sounds.Play(q.Item.IsRight ? SoundEffect.Correct : SoundEffect.Wrong);
        TestKind = q.Item.IsRight ? KindRight : KindWrong;
        _changed();
    }

    /// <summary>다음 문항 또는 끝.</summary>
    private void NextQuestion()
    {
        // The last question goes to Finish, so Ask is never called past the end of Questions.
        if (QuestionIndex < Questions.Count - 1) Ask(QuestionIndex + 1);
        else Finish();
    }

    /// <summary>채점하고 틀린 단어를 모은 뒤 시험을 끝낸다.</summary>
    private void Finish()
    {
        // Cancel first, so a pending delay or sound from the final question cannot trigger another
        // step after the results are set.
        Cancel();
        // When the test finishes, the count is recomputed from IsRight over every question, and
        // that number is the one the score is based on.
        RightCount = Questions.Count(q => q.Item.IsRight);
        Score = ScorePercent.Of(RightCount, Questions.Count);
        WrongWords = Questions.Where(q => !q.Item.IsRight).Select(q => q.Card).ToList();
        // This assumes EndChips and Questions are the same length and in the same order, which
        // Build guarantees.
        for (var i = 0; i < EndChips.Count; i++) EndChips[i].Look = Questions[i].Item.IsRight ? KindRight : KindWrong;
        OnPropertyChanged(nameof(EndLine));
        IsTesting = false;
        IsFinished = true;
        _changed();
        _sounds.Play(SoundEffect.Progress);
        _finished();
    }

    /// <summary>시험 재료를 지우고 처음 상태로 돌린다.</summary>
    public void Reset()
    {
        Stop();
        Questions.Clear();
        EndChips.Clear();
        RightCount = 0;
        Score = 0;
        WrongWords = [];
        TestKind = KindAsk;
        IsTesting = false;
        IsFinished = false;
    }
    /// <summary>기다린다(ms × 배율).</summary>
    private async Task DelayAsync(int ms, CancellationToken ct)
    {
        // A scaled delay that rounds to zero or below skips the wait, but cancellation is still
        // checked right after.
        var scaled = (int)Math.Round(ms * _paceScale());
        if (scaled > 0) await Task.Delay(scaled, ct);
        ct.ThrowIfCancellationRequested();
    }

    /// <summary>새 취소 토큰을 만든다 — 먼저 있던 것을 끊는다.</summary>
    private CancellationToken NewToken()
    {
        Cancel();
        _cts = new CancellationTokenSource();
        return _cts.Token;
    }

    private void Cancel()
    {
        _cts?.Cancel();
        _cts = null;
    }

    /// <summary>모든 걸 멈춘다(화면 떠남).</summary>
    public void Stop()
    {
        Cancel();
        IsWordPlaying = false;
    }

    /// <summary>미리보기 — <paramref name="index"/>번 문항까지 답한(<paramref name="end"/>면 끝 화면의) 상태를 만든다.</summary>
    public void Preview(IReadOnlyList<LibraryWordCard> cards, int index, string kind, bool end, IReadOnlyList<bool> right)
    {
        // Questions are reused if they already exist, so repeated previews keep the same order and
        // options. Only the answer state is reset.
        if (Questions.Count == 0) Build(cards);
        Cancel();
        IsWordPlaying = false;
        IsTesting = true;
        IsFinished = false;
        foreach (var x in Questions) x.Item.Reset();
        // The right list must have at least upTo entries, or one more when kind is not Ask.
        var upTo = end ? Questions.Count : index;
        for (var i = 0; i < upTo; i++)
        {
            // 틀린 문항은 정답이 아닌 첫 보기를 고른 상태로 둔다.
            Questions[i].Item.Pick(right[i] ? Questions[i].Item.Answer : Questions[i].Item.Options.First(o => o.Value != Questions[i].Item.Answer).Value);
            Questions[i].Item.Reveal();
        }
        if (end)
        {
            QuestionIndex = Questions.Count - 1;
            Finish();
            return;
        }
        QuestionIndex = index;
        Questions[index].Item.Chip = "Now";
        TestKind = KindAsk;
        RightCount = Questions.Count(x => x.Item.Chip == KindRight);
        _changed();
        if (kind == KindAsk)
        {
            // The preview shows the playing state without actually starting any sound.
            IsWordPlaying = HasSound;
            return;
        }
        var q = Questions[index];
        q.Item.Pick(right[index] ? q.Item.Answer : q.Item.Options.First(o => o.Value != q.Item.Answer).Value);
        ShowAnswer(q);
    }
}
