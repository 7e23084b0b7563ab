using System.Collections.ObjectModel;
using System.Windows.Input;
using Selmelin.Learning.Kit.Audio.Playback;
using Selmelin.WPF.Common.Models.Content.Library;
using Selmelin.WPF.Common.Models.Content.Mocktest;
using Selmelin.WPF.Common.Services.System;
using Selmelin.WPF.Common.ViewModels.Base;

namespace Selmelin.Learning.Library.ViewModels.Phases.Mock;

/// <summary>
/// 모의고사 단어 3단계 — 「지문 속 낱말 학습」 그대로.<br/>
/// ① 읽고 배우기(문장·지문 속 밑줄 단어를 눌러서 뜻 보기·소리 듣기 = 학습자료실 ReadViewModel) →
/// ② 단어 연습(뜻 보고 따라 쓰기 = LibraryWordWriteViewModel) →
/// ③ 단어 시험(지문 속 뜻 고르기 = LibraryWordTestViewModel).
/// </summary>
public sealed class LibraryMockWordsViewModel : BaseViewModel
{
    public const string StagePractice = "Practice";
    public const string StageWrite    = "Write";
    public const string StageTest     = "Test";
    public const string StageEnd      = "End";

    /// <summary>시간 배율 — 기본 1.0</summary>
    public double PaceScale { get; init; } = 1.0;

    private readonly Func<int, Task> _saveScore;
    /// <summary>밑줄 단어 발음 재생 — 미지정이면 소리 없음</summary>
    private readonly Func<string, CancellationToken, Task>? _playSound;

    /// <summary>방금 낸 소리 — 새로 눌리면 이 소리만 멈춘다</summary>
    private CancellationTokenSource? _soundCts;

    // ① — 읽으면서 본 낱말 칸용
    public ObservableCollection<LibraryWordChip> Chips { get; } = [];

    public LibraryMockWordsViewModel(
        MocktestPassage passage,
        int             levelNo,
        int             dayNo,
        ISoundEffectPlayer sounds,
        Func<int, Task> saveScore,
        Func<Task>      next,
        Action          exit,
        string          nextText = "다음 학습",
        Random?         random = null,
        Func<string, CancellationToken, Task>? playSound = null)
    {
        _saveScore = saveScore;
        _playSound = playSound;

        LevelText = $"LEVEL {levelNo} · 제 {dayNo} 회";
        TitleText = $"{passage.QueFrom}번 지문 단어";
        PaperLine = $"전국모의고사 · {passage.ExamYear}년 {passage.ExamMonth}월";

        // 낱말 — 뜻이 있는 것만
        Words = passage.Words.Where(w => w.Word.Length > 0 && w.Meaning.Length > 0)
                             .Select((w, i) => new MockWordItem(w, i + 1, Toggle)).ToList();
        // Chips are index-aligned with Words. RefreshLeft reads Chips[i] against Words[i] and
        // against the i-th test question.
        foreach (var w in Words) Chips.Add(new LibraryWordChip(w.No));

        // 지문을 한 줄씩 잘라 낱말만 단추로
        Chunks = BuildChunks(passage, Words);

        Steps =
        [
            new(1, "단어 연습",  $"밑줄 단어 {Words.Count}개 · 눌러서 외우기"),
            new(2, "단어 연습2", $"한 단어씩 · 뜻 보고 따라 쓰기 {Words.Count}개"),
            new(3, "단어 시험",  $"문장 속 단어 · 뜻 고르기 {Words.Count}문제"),
        ];

        StartWriteCommand = new RelayCommand(StartWrite);
        StartTestCommand  = new RelayCommand(StartTest);
        AgainCommand      = new RelayCommand(Restart);
        NextActivityCommand = new RelayCommand(async () =>
        {
            // 다음 학습 — 남은 단어 소리 · 타자 소리를 끊고 다음 활동으로 (학습자료실 WordsViewModel 과 같다)
            Stop();
            await next();
        });
        ExitCommand       = new RelayCommand(() => { Stop(); exit(); });

        // 시험 — NoSound: 시험 중에는 소리를 내지 않는다
        Test  = new LibraryWordTestViewModel(
            NoSound, sounds, random ?? Random.Shared, () => PaceScale,
            RefreshLeft, OnTestFinished, AgainCommand, NextActivityCommand,
            false) { NextText = nextText };

        // 단어 연습 2
        Write = new LibraryMockWordWriteViewModel(sounds, () => PaceScale, RefreshLeft, _playSound);

        // This must come after Steps, Words, Chips, Write and Test are assigned, because the
        // setter walks Steps and calls RefreshLeft.
        Stage = StagePractice;
    }

    /// <summary>모의고사에 낱말 시험이 성립하는지 — 학습자료실 LibraryViewModel.CanOpen 과 같은 잣대</summary>
    public static bool CanOpen(MocktestPassage passage)
        => LibraryWordTestViewModel.HasEnough(
               passage.Words.Where(w => w.Word.Length > 0).Select(w => w.Meaning));

    /// <summary>시험할 때 발음을 내지 않는다(Play 전부 멈춤) — 학습자료실과 같다</summary>
    private static Task NoSound(LibraryWord word, CancellationToken ct) => Task.CompletedTask;

    // ===== 단계 머리 ====================================================

    public string LevelText { get; }
    /// <summary>가운데 1행</summary>
    public string TitleText { get; }
    /// <summary>가운데 2행</summary>
    public string PaperLine { get; }
    public IReadOnlyList<LibraryWordStep> Steps { get; }
    public IReadOnlyList<MockWordItem> Words { get; }
    public IReadOnlyList<MockPassageChunk> Chunks { get; }

    private string _stage = "";
    public string Stage
    {
        get => _stage;
        private set
        {
            // The equality check keeps repeated assignments from rebuilding step looks and
            // counters. _stage starts as "" so that the constructor's first assignment always
            // passes it.
            if (_stage == value) return;
            SetProperty(ref _stage, value);

            var now = Stage switch
            {
                StagePractice => 0,
                StageWrite    => 1,
                StageTest     => 2,
                StageEnd      => 3,
                _ => -1,
            };
            for (var i = 0; i < Steps.Count; i++)
                Steps[i].Look = i < now ? "Done" : i == now ? "Now" : "Todo";

            OnPropertyChanged(nameof(StageLabel));
            OnPropertyChanged(nameof(FootText));
            OnPropertyChanged(nameof(IsEnd));
            OnPropertyChanged(nameof(IsPractice));
            OnPropertyChanged(nameof(IsWrite));
            OnPropertyChanged(nameof(HeadText));
            OnPropertyChanged(nameof(ShowLegend));

            RefreshLeft();
        }
    }

    public bool IsPractice => Stage == StagePractice;
    public bool IsWrite    => Stage == StageWrite;
    public bool IsEnd      => Stage == StageEnd;

    /// <summary>시험이나 결과에서는 칸 색깔 풀이를 내려놓는다</summary>
    public bool ShowLegend => Stage is StageTest or StageEnd;

    public string StageLabel => Stage switch
    {
        StagePractice => "지문 속 학습할 단어들",
        StageWrite    => "한 단어씩 따라 쓰기",
        _             => "단어 시험",
    };

    public string HeadText => Stage switch
    {
        StagePractice => "밑줄 친 단어들을 눌러서 외우세요.",
        StageWrite    => "뜻을 보고 아래 칸에 똑같이 따라 쓰세요.",
        _             => "",
    };

    public string FootText => Stage switch
    {
        StagePractice => "파란 밑줄은 문장 안에서 쪼개지고 · 노란 밑줄은 뜻이 나와요 · 본 단어에는 ✓",
        StageWrite    => "노란 칸의 뜻을 보고 똑같이 쓰고 Enter — 단어 뜻까지 쓰면 다음 단어로 넘어가요",
        _             => "노랑 단어의 뜻을 골라요 · 한 문제에 한 번만 · 틀리면 정답을 보여 주고 저절로 다음 문제로",
    };

    // ===== 단계 머리 좌우 숫자(학습자료실 StageHead 와 같다) =================

    private string _counterLeft  = "";
    private string _counterRight = "";
    public string CounterLeft  { get => _counterLeft;  private set => SetProperty(ref _counterLeft, value); }
    public string CounterRight { get => _counterRight; private set => SetProperty(ref _counterRight, value); }

    // ===== ① 읽고 배우기 ====================================================

    /// <summary>본 낱말 수 — 화살표 자리의 굵은 숫자(분모는 WordCountText)</summary>
    private string _seenCountText = "0";
    public string SeenCountText { get => _seenCountText; private set => SetProperty(ref _seenCountText, value); }
    public string WordCountText => $"/ {Words.Count}";

    public bool AllSeen => Words.All(w => w.Seen);

    // ===== ② 단어 연습 2 ====================================================

    public LibraryMockWordWriteViewModel Write { get; }

    // ===== ③ 단어 시험 ======================================================

    public LibraryWordTestViewModel Test { get; }

    // ===== 명령 ============================================================

    public ICommand StartWriteCommand    { get; }
    public ICommand StartTestCommand     { get; }
    public ICommand AgainCommand         { get; }
    public ICommand NextActivityCommand  { get; }
    public ICommand ExitCommand          { get; }

    /// <summary>낱말 단추 — 누른 것만 열리고 나머지는 닫힌다(왔다 갔다 할 수 있다)</summary>
    private void Toggle(MockWordItem item)
    {
        // Word buttons respond only in stage ①. Later stages reuse the same items and their open
        // state.
        if (Stage != StagePractice) return;

        // The new state is read before the other words are closed, so tapping an open word closes
        // it. At most one word is open at a time.
        var open = !item.IsOpen;
        foreach (var w in Words)
            if (!ReferenceEquals(w, item)) w.IsOpen = false;
        item.IsOpen = open;

        // 열릴 때 낱말 소리
        if (open) PlaySound(item);

        // 보기만 해도 학습한 것으로 친다
        if (open && !item.Seen)
        {
            item.Seen = true;
            OnPropertyChanged(nameof(AllSeen));
        }

        RefreshLeft();
    }

    /// <summary>낱말 단추가 낸 발음 — 학습자료실의 강세 단어 소리와 같은 자리</summary>
    private async void PlaySound(MockWordItem item)
    {
        // The previous sound is cancelled before the early return, so any new tap silences it even
        // when this word has no audio.
        _soundCts?.Cancel();
        if (_playSound is null || item.AudioUrl.Length == 0) return;

        // The field always holds the newest source, so a later tap cancels only this playback.
        var cts = _soundCts = new CancellationTokenSource();
        // The method is async void, so every failure is caught here. Cancellation is expected when
        // another word is tapped.
        try   { await _playSound(item.AudioUrl, cts.Token); }
        catch (OperationCanceledException) { }
        catch (Exception ex) { AppLog.Warn($"[Library] 모의고사 낱말 소리 실패 — {item.Word}", ex); }
    }

    /// <summary>① → ② — 뜻을 다 본 뒤에만 단어 연습으로 넘어간다.</summary>
    private void StartWrite()
    {
        // Moving on requires every word to have been opened at least once.
        if (Stage != StagePractice || !AllSeen) return;
        foreach (var w in Words) w.IsOpen = false;
        _soundCts?.Cancel();

        // The stage changes before Write.Start, so the header and counters switch first. Write's
        // own progress callback then lands in the write stage.
        Stage = StageWrite;
        Write.Start(Words);
    }

    /// <summary>② → ③ — 단어를 다 썼으면 시험으로 넘어간다</summary>
    private void StartTest()
    {
        if (Stage != StageWrite || !Write.IsAllDone) return;
        Write.Stop();

        Stage = StageTest;
        // Cards are passed in Words order. RefreshLeft relies on question i matching chip i.
        Test.Start(Words.Select(w => w.Card).ToList());
    }

    /// <summary>
    /// ③ 끝 → 결과 — 점수를 직접 기록한다.
    /// 기록에 실패해도 결과 화면은 그대로 뜬다.
    /// </summary>
    private void OnTestFinished()
    {
        Stage = StageEnd;
        // Saving is fire-and-forget. The end screen is already shown, and a failed save is only
        // logged.
        _ = SaveAsync(Test.Score);
    }

    private async Task SaveAsync(int score)
    {
        try { await _saveScore(score); }
        catch (Exception ex) { AppLog.Warn("[Library] 모의고사 단어 시험 기록 실패 — 결과 화면은 그대로", ex); }
    }

    /// <summary>시험 문제별 기록 줄</summary>
    public IReadOnlyList<LibraryLogRecord> LogLines()
        => Test.Questions
               .Select(q => new LibraryLogRecord
               {
                   StepCode   = "WORD",
                   ItemNo     = q.Item.No,
                   ItemText   = q.Card.Word,
                   MyAnswer   = q.Item.Picked is null ? null
                                : q.Item.Options.FirstOrDefault(o => o.Value == q.Item.Picked)?.Text ?? q.Item.Picked,
                   Answer     = q.Card.Meaning,
                   IsCorrect  = q.Item.Picked is null ? null : q.Item.IsRight,
                   Score      = q.Item.Picked is null ? null : q.Item.IsRight ? 100 : 0,
               })
               .ToList();

    private void Restart()
    {
        // Test and Write are reset before the stage change, so RefreshLeft never reads stale
        // state. Seen marks are kept, so ② can be reached again at once.
        Test.Reset();
        Write.Reset();
        foreach (var w in Words) w.IsOpen = false;
        Stage = StagePractice;
    }

    // ===== 화면 동기(칸 색깔 · 머리 숫자) ======================================

    private void RefreshLeft()
    {
        if (Stage == StagePractice)
        {
            for (var i = 0; i < Chips.Count; i++)
                Chips[i].Look = Words[i].IsOpen ? "Now"
                              : Words[i].Seen   ? "Seen"
                              :                   "Upcoming";

            CounterLeft  = "본 단어";
            // This counts the same Seen total as SeenCountText, once for the header and once for
            // the big number.
            CounterRight = $"{Words.Count(w => w.Seen)} / {Words.Count}";
            SeenCountText = Words.Count(w => w.Seen).ToString();
            return;
        }

        // The write stage leaves chips and counters untouched. They keep whatever stage ① last
        // set.
        if (Stage == StageWrite) return;   // 단어 연습 — 칸 풀이는 없다(학습자료실과 같다)

        var qs = Test.Questions;
        // The bound on qs.Count guards against a test not yet started, or one with fewer questions
        // than chips.
        for (var i = 0; i < Chips.Count && i < qs.Count; i++)
            Chips[i].Look = qs[i].Item.Chip switch
            {
                "Right" => "Right",
                "Wrong" => "Wrong",
                "Now"   => "Now",
                _       => "Upcoming",
            };

        CounterLeft  = Stage == StageEnd ? "단어 시험 끝" : $"단어 시험 · 맞힌 문제 {Test.RightCount}";
        // QuestionIndex is 0-based, so it shows 1-based during the test. At the end the right
        // count is shown instead.
        CounterRight = Stage == StageEnd ? $"{Test.RightCount} / {qs.Count}" : $"{Test.QuestionIndex + 1} / {qs.Count}";
    }

    // ===== 닫기 ============================================================

    /// <summary>창을 닫는다 — 단어 소리·타자 소리를 끊는다</summary>
    public void Stop()
    {
        // Cancelling the word sound and stopping both sub-views ends all audio, whatever the
        // current stage.
        _soundCts?.Cancel();
        Write.Stop();
        Test.Stop();
    }

    // ===== 지문을 낱말 단위로 자르기(순수 함수) ==================================

    /// <summary>
    /// 지문 속에서 낱말이 나오는 자리 — <b>밑줄은 단어에만</b>(문장·단어 단위로 줄을 자르지 않는다).<br/>
    /// 공백으로 낱말을 나누고, 그 자리에서 시작하는 학습 단어가 있으면 그 낱말을 잘라 밑줄·뜻을 단다.
    /// </summary>
    public static List<MockPassageChunk> BuildChunks(MocktestPassage passage, IReadOnlyList<MockWordItem> words)
    {
        var result = new List<MockPassageChunk>();

        foreach (var sent in passage.Sentences.OrderBy(x => x.SentenceNo))
        {
            var line = sent.EngText;

            // 이 문장에 짝지어진 낱말을 단어 경계로 찾는다(겹치면 먼저 찾은 쪽이 남는다).
            var spans = new List<(int Start, int End, MockWordItem Word)>();
            foreach (var w in words.Where(x => x.SentenceId == sent.SentenceId))
            {
                // The lookarounds stop only at ASCII letters, so "art" will not match inside
                // "start" but can match before a digit or apostrophe. Only the first occurrence in
                // the sentence is used.
                var m = System.Text.RegularExpressions.Regex.Match(line,
                    "(?<![A-Za-z])" + System.Text.RegularExpressions.Regex.Escape(w.Word) + "(?![A-Za-z])");
                if (!m.Success) continue;
                // If this match overlaps a span already taken, it is skipped. The word then gets
                // no sentence context and no underline in this sentence.
                if (spans.Any(p => m.Index < p.End && p.Start < m.Index + m.Length)) continue;
                spans.Add((m.Index, m.Index + m.Length, w));
                // Records the sentence and the match position on the word, so later stages can
                // show it in its sentence.
                w.WithSentence(new LibrarySentenceLine(new LibrarySentence
                {
                    SentenceNo = sent.SentenceNo, EngText = line, KorText = sent.KorText,
                }), new LibraryReadWord(0, m.Index, m.Length, w.Word, w.Meaning, null));
            }

            var pos = 0;
            var s = line;
            while (pos < s.Length)
            {
                while (pos < s.Length && s[pos] == ' ') pos++;
                if (pos >= s.Length) break;
                var end = s.IndexOf(' ', pos); if (end < 0) end = s.Length;

                // A learning word belongs to this token when its match starts inside it. A
                // punctuation prefix such as "(" then becomes Pre, and the word need not start the
                // token.
                var cover = spans.FirstOrDefault(p => p.Start < end && pos <= p.Start);
                if (cover.Word is not null)
                {
                    // A multi-word entry can run past the first space, so the chunk widens to the
                    // match end. Post then runs to the next space, so trailing punctuation stays
                    // with the word. For example, in "the world, again" the entry "world" at 4..9
                    // gives Pre "", Word "world", Post ",".
                    end = Math.Max(end, cover.End);      // 낱말 끝까지
                    var afterCover = s.IndexOf(' ', end); if (afterCover < 0) afterCover = s.Length;
                    result.Add(new MockPassageChunk(s[pos..cover.Start], cover.Word, s[cover.End..afterCover]));
                    pos = afterCover;
                }
                else
                {
                    result.Add(new MockPassageChunk(s[pos..end], null, ""));
                    pos = end;
                }
            }
        }
        return result;
    }

    // ===== 미리보기 =======================================================

    /// <summary>① — 단어 seen 개를 본 상태</summary>
    public void PreviewPractice(string openWord, int seen)
    {
        // Restart returns to ① first. Seen is set afterwards, so the forced state is not lost.
        Restart();
        for (var i = 0; i < Words.Count; i++) Words[i].Seen = i < seen;
        var open = Words.FirstOrDefault(x => x.Word == openWord);
        // Toggle opens the word and plays its sound as a real tap would. An unknown word leaves
        // every word closed.
        if (open is not null) Toggle(open);
        OnPropertyChanged(nameof(AllSeen));
        RefreshLeft();
    }

    /// <summary>② — 한 단어씩 따라 쓰기</summary>
    public void PreviewWrite(int index, int step, bool wrong)
    {
        // Later stages assume every word was seen and none is open, as after a real pass through
        // ①.
        foreach (var w in Words) { w.Seen = true; w.IsOpen = false; }
        Stage = StageWrite;
        Write.Preview(Words, index, step, wrong);
    }

    /// <summary>③ — 단어 시험</summary>
    public void PreviewTest(int index, string kind, bool end, IReadOnlyList<bool> right)
    {
        foreach (var w in Words) { w.Seen = true; w.IsOpen = false; }
        Stage = StageTest;
        Test.Preview(Words.Select(x => x.Card).ToList(), index, kind, end, right);
    }
}
