/*
 * Drives a page-by-page translation exercise: sentence lines are written chunk by chunk and
 * activated one at a time through CurrentIndex, and each finished line is sent for grading in the
 * background. The view supplies page start indices through SetPages, and two-page spreads are
 * derived from them. Finishing the last line on a spread schedules a delayed flip, held in one
 * cancellation source that manual paging, restart, preview and Stop cancel. ShowResultAsync waits
 * for outstanding grades and retries missing ones, then FinishAll averages the scores, counts
 * chunk kinds and reports the score through Scored.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using Selmelin.Shared.Scoring;
using Selmelin.Learning.Kit.Audio.Playback;
using Selmelin.WPF.Common.Models.Content.Library;
using Selmelin.WPF.Common.ViewModels.Base;
using Selmelin.WPF.Common.Services.Network.ApiClients;
using Selmelin.WPF.Common.Services.System;

namespace Selmelin.Learning.Library.ViewModels.Phases;

public sealed class LibraryTranslateViewModel : BaseViewModel
{
    /// <summary>
    /// Grades one sentence from its id, the line's cut positions and its answers; a null result
    /// means no grade came back, which GradeLineAsync logs and leaves for a later retry.
    /// </summary>
    public delegate Task<LibraryTranslationGrade?> GradeFunc(
        long sentenceId, IReadOnlyList<int> cuts, IReadOnlyList<string> answers);

    private readonly GradeFunc _grade;
    private readonly ISoundEffectPlayer _sounds;
    private readonly Func<Task> _nextActivity;

    /// <summary>
    /// Sorts the book's sentences by SentenceNo and drops those with no English chunks, so a book
    /// with none yields an empty exercise.
    /// </summary>
    public LibraryTranslateViewModel(
        LibraryBookPackage book,
        string shelfHeading,
        GradeFunc grade,
        ISoundEffectPlayer sounds,
        Func<Task> nextActivity,
        Action exit) : this(
        book.Book.Title,
        book.Book.TitleKor,
        shelfHeading,
        book.Sentences.OrderBy(s => s.SentenceNo).Where(s => s.EngChunks.Length > 0).Select(TranslateSentence.From),
        grade, sounds, nextActivity, exit)
    {
    }

    public LibraryTranslateViewModel(
        string title,
        string titleKor,
        string shelfHeading,
        IEnumerable<TranslateSentence> sentences,
        GradeFunc grade,
        ISoundEffectPlayer sounds,
        Func<Task> nextActivity,
        Action exit)
    {
        Title = title;
        TitleKor = titleKor;
        ShelfHeading = shelfHeading;
        foreach (TranslateSentence sentence in sentences)
            Lines.Add(new LibraryTranslateLine(sentence, Lines.Count) { CutsChanged = OnCutsChanged });
        _grade = grade;
        _sounds = sounds;
        _nextActivity = nextActivity;
        // Both page commands go through GoSpread, which ignores moves outside 0..MaxSpread.
        PrevPageCommand = new RelayCommand(() => GoSpread(SpreadIndex - 1), null);
        NextPageCommand = new RelayCommand(() => GoSpread(SpreadIndex + 1), null);
        ResultCommand = new RelayCommand(() => { _ = ShowResultAsync(); }, null);
        AgainCommand = new RelayCommand(RestartAll, null);
        // Stop runs first so a pending flip cannot change the spread after leaving.
        NextActivityCommand = new RelayCommand(async () => { Stop(); await _nextActivity(); }, null);
        ExitCommand = new RelayCommand(() => { Stop(); exit(); }, null);
    }

    public string Title { get; }
    public string TitleKor { get; }
    public string ShelfHeading { get; }

    public string FolioText { get; init; } = "Selmelin Explorer";
    public ObservableCollection<LibraryTranslateLine> Lines { get; } = [];

    /// <summary>넘김을 기다리는 시간의 배율.</summary>
    public double PaceScale { get; init; } = 1d;
    public string AreaName { get; init; } = "논픽션";
    public string NextText { get; init; } = "다음 학습";

    /// <summary>
    /// Base wait before an automatic flip, scaled by PaceScale through Pace.
    /// </summary>
    const int FlipDelayMs = 650;

    /// <summary>
    /// Index of the first line on each page, ascending; until SetPages is called, all lines sit on
    /// one page.
    /// </summary>
    private List<int> _pageStarts = [0];

    /// <summary>
    /// Holds -1 before Begin and equals Lines.Count after the last line is finished, so callers
    /// clamp it.
    /// </summary>
    private int _currentIndex = -1;
    public int CurrentIndex { get => _currentIndex; private set => SetProperty(ref _currentIndex, value); }
    public int DoneCount => Lines.Count(l => l.IsDone);
    public string DoneText => DoneCount.ToString();
    public string TotalText => $" / {Lines.Count}";
    public bool AllDone => Lines.Count > 0 && Lines.All(l => l.IsDone);

    public const string KindWrite = "Write";
    public const string KindGrading = "Grading";
    public const string KindEnd = "End";
    public const string KindEmpty = "Empty";
    private string _statusKind = KindWrite;
    public string StatusKind
    {
        get => _statusKind;
        private set
        {
            // Returns early so the three derived flags are raised only on a real change.
            if (_statusKind == value) return;
            SetProperty(ref _statusKind, value);
            OnPropertyChanged(nameof(IsWrite)); OnPropertyChanged(nameof(IsGrading)); OnPropertyChanged(nameof(IsEnd));
        }
    }
    /// <summary>
    /// Grading still counts as writing, so IsWrite stays true while results are awaited.
    /// </summary>
    public bool IsWrite => StatusKind is KindWrite or KindGrading;
    public bool IsGrading => StatusKind == KindGrading;
    public bool IsEnd => StatusKind == KindEnd;

    /// <summary>쪽마다 첫 줄 번호를 받아 둔다 — 넘김을 기다리는 중이 아니면 지금 적는 자리가 든 펼침으로 맞춘다.</summary>
    public void SetPages(IReadOnlyList<int> starts)
    {
        _pageStarts = starts.Count > 0 ? starts.ToList() : [0];
        int line = _cts == null ? SpreadOf(Math.Clamp(Math.Max(0, CurrentIndex), 0, Math.Max(0, Lines.Count - 1)))
            : SpreadIndex;
        SpreadIndex = Math.Clamp(line, 0, SpreadCount - 1);
        RaisePages();
    }

    public int PageCount => _pageStarts.Count;
    /// <summary>
    /// Two pages per spread, rounded up: 3 pages give 2 spreads.
    /// </summary>
    public int SpreadCount => (PageCount + 1) / 2;

    private int _spreadIndex;
    public int SpreadIndex
    {
        get => _spreadIndex;
        private set
        {
            SetProperty(ref _spreadIndex, value);
            RaisePages();
        }
    }

    /// <summary>
    /// Spread s shows pages 2s and 2s+1, e.g. spread 1 shows pages 2 and 3, labelled 3–4.
    /// </summary>
    public IReadOnlyList<LibraryTranslateLine> LeftPage => PageLines(SpreadIndex * 2);
    public IReadOnlyList<LibraryTranslateLine> RightPage => PageLines(SpreadIndex * 2 + 1);
    public string LeftPageNo => (SpreadIndex * 2 + 1).ToString();
    /// <summary>
    /// Empty when the spread has no right page, as on the last spread of an odd page count.
    /// </summary>
    public string RightPageNo => SpreadIndex * 2 + 1 < PageCount ? (SpreadIndex * 2 + 2).ToString() : "";
    public string PageText => SpreadIndex * 2 + 1 < PageCount
        ? $"{SpreadIndex * 2 + 1}–{SpreadIndex * 2 + 2}" : $"{SpreadIndex * 2 + 1}";
    public string PageAllText => $" 쪽 / {PageCount}";
    public bool HasNextSpread => SpreadIndex < SpreadCount - 1;
    /// <summary>
    /// Lights only when another spread exists and every line on the current spread is done.
    /// </summary>
    public bool IsNextLit => HasNextSpread && PageLinesOfSpread(SpreadIndex).All(l => l.IsDone);
    public bool CanPrev => SpreadIndex > 0;
    public bool CanNext => SpreadIndex < MaxSpread;

    /// <summary>다 했다면 마지막 펼침까지, 아니면 지금 적는 자리까지.</summary>
    private int MaxSpread => AllDone ? SpreadCount - 1
        : SpreadOf(Math.Clamp(CurrentIndex, 0, Math.Max(0, Lines.Count - 1)));

    private int SpreadOf(int line)
    {
        int page = 0;
        for (int i = 0; i < _pageStarts.Count; i++) if (_pageStarts[i] <= line) page = i;
        return page / 2;
    }

    private IReadOnlyList<LibraryTranslateLine> PageLines(int page)
    {
        if (page >= _pageStarts.Count) return [];
        // A page runs to the next page's start, or to the end of Lines for the last page; the Max
        // keeps a reversed range empty.
        int end = page + 1 < _pageStarts.Count ? _pageStarts[page + 1] : Lines.Count;
        return Lines.Skip(_pageStarts[page]).Take(Math.Max(0, end - _pageStarts[page])).ToList();
    }

    private IEnumerable<LibraryTranslateLine> PageLinesOfSpread(int spread) =>
        PageLines(spread * 2).Concat(PageLines(spread * 2 + 1));

    private void GoSpread(int spread)
    {
        // Cancels any pending flip so it cannot override the spread chosen here.
        if (spread < 0 || spread > MaxSpread || spread == SpreadIndex) return;
        Cancel();
        SpreadIndex = spread;
    }

    private void RaisePages()
    {
        OnPropertyChanged(nameof(LeftPage)); OnPropertyChanged(nameof(RightPage));
        OnPropertyChanged(nameof(LeftPageNo)); OnPropertyChanged(nameof(RightPageNo));
        OnPropertyChanged(nameof(PageText)); OnPropertyChanged(nameof(PageAllText));
        OnPropertyChanged(nameof(HasNextSpread)); OnPropertyChanged(nameof(IsNextLit)); OnPropertyChanged(nameof(CanPrev)); OnPropertyChanged(nameof(CanNext));
    }
    public ICommand PrevPageCommand { get; }
    public ICommand NextPageCommand { get; }

    /// <summary>첫 문장을 건다.</summary>
    public void Begin()
    {
        // With no lines there is nothing to activate, so the status shows the empty state.
        if (Lines.Count == 0) { StatusKind = KindEmpty; return; }
        Activate(0);
    }

    private void Activate(int index)
    {
        CurrentIndex = index;
        // Past the last line nothing is activated, but counts are still raised so AllDone and
        // CanNext update; an active line needs at least one chunk.
        if (index < Lines.Count)
        {
            Lines[index].State = TranslateState.Active;
            Lines[index].Chunks[0].RequestFocus();
        }
        RaiseCounts();
    }

    private void OnCutsChanged(LibraryTranslateLine line)
    {
        // 비어 있는 첫 자리로 옮기고, 없으면 맨 뒤에.
        var target = line.Chunks.FirstOrDefault(c => c.Answer.Trim().Length == 0) ?? line.Chunks[^1];
        target.RequestFocus();
    }

    public void Enter(LibraryTranslateChunk chunk)
    {
        LibraryTranslateLine line = chunk.Line;
        if (!IsWrite || !line.IsActive) return;
        // An empty chunk is flagged and keeps focus, and a filled chunk that is not last passes
        // focus on. Only Enter on the last chunk checks the whole line.
        if (chunk.Answer.Trim().Length == 0) { chunk.IsEmpty = true; chunk.RequestFocus(); return; }
        if (chunk.Order < line.Chunks.Count - 1) { line.Chunks[chunk.Order + 1].RequestFocus(); return; }

        // Any blank chunk blocks finishing: all blanks are flagged and the first one takes focus.
        var empties = line.Chunks.Where(c => c.Answer.Trim().Length == 0).ToList();
        if (empties.Count > 0)
        {
            foreach (LibraryTranslateChunk chunkEmpty in empties)
                chunkEmpty.IsEmpty = true;
            empties[0].RequestFocus();
            return;
        }

        FinishLine(line);
    }

    private void FinishLine(LibraryTranslateLine line)
    {
        line.State = TranslateState.Done;
        // Grading is started but not awaited; the task is kept on the line so ShowResultAsync can
        // wait for it.
        line.Grading = GradeLineAsync(line);
        int next = line.Index + 1;
        // The flip is decided before Activate moves CurrentIndex, by comparing the next line's
        // spread with the one shown.
        bool flip = next < Lines.Count && SpreadOf(next) != SpreadIndex;
        Activate(next);
        RaisePages();
        if (flip) _ = FlipSoonAsync(SpreadOf(next));
    }

    private async Task FlipSoonAsync(int spread)
    {
        Cancel();
        // Each flip owns a fresh source stored in _cts, so a later Cancel or a newer flip cancels
        // this one.
        CancellationTokenSource cts = _cts = new();
        CancellationToken ct = cts.Token;
        try
        {
            // A paced delay of zero skips the wait and flips at once.
            if (Pace(FlipDelayMs) > 0) await Task.Delay(Pace(FlipDelayMs), ct);
            ct.ThrowIfCancellationRequested();
            // Clears _cts only if no newer flip has replaced it; a cancelled wait throws instead,
            // and the spread is left unchanged.
            if (ReferenceEquals(_cts, cts)) _cts = null;
            SpreadIndex = spread;
        }
        catch (OperationCanceledException) { }
    }

    private async Task GradeLineAsync(LibraryTranslateLine line)
    {
        try
        {
            // Failures are only logged: the line stays ungraded, and ShowResultAsync asks again.
            LibraryTranslationGrade? grade = await _grade(line.Source.SentenceId, line.Cuts.ToList(), line.Answers);
            if (grade != null) line.Grade = grade;
            else AppLog.Warn($"[Library] 해석 채점 못 받음 — 결과 보기 때 다시 묻는다 (문장 {line.Source.SentenceId})", null);
        }
        catch (Exception ex) { AppLog.Warn($"[Library] 해석 채점 오류 — 결과 보기 때 다시 묻는다 (문장 {line.Source.SentenceId})", ex); }
    }

    private void RaiseCounts()
    {
        OnPropertyChanged(nameof(DoneCount));
        OnPropertyChanged(nameof(DoneText));
        OnPropertyChanged(nameof(AllDone));
        OnPropertyChanged(nameof(IsNextLit));
        OnPropertyChanged(nameof(CanNext));
    }
    public ICommand ResultCommand { get; }
    public ICommand AgainCommand { get; }
    public ICommand NextActivityCommand { get; }
    public ICommand ExitCommand { get; }

    private int _score;
    public int Score
    {
        get => _score;
        private set
        {
            SetProperty(ref _score, value);
            OnPropertyChanged(nameof(ScoreText)); OnPropertyChanged(nameof(ScoreDash)); OnPropertyChanged(nameof(ScoreTier));
        }
    }
    public string ScoreText => LibraryBookStartViewModel.PointText(Score);
    public string ScoreTier => LibraryReadAlongLine.TierOf(Score);
    /// <summary>
    /// Two-value dash pattern: the drawn part is ringDash scaled by Score clamped to 0–100, e.g. 50
    /// gives about 19.02, followed by a gap of ringDash + 1. Freezing makes the collection
    /// unmodifiable.
    /// </summary>
    public System.Windows.Media.DoubleCollection ScoreDash
    {
        get
        {
            const double ringDash = 38.04817769347638;
            System.Windows.Media.DoubleCollection d = [ringDash * Math.Clamp(Score, 0, 100) / 100, ringDash + 1];
            d.Freeze();
            return d;
        }
    }
    public int GoodCount { get; private set; }
    public int MidCount { get; private set; }
    public int LowCount { get; private set; }
    public string AverageLine => $"문장 {Lines.Count}개의 평균";

    public async Task ShowResultAsync()
    {
        // Runs only when all lines are done and only from the Write state, so a second call during
        // grading or after the end does nothing.
        if (!AllDone || StatusKind != KindWrite) return;
        Cancel();
        StatusKind = KindGrading;
        try
        {
            // Lines without a stored task count as finished. Lines still ungraded after the wait
            // get one more request, and any error falls through to showing what has arrived.
            await Task.WhenAll(Lines.Select(l => l.Grading ?? Task.CompletedTask));
            var ungraded = Lines.Where(l => !l.IsGraded).ToList();
            if (ungraded.Count > 0) await Task.WhenAll(ungraded.Select(GradeLineAsync));
        }
        catch (Exception ex) { AppLog.Warn("[Library] 해석 결과 기다리기 오류 — 받은 것까지로 결과를 보여 준다", ex); }
        FinishAll();
    }

    /// <summary>있으면 결과가 나올 때 점수를 넘겨 남긴다.</summary>
    public Func<int, Task>? Scored { get; set; }

    /// <summary>
    /// Only graded lines are logged, with 1-based item and chunk numbers and the English chunks
    /// joined by spaces.
    /// </summary>
    public IReadOnlyList<LibraryLogRecord> LogLines() => Lines.Where(l => l.IsGraded).Select(l =>
        new LibraryLogRecord { StepCode = "TRANSLATE", ItemNo = l.Index + 1, ItemText = string.Join(" ", l.Source.EngChunks), Score = l.Score,
            Chunks = l.Groups.Select((g, i) => new LibraryLogChunkRecord { ChunkNo = i + 1, EngText = g.Eng, MyAnswer = g.Mine, Answer = g.Answer, Score = g.Score }).ToList() }).ToList();

    private static async Task SaveScoreAsync(Func<int, Task> save, int score)
    {
        // A failed save is only logged, so the result screen is unaffected.
        try { await save(score); }
        catch (Exception ex) { AppLog.Warn("[Library] 해석 점수 남기기 실패 — 결과 화면은 그대로", ex); }
    }

    private void RestartAll()
    {
        // The pending flip is cancelled before the lines reset; SpreadIndex returns to 0 and Begin
        // activates the first line again.
        Cancel();
        foreach (LibraryTranslateLine line in Lines) line.Reset();
        Score = 0;
        StatusKind = KindWrite;
        SpreadIndex = 0;
        Begin();
        RaisePages();
    }

    /// <summary>
    /// Scales a delay by PaceScale and rounds: 650 ms at 1.5 gives 975, and at 0 gives 0.
    /// </summary>
    private int Pace(int ms) => (int)Math.Round(ms * PaceScale);

    /// <summary>적은 답과 채점을 채운 채로 원하는 자리를 바로 보여 준다.</summary>
    public void Preview(int current, IReadOnlyDictionary<int, (int[] Cuts, string[] Answers)> written,
        IReadOnlyDictionary<int, LibraryTranslationGrade> grades, bool end = false)
    {
        Cancel();
        foreach (LibraryTranslateLine line in Lines) line.Reset();
        StatusKind = KindWrite;
        // Each line before current is set Active, filled from written if present, marked Done and
        // given any stored grade. The current line is then activated and filled, and end runs
        // FinishAll straight away.
        for (int i = 0; i < Lines.Count && i < current; i++)
        {
            LibraryTranslateLine line = Lines[i];
            line.State = TranslateState.Active;
            if (written.TryGetValue(i, out var w)) line.SetWritten(w.Cuts, w.Answers);
            line.State = TranslateState.Done;
            if (grades.TryGetValue(i, out LibraryTranslationGrade? grade)) line.Grade = grade;
        }
        Activate(current);
        if (current < Lines.Count && written.TryGetValue(current, out var cur))
            Lines[current].SetWritten(cur.Cuts, cur.Answers);
        // Shows the spread holding current, clamped so an index past the end or an empty book
        // stays in range.
        SpreadIndex = Math.Clamp(SpreadOf(Math.Clamp(current, 0, Math.Max(0, Lines.Count - 1))),
            0, Math.Max(0, SpreadCount - 1));
        RaisePages();
        if (end) FinishAll();
    }

    private CancellationTokenSource? _cts;

    private void Cancel() { _cts?.Cancel(); _cts = null; }

    /// <summary>기다리던 넘김을 끊는다 — 다른 풀이로 바꿀 때 부른다.</summary>
    public void Stop() => Cancel();

    private void FinishAll()
    {
        // Each line refreshes its result properties before the average is taken over the line
        // scores.
        foreach (LibraryTranslateLine line in Lines) line.RaiseResult();
        Score = ScorePercent.AverageOf(Lines.Select(l => l.Score));

        // Counts chunk groups across all lines by their Kind.
        var groups = Lines.SelectMany(l => l.Groups).ToList();
        GoodCount = groups.Count(g => g.Kind == "Good");
        MidCount = groups.Count(g => g.Kind == "Mid");
        LowCount = groups.Count(g => g.Kind == "Low");
        // These counts have private setters without change notice, so they are raised here by
        // hand.
        OnPropertyChanged(nameof(GoodCount)); OnPropertyChanged(nameof(MidCount)); OnPropertyChanged(nameof(LowCount));
        OnPropertyChanged(nameof(AverageLine));

        StatusKind = KindEnd;
        _sounds.Play(SoundEffect.Result);
        // The score save runs without being awaited, and SaveScoreAsync logs its errors.
        if (Scored != null) _ = SaveScoreAsync(Scored, Score);
    }
}
