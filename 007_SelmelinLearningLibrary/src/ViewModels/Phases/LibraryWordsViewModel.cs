/*
 * Runs a three-stage word activity for one book. First, cards play each word and wait for one
 * utterance. Then a matching game pairs words with meanings in rounds of up to five. Last comes a
 * word test handled by LibraryWordTestViewModel. Begin starts the card loop, which calls
 * StartMatch; clearing the last round calls StartTest, and the test's finish callback sets Stage
 * to End and may save the score. All async steps share one CancellationTokenSource, and each
 * NewToken or Stop cancels the pending step. Stage decides the step looks, the labels, and the
 * chip colors that RefreshLeft paints.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Selmelin.Learning.Kit.Audio.Playback;
using Selmelin.Learning.Kit.Audio.Recording;
using Selmelin.Learning.Library.Services;
using Selmelin.WPF.Common.Models.Content.Library;
using Selmelin.WPF.Common.ViewModels.Base;
using AppLog = Selmelin.WPF.Common.Services.System.AppLog;
using Ms = System.Windows.Media;

namespace Selmelin.Learning.Library.ViewModels.Phases;

/// <summary>
/// 단어 놀이: (1) 카드 보기(듣고 한 번 따라 말하기 → 다음) → (2) 짝 맞추기(영어↔뜻, 5개씩,
/// 매번 새로 섞는다) → (3) 단어 시험(책 문장 속 단어의 뜻 고르기).
/// </summary>
public sealed class LibraryWordsViewModel : BaseViewModel
{
    /// <summary>
    /// Builds the activity from a book package by pairing each usable word with where it appears in
    /// the book's sentences. If shelfHeading is null or empty the shelf line is just the display
    /// code; otherwise it is joined in front, e.g. "Animals · " followed by the code.
    /// </summary>
    public LibraryWordsViewModel(
        LibraryBookPackage book,
        string shelfHeading,
        Func<LibraryWord, CancellationToken, Task> playWord,
        IVadDetector vad,
        ISoundEffectPlayer sounds,
        Func<Task> nextActivity,
        Action exit,
        Random? random = null)
        : this(
            BookWords(book),
            book.Book.Title,
            $"SELMELIN EXPLORER · LEVEL {book.Book.Level}",
            string.IsNullOrEmpty(shelfHeading) ? book.Book.DisplayCode : $"{shelfHeading} · {book.Book.DisplayCode}",
            LibraryCoverColors.Cover(book.Book.BookKind, book.Book.Level),
            playWord, vad, sounds, nextActivity, exit, random)
    {
        // The chained constructor sets Code to an empty string, so it is set again here once that
        // constructor has finished.
        Code = book.Book.DisplayCode;
    }

    // ---------- 데이터 ----------

    /// <summary>단어와 뜻이 모두 있는 단어를 번호순으로.</summary>
    public static IReadOnlyList<LibraryWord> UsableWords(LibraryBookPackage book)
        => book.Words.Where(w => !string.IsNullOrWhiteSpace(w.Word)
                          && !string.IsNullOrWhiteSpace(w.Meaning))
                     .OrderBy(w => w.WordNo).ToList();

    /// <summary>
    /// Every usable word becomes a card, even one never found in a sentence; that card then gets a
    /// null line and a null spot.
    /// </summary>
    private static List<LibraryWordSpot> BookWords(LibraryBookPackage book)
    {
        // Sentences are sorted by SentenceNo so that a spot's SentenceIndex can index this same
        // list.
        var lines = book.Sentences.OrderBy(s => s.SentenceNo).Select(s => new LibrarySentenceLine(s)).ToList();
        var spots = LibraryReadViewModel.FindWords(lines, book.Words);
        return UsableWords(book)
            .Select(w =>
            {
                // Matches by exact text against the trimmed word; if FindWords returns more than
                // one spot for a word, only the first is used.
                var spot = spots.FirstOrDefault(s => s.Word == w.Word.Trim());
                return new LibraryWordSpot(w, spot is null ? null : lines[spot.SentenceIndex], spot);
            })
            .ToList();
    }

    /// <summary>단어 시험을 열 만큼 단어가 있는 책인가.</summary>
    public static bool CanOpen(LibraryBookPackage book)
        => LibraryWordTestViewModel.HasEnough(UsableWords(book).Select(w => w.Meaning));

    public string Title { get; }
    public string Code { get; }
    public string LevelText { get; }
    public string ShelfLine { get; }

    /// <summary>책 표지 색.</summary>
    public Ms.Brush CoverFill { get; }

    /// <summary>
    /// The Picture setter also raises HasPicture, because that value is derived from it.
    /// </summary>
    private ImageSource? _picture;
    /// <summary>카드에 함께 보이는 그림 — 비워 두면 그림을 보여 주지 않는다.</summary>
    public ImageSource? Picture { get => _picture; set { SetProperty(ref _picture, value); OnPropertyChanged(nameof(HasPicture)); } }
    public bool HasPicture => Picture is not null;

    /// <summary>
    /// Multiplies every delay in DelayAsync, and the test reads it through a getter, so a value set
    /// after construction still applies.
    /// </summary>
    public double PaceScale { get; init; } = 1d;
    public string AreaName { get; init; } = "논픽션";

    public ObservableCollection<LibraryWordCard> Cards { get; } = [];

    /// <summary>단어마다 하나씩 보이는 진행 칩.</summary>
    public ObservableCollection<LibraryWordChip> Chips { get; } = [];

    private string _stage = "";
    /// <summary>"Card" · "Match" · "Test" · "End" · "Empty"(단어가 모자람).</summary>
    public string Stage
    {
        get => _stage;
        private set
        {
            // The early return stops step looks and dependent notifications from being redone when
            // the stage is unchanged.
            if (_stage == value) { return; }
            SetProperty(ref _stage, value);
            var step = value switch { StageCard => 0, StageMatch => 1, StageTest => 2, StageEnd => 3, _ => -1 };
            for (var i = 0; i < Steps.Count; i++)
            {
                Steps[i].Look = i < step ? "Done" : i == step ? "Now" : "Todo";
            }
            OnPropertyChanged(nameof(StageLabel));
            OnPropertyChanged(nameof(FootText));
            OnPropertyChanged(nameof(IsEnd));
            OnPropertyChanged(nameof(ShowLegend));
        }
    }
    /// <summary>단어 시험까지 끝났는가.</summary>
    public bool IsEnd => Stage == StageEnd;
    /// <summary>범례 — 단어 시험·끝 때만 보인다.</summary>
    public bool ShowLegend => Stage is StageTest or StageEnd;
    public IReadOnlyList<LibraryWordStep> Steps { get; }
    /// <summary>박스 제목 — 지금 단계 이름.</summary>
    public string StageLabel => Stage switch
    {
        StageMatch => "짝 맞추기",
        StageTest or StageEnd => "단어 시험",
        _ => "카드 보기",
    };
    /// <summary>박스 밑에 들어가는 한 줄 안내.</summary>
    public string FootText => Stage switch
    {
        StageMatch => "영어 단어를 누르고 알맞은 뜻을 눌러요 · 틀리면 흔들리고 제자리로 돌아가요",
        StageTest or StageEnd => "노랑 단어의 뜻을 골라요 · 한 문제에 한 번만 · 틀리면 정답을 보여 주고 저절로 다음 문제로",
        StageEmpty => "이 책은 아직 단어가 준비되지 않았어요",
        _ => "소리를 듣고 한 번 따라 말하면 다음 단어로 · 노랑 = 책에서 그 단어가 나온 자리",
    };

    private string _counterLeft = "";
    public string CounterLeft { get => _counterLeft; private set => SetProperty(ref _counterLeft, value); }
    private string _counterRight = "";
    public string CounterRight { get => _counterRight; private set => SetProperty(ref _counterRight, value); }

    // ----- 첫 단계(카드) -----

    private int _cardIndex;
    public int CardIndex
    {
        get => _cardIndex;
        private set { SetProperty(ref _cardIndex, value); OnPropertyChanged(nameof(CurrentCard)); }
    }
    /// <summary>
    /// The clamp keeps the lookup inside the list, and the result is null only when there are no
    /// cards.
    /// </summary>
    public LibraryWordCard? CurrentCard => Cards.Count == 0 ? null : Cards[Math.Clamp(CardIndex, 0, Cards.Count - 1)];

    /// <summary>"Listen"=들어 봐요 · "Speak"=말해 보세요 · "Spoke"=좋아요! · "Missed"=다음 단어로 가요 · "ListenOnly"=듣기만 해요.</summary>
    private string _cardPhase = CardListen;
    /// <summary>
    /// SpeakTitle is derived from CardPhase, so the setter raises it too.
    /// </summary>
    public string CardPhase { get => _cardPhase; private set { SetProperty(ref _cardPhase, value); OnPropertyChanged(nameof(SpeakTitle)); } }
    public string SpeakTitle => CardPhase switch { CardSpeak => "말해 보세요", CardSpoke => "좋아요!", CardMissed => "다음 단어로 가요", CardListenOnly => "듣기만 해요", _ => "들어 봐요" };

    // ----- 두 번째 단계(짝 맞추기) -----

    private int _roundIndex;
    public int RoundIndex { get => _roundIndex; private set { SetProperty(ref _roundIndex, value); OnPropertyChanged(nameof(RoundText)); } }
    /// <summary>
    /// RoundCount has no setter of its own, so StartMatch raises it by hand after replacing
    /// _rounds.
    /// </summary>
    public int RoundCount => _rounds.Count;
    public string RoundText => $"{RoundIndex + 1} / {RoundCount}";

    /// <summary>
    /// Each inner list holds the same card instances as Cards, which is what the ReferenceEquals
    /// checks in matching and chip painting rely on.
    /// </summary>
    private List<List<LibraryWordCard>> _rounds = [];

    private ObservableCollection<LibraryWordTile> _leftTiles = [];
    /// <summary>
    /// Each round assigns a new collection instead of clearing the old one, so the setter notifies
    /// bindings of the swap.
    /// </summary>
    public ObservableCollection<LibraryWordTile> LeftTiles { get => _leftTiles; private set => SetProperty(ref _leftTiles, value); }
    private ObservableCollection<LibraryWordTile> _rightTiles = [];
    public ObservableCollection<LibraryWordTile> RightTiles { get => _rightTiles; private set => SetProperty(ref _rightTiles, value); }

    private string _matchHint = "";
    public string MatchHint { get => _matchHint; private set => SetProperty(ref _matchHint, value); }
    private bool _isMatchHintWrong;
    public bool IsMatchHintWrong { get => _isMatchHintWrong; private set => SetProperty(ref _isMatchHintWrong, value); }

    private bool _isRoundClear;
    /// <summary>한 판을 다 맞혔을 때 — 잠깐 알림을 띄운 뒤 다음 판으로(마지막 판이면 단어 시험으로).</summary>
    public bool IsRoundClear { get => _isRoundClear; private set { SetProperty(ref _isRoundClear, value); OnPropertyChanged(nameof(ClearText)); } }
    /// <summary>
    /// Compares with the last round index: with 3 rounds, RoundIndex 2 announces the move to the
    /// test.
    /// </summary>
    public string ClearText => RoundIndex >= RoundCount - 1 ? "다 맞혔어요! 이제 단어 시험" : "다 맞혔어요! 다음 판으로";

    /// <summary>
    /// Set while wrong feedback or the round-clear notice is showing, so picks are ignored;
    /// ShowRound clears it.
    /// </summary>
    private bool _busy;   // 클릭 잠그기

    public LibraryWordsViewModel(
        IReadOnlyList<LibraryWordSpot> words,
        string title,
        string levelText,
        string shelfLine,
        Ms.Brush coverFill,
        Func<LibraryWord, CancellationToken, Task> playWord,
        IVadDetector vad,
        ISoundEffectPlayer sounds,
        Func<Task> nextActivity,
        Action exit,
        Random? random = null)
    {
        Title = title;
        Code = "";
        LevelText = levelText;
        ShelfLine = shelfLine;
        CoverFill = coverFill;
        _playWord = playWord;
        _vad = vad;
        _sounds = sounds;
        _random = random ?? Random.Shared;

        // Numbers start at 1 for display. Chip i is added alongside card i, and RefreshLeft relies
        // on that one-to-one order.
        var i = 1;
        foreach (var spot in words)
        {
            Cards.Add(new LibraryWordCard(spot.Word, i, spot.Line, spot.Spot));
            Chips.Add(new LibraryWordChip(i++));
        }

        // 짝 맞추기 판 수는 카드 수로 정해진다.
        var set = SplitRounds([.. Cards], MatchRoundMax).Count;
        // SplitRounds runs here only to count rounds. For example, 12 cards give 3 rounds; counts
        // 1 to 4 take the matching syllable from the four-character string, and larger counts are
        // written as digits.
        Steps =
        [
            new LibraryWordStep(1, "카드 보기", $"단어 {Cards.Count}개 · 듣고 한 번 따라 말하기"),
            new LibraryWordStep(2, "짝 맞추기", "영어 ↔ 뜻 · " + (set is >= 1 and <= 4 ? "한두세네"[set - 1].ToString() : set.ToString()) + " 판"),
            new LibraryWordStep(3, "단어 시험", $"책 문장 속 단어 · 뜻 고르기 {Cards.Count}문제"),
        ];
        // The replay task is not awaited; ReplayAsync itself handles cancellation.
        ReplayCommand = new RelayCommand(() => _ = ReplayAsync());
        AgainCommand = new RelayCommand(RestartAll);
        // Stop runs first so pending delays, the test and voice detection end before leaving.
        NextActivityCommand = new RelayCommand(async () => { Stop(); await nextActivity(); });
        ExitCommand = new RelayCommand(() => { Stop(); exit(); });

        // The test gets the pace as a getter, RefreshLeft so chips follow its progress,
        // OnTestFinished as its completion call, and the shared again and next commands.
        Test = new LibraryWordTestViewModel(playWord, sounds, _random,
            () => PaceScale, RefreshLeft, OnTestFinished, AgainCommand, NextActivityCommand,
            true);
    }

    /// <summary>단어 시험 화면.</summary>
    public LibraryWordTestViewModel Test { get; }

    public ICommand ReplayCommand { get; }
    public ICommand AgainCommand { get; }
    public ICommand NextActivityCommand { get; }
    /// <summary>
    /// Forwards to the test's own text, and can only be set while the object is being initialized.
    /// </summary>
    public string NextText { get => Test.NextText; init => Test.NextText = value; }
    public ICommand ExitCommand { get; }

    // ---------- 흐름 ----------

    public void Begin()
    {
        // Uses the same HasEnough rule as CanOpen, applied here to the cards' meanings.
        if (!HasEnoughWords)
        {
            Stage = StageEmpty;                       // 단어 놀이 대신 안내만 보인다.
            return;
        }
        // Not awaited; RunCardsAsync catches its own exceptions, so nothing escapes unobserved.
        _ = RunCardsAsync(NewToken());
    }

    private bool HasEnoughWords => LibraryWordTestViewModel.HasEnough(Cards.Select(c => c.Meaning));

    // ----- 첫 단계: 카드 -----

    private async Task RunCardsAsync(CancellationToken ct)
    {
        // Set before the loop so that RefreshLeft, called from ShowCard, takes the card branch.
        Stage = StageCard;
        try
        {
            for (var i = 0; i < Cards.Count; i++)
            {
                ShowCard(i, CardListen);
                await PlayAsync(Cards[i].Source, ct);
                // PlayAsync may return normally after cancellation, so this check stops the loop
                // before the next phase.
                ct.ThrowIfCancellationRequested();
                // Once the microphone has failed, every later card just plays and waits
                // ListenOnlyMs, with no detection.
                if (_noMic)
                {
                    CardPhase = CardListenOnly;
                    await DelayAsync(ListenOnlyMs, ct);
                    Cards[i].Seen = true;
                    continue;
                }

                CardPhase = CardSpeak;
                // Both Spoke and Silent move on to the next card; only the phase shown differs.
                var voice = await WaitVoiceAsync(ct);
                if (voice == Voice.NoMic)
                {
                    _noMic = true;                    // 남은 카드는 듣기만
                    CardPhase = CardListenOnly;
                    await DelayAsync(ListenOnlyMs, ct);
                }
                else
                {
                    CardPhase = voice == Voice.Spoke ? CardSpoke : CardMissed;
                    await DelayAsync(SpokeShowMs, ct);
                }
                // Seen is set after the delay, so the chip shows Now for the whole time the card
                // is on screen.
                Cards[i].Seen = true;
            }
            StartMatch();
        }
        catch (OperationCanceledException) { /* 나가거나 다시 하기 — 아무것도 하지 않는다 */ }
        catch (Exception ex)
        {
            AppLog.Warn("[Library] 단어 카드 흐름 오류 — 짝 맞추기로 넘어간다", ex);
            // After an unexpected error the remaining cards are skipped; StartMatch marks every
            // card Seen anyway.
            StartMatch();   // 활동이 멈추지 않게 다음 단계로.
        }
    }

    private void ShowCard(int index, string phase)
    {
        CardIndex = index;
        CardPhase = phase;
        RefreshLeft();
    }

    /// <summary>
    /// 말소리 감지를 켜 두고 말소리(또는 조용함)가 한 번 잡히면 끈다.
    /// 말한 단어가 맞는지는 판단하지 않는다 — 한 번 말하면 된다.
    /// </summary>
    private async Task<Voice> WaitVoiceAsync(CancellationToken ct)
    {
        // RunContinuationsAsynchronously keeps the awaiting code from running inline inside the
        // detector's callback.
        var heard = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        bool started;
        try
        {
            // The first callback means speech and the second means silence. TrySetResult lets only
            // the first of them count, and later calls are ignored. SpeakMinMs is passed through
            // to the detector.
            started = await _vad.StartAsync(
                () => heard.TrySetResult(true),
                () => heard.TrySetResult(false),
                SpeakMinMs,
                ct);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            AppLog.Warn("[Library] 말소리 감지를 못 켬 — 남은 카드는 듣기만", ex);
            return Voice.NoMic;
        }
        // A false start is treated like a thrown failure: no microphone for the rest of the cards.
        if (!started) { return Voice.NoMic; }

        try
        {
            // The registration turns cancellation into a cancelled task, so the await throws
            // OperationCanceledException; it is disposed when the block exits.
            using var reg = ct.Register(() => heard.TrySetCanceled(ct));
            return await heard.Task ? Voice.Spoke : Voice.Silent;
        }
        finally
        {
            // The detector is stopped on every outcome: speech, silence or cancellation.
            await StopVadAsync();
        }
    }

    /// <summary>
    /// Stop failures are only logged, so neither WaitVoiceAsync nor Stop throws because of them.
    /// </summary>
    private async Task StopVadAsync()
    {
        try { await _vad.StopAsync(); }
        catch (Exception ex) { AppLog.Warn("[Library] 말소리 감지 끄기 실패", ex); }
    }

    /// <summary>
    /// A failed sound is logged and the card continues with text only; cancellation is rethrown so
    /// the flow can stop.
    /// </summary>
    private async Task PlayAsync(LibraryWord word, CancellationToken ct)
    {
        try { await _playWord(word, ct); }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) { AppLog.Warn("[Library] 단어 소리 실패 — 글자만 (" + word.Word + ")", ex); }
    }

    /// <summary>
    /// Replays only during the card stage. It uses the flow's current token, so Stop or Again also
    /// cuts it off; with no token source it plays without cancellation.
    /// </summary>
    private async Task ReplayAsync()
    {
        var card = Stage == StageCard ? CurrentCard?.Source : null;
        if (card is null) { return; }
        var ct = _cts?.Token ?? CancellationToken.None;
        try { await PlayAsync(card, ct); }
        catch (OperationCanceledException) { }
    }

    // ----- 두 번째 단계: 짝 맞추기 -----

    private void StartMatch()
    {
        // Marks all cards Seen, because this can also be reached from the error path or a preview.
        foreach (var c in Cards) { c.Seen = true; }
        _rounds = SplitRounds([.. Cards], MatchRoundMax);   // → RoundCount
        OnPropertyChanged(nameof(RoundCount));
        Stage = StageMatch;
        ShowRound(0);
    }

    /// <summary>
    /// Splits into ceil(count/max) groups whose sizes differ by at most one, larger groups first.
    /// For 11 cards with max 5 there are 3 groups: (11+2)/3=4, (7+1)/2=4, 3/1=3, giving 4,4,3. An
    /// empty input gives no groups.
    /// </summary>
    public static List<List<T>> SplitRounds<T>(IReadOnlyList<T> all, int max)
    {
        var groups = new List<List<T>>();
        if (all.Count == 0) { return groups; }
        var setCount = (all.Count + max - 1) / max;
        var taken = 0;
        for (var i = 0; i < setCount; i++)
        {
            // Ceiling of the remaining items divided by the remaining groups, so earlier groups
            // take any extra item.
            var size = (all.Count - taken + (setCount - i) - 1) / (setCount - i);
            groups.Add(all.Skip(taken).Take(size).ToList());
            taken += size;
        }
        return groups;
    }

    /// <summary>
    /// Clears the selection and the lock. The left tiles follow card order and the right tiles are
    /// shuffled.
    /// </summary>
    private void ShowRound(int round)
    {
        RoundIndex = round;
        _selected = null;
        _busy = false;
        IsRoundClear = false;
        var round5 = _rounds[round];
        LeftTiles = new(round5.Select(c => new LibraryWordTile(c, true, PickLeft)));
        var right = round5.Select(c => new LibraryWordTile(c, false, t => _ = PickRightAsync(t))).ToList();
        // Reshuffles up to five times so the right column differs from the left order. A single
        // tile cannot differ, so it stops at once, and after five tries the same order may remain.
        for (var attempt = 0; attempt < 5; attempt++)
        {
            // Sorting by a fresh random key per tile shuffles the list.
            right = right.OrderBy(_ => _random.Next()).ToList();
            if (right.Count < 2 || !right.Select(t => t.Card).SequenceEqual(round5)) { break; }
        }
        RightTiles = new(right);
        SetMatchHint();
        RefreshLeft();
    }

    /// <summary>
    /// The wrong message takes priority, then the round-clear message, then a prompt based on
    /// whether a left tile is chosen.
    /// </summary>
    private void SetMatchHint(bool wrong = false)
    {
        IsMatchHintWrong = wrong;
        MatchHint = wrong
            ? "아니에요 — 다시 골라 봐요"
            : IsRoundClear
                ? $"{LeftTiles.Count}개 모두 짝을 찾았어요"
                : _selected is null ? "왼쪽 영어 단어를 먼저 눌러요" : $"「{_selected.Text}」의 뜻을 오른쪽에서 눌러요";
    }

    private void PickLeft(LibraryWordTile tile)
    {
        // Ignored outside the match stage, while locked, on matched tiles, and on tiles from a
        // round that has already been replaced.
        if (Stage != StageMatch || _busy || tile.Look == "Matched" || !LeftTiles.Contains(tile)) { return; }
        // Only a tile still showing Selected goes back to Idle; a Matched or Wrong one keeps its
        // look.
        if (_selected?.Look == "Selected") { _selected.Look = "Idle"; }
        _selected = tile;
        tile.Look = "Selected";
        SetMatchHint();
    }

    /// <summary>고른 뜻을 채점 — 틀리면 잠깐 표시 뒤 되돌리고, 한 판을 다 맞히면 잠시 뒤 다음 판.</summary>
    private async Task PickRightAsync(LibraryWordTile tile)
    {
        // A right pick counts only after a left tile is selected; it is checked against the same
        // lock and stale-tile conditions.
        if (Stage != StageMatch || _busy || _selected is not { } left || tile.Look == "Matched" || !RightTiles.Contains(tile)) { return; }

        // A fresh token cancels any earlier pending delay, so only this pick's wait can finish.
        var ct = NewToken();
        try
        {
            // Correct only when both tiles were built from the same card instance.
            if (ReferenceEquals(tile.Card, left.Card))
            {
                left.Look = "Matched";
                tile.Look = "Matched";
                _selected = null;
                _sounds.Play(SoundEffect.Correct);
                RefreshLeft();
                if (LeftTiles.All(t => t.Look == "Matched"))
                {
                    // Locks input during the clear notice; ShowRound or StartTest moves on once
                    // the delay ends.
                    _busy = true;
                    IsRoundClear = true;
                    SetMatchHint();
                    await DelayAsync(ClearShowMs, ct);
                    if (RoundIndex < RoundCount - 1) { ShowRound(RoundIndex + 1); }
                    else { StartTest(); }
                }
                else { SetMatchHint(); }
                return;
            }

            // Wrong path: lock input, mark both tiles, wait, then return both to Idle and clear
            // the selection so the learner starts again from the left.
            _busy = true;
            left.Look = "Wrong";
            tile.Look = "Wrong";
            _sounds.Play(SoundEffect.Wrong);
            SetMatchHint(wrong: true);
            await DelayAsync(WrongShowMs, ct);
            left.Look = "Idle";
            tile.Look = "Idle";
            _selected = null;
            _busy = false;
            SetMatchHint();
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            AppLog.Warn("[Library] 짝 맞추기 흐름 오류 — 이 판을 다시 보인다", ex);
            // Redrawing resets _busy and all looks, so matches already made in this round are
            // lost.
            ShowRound(RoundIndex);   // 잠김이 풀리게 이 판을 새로 그린다.
        }
    }

    // ----- 세 번째 단계: 단어 시험 -----

    private void StartTest()
    {
        Stage = StageTest;
        // The test gets its own copy of the card list.
        Test.Start([.. Cards]);
    }

    private void OnTestFinished()
    {
        Stage = StageEnd;
        RefreshLeft();
        // The score is saved without awaiting, and only when a Scored handler has been set.
        if (Scored is not null) { _ = SaveScoreAsync(Scored, Test.Score); }
    }

    /// <summary>단어 시험이 끝나면 점수를 넘겨 기록한다 — 기록 실패는 화면을 건드리지 않는다.</summary>
    public Func<int, Task>? Scored { get; set; }

    /// <summary>단어 시험 문항별 기록 — 안 푼 문항은 답·채점·점수 칸을 비운다.</summary>
    public IReadOnlyList<LibraryLogRecord> LogLines() => Test.Questions.Select(q => new LibraryLogRecord
    {
        StepCode = "WORD",
        ItemNo = q.Item.No,
        ItemText = q.Card.Word,
        MyAnswer = q.Item.Picked is null ? null : q.Item.Options.FirstOrDefault(o => o.Value == q.Item.Picked)?.Text ?? q.Item.Picked,
        Answer = q.Card.Meaning,
        IsCorrect = q.Item.Picked is null ? null : q.Item.IsRight,
        Score = q.Item.Picked is null ? null : q.Item.IsRight ? 100 : 0,
    }).ToList();

    /// <summary>
    /// A failed save is only logged, so the result screen stays as it is.
    /// </summary>
    private static async Task SaveScoreAsync(Func<int, Task> save, int score)
    {
        try { await save(score); }
        catch (Exception ex) { AppLog.Warn("[Library] 단어 시험 점수 남기기 실패 — 결과 화면은 그대로", ex); }
    }

    /// <summary>처음부터 다시: 카드·짝 맞추기·시험을 다 새로.</summary>
    private void RestartAll()
    {
        // Cancels the running flow first; Begin then starts again from the card stage with a new
        // token.
        Stop();
        foreach (var c in Cards) { c.Seen = false; }
        Test.Reset();
        LeftTiles = [];
        RightTiles = [];
        Begin();
    }

    /// <summary>
    /// Chip i always stands for card i. Card stage: Seen, then the current card as Now, then
    /// Upcoming. Match stage: Right for earlier rounds or pairs matched this round, Upcoming for
    /// the rest of this round, Later for future rounds. The Empty stage changes nothing.
    /// </summary>
    private void RefreshLeft()
    {
        switch (Stage)
        {
            case StageCard:
                for (var i = 0; i < Chips.Count; i++)
                {
                    Chips[i].Look = Cards[i].Seen ? "Seen" : i == CardIndex ? "Now" : "Upcoming";
                }
                CounterLeft = "단어 카드";
                // Min keeps the counter from going past the total.
                CounterRight = $"{Math.Min(CardIndex + 1, Cards.Count)} / {Cards.Count}";
                break;
            case StageMatch:
                for (var i = 0; i < Chips.Count; i++)
                {
                    var round = _rounds.FindIndex(x => x.Contains(Cards[i]));
                    var done = round < RoundIndex || (round == RoundIndex && LeftTiles.Any(t => ReferenceEquals(t.Card, Cards[i]) && t.Look == "Matched"));
                    Chips[i].Look = done ? "Right" : round == RoundIndex ? "Upcoming" : "Later";
                }
                CounterLeft = "짝 맞추기";
                CounterRight = RoundText;
                break;
            case StageTest:
            case StageEnd:
                var qs = Test.Questions;
                // Bounded by both counts, in case the test holds a different number of questions
                // than there are chips.
                for (var i = 0; i < Chips.Count && i < qs.Count; i++)
                {
                    // Only the Right, Wrong and Now states are copied from a question; any other
                    // value shows as Upcoming.
                    Chips[i].Look = qs[i].Item.Chip is "Right" or "Wrong" or "Now" ? qs[i].Item.Chip : "Upcoming";
                }
                CounterLeft = Stage == StageEnd ? "단어 시험 끝" : $"단어 시험 · 맞힌 문제 {Test.RightCount}";
                CounterRight = Stage == StageEnd ? $"{Test.RightCount} / {qs.Count}" : $"{Test.QuestionIndex + 1} / {qs.Count}";
                break;
        }
    }

    // ---------- 보조 ----------

    private async Task DelayAsync(int ms, CancellationToken ct)
    {
        // Example: 800 ms at PaceScale 1.5 becomes 1200. Zero or less skips the wait, but
        // cancellation is still checked.
        var adjusted = (int)Math.Round(ms * PaceScale);
        if (adjusted > 0) { await Task.Delay(adjusted, ct); }
        ct.ThrowIfCancellationRequested();
    }

    /// <summary>
    /// Only one live token exists at a time; making a new one cancels the previous flow's token.
    /// </summary>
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

    /// <summary>
    /// Ends the flow, the test and voice detection; the detector stop is not awaited and logs its
    /// own failures.
    /// </summary>
    public void Stop()
    {
        Cancel();
        Test.Stop();
        _ = StopVadAsync();
    }

    /// <summary>
    /// Shows one card in a given phase without audio or voice detection, marking the cards before
    /// it as Seen.
    /// </summary>
    public void PreviewCard(int index, string phase)
    {
        Cancel();
        Stage = StageCard;
        for (var i = 0; i < Cards.Count; i++) { Cards[i].Seen = i < index; }
        ShowCard(index, phase);
    }

    /// <summary>
    /// StartMatch draws round 0, then the requested round is drawn. The first matched pairs are
    /// marked Matched and the next left tile is selected; wrong also marks a different, still Idle
    /// right tile as Wrong.
    /// </summary>
    public void PreviewMatch(int round, int matched, bool wrong)
    {
        Cancel();
        StartMatch();
        ShowRound(round);
        for (var i = 0; i < matched && i < LeftTiles.Count; i++)
        {
            LeftTiles[i].Look = "Matched";
            RightTiles.First(t => ReferenceEquals(t.Card, LeftTiles[i].Card)).Look = "Matched";
        }
        if (matched < LeftTiles.Count)
        {
            _selected = LeftTiles[matched];
            _selected.Look = "Selected";
            if (wrong)
            {
                _selected.Look = "Wrong";
                RightTiles.First(t => t.Look == "Idle" && !ReferenceEquals(t.Card, _selected.Card)).Look = "Wrong";
            }
        }
        RefreshLeft();
        SetMatchHint(wrong);
    }

    /// <summary>
    /// Marks all cards Seen and hands the test a fixed state. A kind equal to End tells the test to
    /// show its finished view.
    /// </summary>
    public void PreviewTest(int index, string kind, IReadOnlyList<bool> right)
    {
        Cancel();
        foreach (var c in Cards) { c.Seen = true; }
        Stage = StageTest;
        Test.Preview([.. Cards], index, kind, kind == StageEnd, right);
    }

    /// <summary>
    /// Outcome of one wait for speech: speech heard, silence, or no usable microphone.
    /// </summary>
    private enum Voice { Spoke, Silent, NoMic }

    /// <summary>
    /// Delays below are in milliseconds before PaceScale is applied.
    /// </summary>
    private const int MatchRoundMax = 5;
    private const int SpeakMinMs = 250;
    private const int SpokeShowMs = 800;
    private const int ListenOnlyMs = 1500;
    private const int WrongShowMs = 900;
    private const int ClearShowMs = 1400;

    /// <summary>
    /// Public so callers can compare Stage and pass kinds to the preview methods.
    /// </summary>
    public const string StageCard = "Card";
    public const string StageMatch = "Match";
    public const string StageTest = "Test";
    public const string StageEnd = "End";
    public const string StageEmpty = "Empty";

    public const string CardListen = "Listen";
    public const string CardSpeak = "Speak";
    public const string CardSpoke = "Spoke";
    public const string CardMissed = "Missed";
    public const string CardListenOnly = "ListenOnly";

    private readonly Func<LibraryWord, CancellationToken, Task> _playWord;
    private readonly IVadDetector _vad;
    private readonly ISoundEffectPlayer _sounds;
    private readonly Random _random;
    private CancellationTokenSource? _cts;

    /// <summary>
    /// Once set, it stays set for the rest of this instance, including after RestartAll.
    /// </summary>
    private bool _noMic;               // 마이크가 없거나 켤 수 없으면 남은 카드는 듣기만
    /// <summary>
    /// The left tile waiting for its meaning, or null when none is chosen.
    /// </summary>
    private LibraryWordTile? _selected;
}
