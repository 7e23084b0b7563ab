/*
 * Runs the book-reading phase. It turns a book's sentences into line objects in sentence-number
 * order and places each glossary word inside one of those sentences. It plays audio through the
 * injected playLine and stopAudio callbacks. Tapping a sentence and play-all share one
 * cancellation source through Restart, so starting either one cancels the other. Every sentence
 * that plays is marked done, and Done only goes ahead once all of them are. The view sends page
 * starts through SetPages, the page follows the playing sentence, and turning the page during
 * play-all pauses it.
 */
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Text.RegularExpressions;
using Selmelin.WPF.Common.ViewModels.Base;
using Selmelin.WPF.Common.Models.Content.Library;
using Selmelin.WPF.Common.Services.System;
using Selmelin.Learning.Library.Services;

namespace Selmelin.Learning.Library.ViewModels.Phases;

/// <summary>읽어 줄 때 화면과 단어 하이라이트가 맞물리도록 단어 하나의 위치.</summary>
public sealed record LibraryReadWord(int SentenceIndex, int Start, int Length, string Word, string Meaning,
    string? Pos)
{
    /// <summary>
    /// Gives bindings an empty string instead of null when there is no part of speech.
    /// </summary>
    public string PosText => Pos ?? "";
}

/// <summary> 책 읽기 단계 화면 상태 ViewModel. </summary>
public sealed class LibraryReadViewModel : BaseViewModel
{
    /// <summary>
    /// Pause between sentences in play-all, scaled by PaceScale: a scale of 0.5 gives 300 ms, and a
    /// scale of 0 skips the delay.
    /// </summary>
    private const int PlayAllGapMs = 600;

    private readonly Func<LibrarySentenceLine, CancellationToken, Task> _playLine;
    private readonly Action _stopAudio;
    /// <summary>
    /// Replaced by Restart and set to null by Cancel, so only the most recent playback holds a live
    /// token.
    /// </summary>
    private CancellationTokenSource? _cts;
    private ImageSource? _picture;
    private ReadMode _mode;
    private bool _showKor;
    private LibraryReadWord? _selectedWord;
    private int _pageIndex;
    /// <summary>
    /// Index of the first sentence on each page. SetPages keeps element 0 equal to 0, so there is
    /// always a page 0.
    /// </summary>
    private int[] _pageStarts = [0];

    public ObservableCollection<LibrarySentenceLine> Lines { get; } = [];

    /// <summary>
    /// -1 means no sentence is playing. _lastIndex keeps the last sentence played, so the Korean
    /// panel still shows it after playback ends.
    /// </summary>
    private int _currentIndex = -1;
    private int _lastIndex = -1;

    public double PaceScale { get; init; } = 1;

    public LibraryReadViewModel(LibraryBookPackage book, string shelfHeading, bool hasAudio,
        Func<LibrarySentenceLine, CancellationToken, Task> playLine, Action stopAudio, Func<Task> done, Action exit)
    {
        Title = book.Book.Title;
        TitleKor = book.Book.TitleKor;
        LevelText = $"SELMELIN EXPLORER · LEVEL {book.Book.Level}";
        PictureLine = string.IsNullOrEmpty(shelfHeading) ? TitleKor : TitleKor + " · " + shelfHeading;
        ShelfHeading = shelfHeading;
        CoverFill = LibraryCoverColors.Cover(book.Book.BookKind, book.Book.Level);
        foreach (var s in book.Sentences.OrderBy(s => s.SentenceNo))
            Lines.Add(new LibrarySentenceLine(s));
        // Runs after Lines is filled, because the search reads each line's English text.
        Words = FindWords(Lines, book.Words);
        HasAudio = hasAudio;
        _playLine = playLine;
        _stopAudio = stopAudio;

        // The task is discarded. Cancellation is caught inside TogglePlayAllAsync.
        PlayAllCommand = new RelayCommand(() => { _ = TogglePlayAllAsync(); });
        ToggleKorCommand = new RelayCommand(() => ShowKor = !ShowKor);
        NextPageCommand = new RelayCommand(() => TurnPage(PageIndex + 1));
        PrevPageCommand = new RelayCommand(() => TurnPage(PageIndex - 1));
        DoneCommand = new RelayCommand(async () =>
        {
            if (!AllHeard) return;          /* 다 못 들었으면 눌러도 아무 일 없음 */
            // Playback is cancelled before the done callback runs.
            Stop();
            await done();
        });
        ExitCommand = new RelayCommand(() => { Stop(); exit(); });
    }

    /// <summary>화면이 글자 크기에 맞춰 나눈 쪽을 알려준다.</summary>
    public void SetPages(IReadOnlyList<int> pageStarts)
    {
        // Picks the sentence to keep on screen, using the old page starts before they are
        // replaced.
        var playingLine = CurrentIndex >= 0 ? CurrentIndex : PageFirst;
        // An empty list, or one that does not start at 0, falls back to a single page. Otherwise
        // the list is copied into a new array.
        _pageStarts = pageStarts.Count == 0 || pageStarts[0] != 0 ? [0] : [.. pageStarts];
        // Sets the field directly and raises the notifications unconditionally, because the page
        // count may change even when the index does not.
        _pageIndex = PageOf(playingLine);
        OnPropertyChanged(nameof(PageIndex));
        OnPageChanged();
    }

    /// <summary>문장이 속한 쪽.</summary>
    private int PageOf(int sentence)
    {
        var page = 0;
        // Returns the last page whose start is at or before the sentence: with starts [0,4,9],
        // sentence 6 gives page 1 and sentence -1 gives page 0.
        for (var i = 0; i < _pageStarts.Length; i++) if (_pageStarts[i] <= sentence) page = i;
        return page;
    }

    /// <summary>재생 중인 문장을 따라 쪽을 넘긴다.</summary>
    private void ShowPageOf(int sentence)
    {
        var page = PageOf(sentence);
        if (page != PageIndex) PageIndex = page;
    }

    private void TurnPage(int page)
    {
        // Out-of-range or unchanged pages are ignored. Single-sentence playback is not paused.
        if (page < 0 || page >= PageCount || page == PageIndex) return;
        if (Mode == ReadMode.All) Pause();          /* 듣는 중에 쪽을 넘기면 멈춘다 */
        PageIndex = page;
    }

    /// <summary>
    /// All these properties depend on _pageStarts and PageIndex, so they are raised together.
    /// </summary>
    private void OnPageChanged()
    {
        OnPropertyChanged(nameof(PageCount));
        OnPropertyChanged(nameof(HasNextPage));
        OnPropertyChanged(nameof(HasPrevPage));
        OnPropertyChanged(nameof(PageNoText));
        OnPropertyChanged(nameof(IsFirstPage));
        OnPropertyChanged(nameof(PageFirst));
        OnPropertyChanged(nameof(PageLast));
    }

    public string Title { get; }
    public string TitleKor { get; }
    public string LevelText { get; }
    public string PictureLine { get; }
    public string ShelfHeading { get; }
    public Brush CoverFill { get; }

    public ImageSource? Picture
    {
        get => _picture;
        set { SetProperty(ref _picture, value); OnPropertyChanged(nameof(HasPicture)); }
    }

    public bool HasPicture => Picture != null;

    public IReadOnlyList<LibraryReadWord> Words { get; }
    public bool HasAudio { get; }

    public ReadMode Mode
    {
        get => _mode;
        private set
        {
            // Returning early avoids raising the dependent notifications when the mode does not
            // change.
            if (_mode == value) return;
            SetProperty(ref _mode, value);
            OnPropertyChanged(nameof(IsPlayingAll));
            OnPropertyChanged(nameof(PlayLabel));
        }
    }

    public bool IsPlayingAll => Mode == ReadMode.All;

    public string PlayLabel => Mode switch
    {
        ReadMode.All => "멈춤",
        ReadMode.Paused => "이어 듣기",
        _ => "전체 듣기"
    };

    public int CurrentIndex
    {
        get => _currentIndex;
        private set
        {
            if (_currentIndex == value) return;
            _currentIndex = value;
            // Leaves at most one line marked current; -1 clears them all.
            for (var i = 0; i < Lines.Count; i++) Lines[i].IsCurrent = (i == value);
            // Only non-negative values reach LastIndex, so clearing the current sentence keeps the
            // Korean text.
            if (value >= 0) LastIndex = value;
            OnPropertyChanged();
            // The page follows playback.
            if (value >= 0) ShowPageOf(value);
        }
    }
    public int LastIndex
    {
        get => _lastIndex;
        private set { if (_lastIndex == value) return; SetProperty(ref _lastIndex, value); OnPropertyChanged(nameof(KorNo)); OnPropertyChanged(nameof(KorText)); }
    }

    /// <summary>
    /// These are computed by scanning and not tracked, so OnHeardChanged must be raised whenever
    /// IsDone changes.
    /// </summary>
    public int HeardCount => Lines.Count(l => l.IsDone);
    /// <summary>
    /// A book with no sentences never counts as all heard, so Done does nothing for it.
    /// </summary>
    public bool AllHeard => Lines.Count > 0 && Lines.All(l => l.IsDone);
    public string HeardText => $"{HeardCount}";
    public string TotalText => $" / {Lines.Count}";

    public bool ShowKor
    {
        get => _showKor;
        private set { SetProperty(ref _showKor, value); OnPropertyChanged(nameof(KorButtonText)); }
    }

    public string KorButtonText => ShowKor ? "해석 숨기기" : "해석 보기";
    /// <summary>
    /// Shown 1-based: LastIndex 2 gives "3".
    /// </summary>
    public string KorNo => LastIndex < 0 ? "–" : $"{LastIndex + 1}";
    public string KorText => LastIndex < 0 ? "문장을 누르면 여기에 우리말 뜻이 나와요" : Lines[LastIndex].Kor;
    public LibraryReadWord? SelectedWord
    {
        get => _selectedWord;
        private set => SetProperty(ref _selectedWord, value);
    }

    public int PageIndex
    {
        get => _pageIndex;
        private set
        {
            if (_pageIndex == value) return;
            SetProperty(ref _pageIndex, value);
            SelectedWord = null;            /* 뜻 풍선은 쪽과 함께 사라진다 */
            OnPageChanged();
        }
    }

    public int PageCount => _pageStarts.Length;
    public bool HasNextPage => PageIndex < PageCount - 1;
    public bool HasPrevPage => PageIndex > 0;
    public string PageNoText => $"{PageIndex + 1}";
    public bool IsFirstPage => PageIndex == 0;

    /// <summary>이 쪽의 첫 문장·마지막 문장 번호(0 기준).</summary>
    public int PageFirst => _pageStarts[PageIndex];
    /// <summary>
    /// The last page runs to the final line, and other pages end one before the next start: with
    /// starts [0,4,9] and 12 lines, page 1 ends at 8 and page 2 at 11.
    /// </summary>
    public int PageLast => PageIndex >= PageCount - 1 ? Lines.Count - 1 : _pageStarts[PageIndex + 1] - 1;

    public ICommand PlayAllCommand { get; }
    public ICommand ToggleKorCommand { get; }
    public ICommand NextPageCommand { get; }
    public ICommand PrevPageCommand { get; }
    public ICommand DoneCommand { get; }
    public ICommand ExitCommand { get; }

    /// <summary>문장을 누르면 그 문장만 들려준다.</summary>
    public void TapSentence(int index)
    {
        if (index < 0 || index >= Lines.Count) return;
        _ = PlayOneAsync(index);
    }

    /// <summary>누른 단어의 풍선을 켜고 끈다 — 다시 누르면 사라진다.</summary>
    public void TapWord(LibraryReadWord word) => SelectedWord = ReferenceEquals(SelectedWord, word) ? null : word;

    private async Task PlayOneAsync(int index)
    {
        // Cancels any playback that is running and stops the audio before taking a new token.
        var ct = Restart();
        SelectedWord = null;
        Mode = ReadMode.One;
        // The sentence is marked heard before the audio plays, so it counts even when it has no
        // audio or the audio fails.
        Hear(index);
        try
        {
            await PlayAsync(Lines[index], ct);
            // When another playback has taken over, Mode and CurrentIndex are left to it.
            if (ct.IsCancellationRequested) return;
            Mode = ReadMode.Idle;
            CurrentIndex = -1;
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>전체 듣기. 멈춘 자리에서 이어 듣고, 끝까지 들으면 처음 자리로 접는다.</summary>
    private async Task TogglePlayAllAsync()
    {
        if (Mode == ReadMode.All)
        {
            Pause();
            return;
        }

        // Resumes from the sentence that was paused, replaying it, because Pause keeps
        // CurrentIndex. From Idle or One it starts at 0.
        var from = Mode == ReadMode.Paused && CurrentIndex >= 0 ? CurrentIndex : 0;
        var ct = Restart();
        SelectedWord = null;
        Mode = ReadMode.All;
        try
        {
            for (var i = from; i < Lines.Count; i++)
            {
                Hear(i);
                await PlayAsync(Lines[i], ct);
                // There is no gap after the last sentence.
                if (i < Lines.Count - 1 && Pace(PlayAllGapMs) > 0)
                    await Task.Delay(Pace(PlayAllGapMs), ct);
                // Stops the loop before the next Hear when cancellation arrives after a line's
                // audio has returned normally.
                ct.ThrowIfCancellationRequested();
            }
            Mode = ReadMode.Idle;
            CurrentIndex = -1;          /* 끝까지 들었으면 처음 자리로 접는다 */
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// CurrentIndex is kept as the point to resume from.
    /// </summary>
    private void Pause()
    {
        Cancel();
        _stopAudio();
        Mode = ReadMode.Paused;
    }

    private void Hear(int index)
    {
        CurrentIndex = index;
        // A line that is already done raises no heard notifications.
        if (Lines[index].IsDone) return;
        Lines[index].IsDone = true;
        OnHeardChanged();
    }

    private void OnHeardChanged()
    {
        OnPropertyChanged(nameof(HeardCount));
        OnPropertyChanged(nameof(HeardText));
        OnPropertyChanged(nameof(AllHeard));
    }

    private async Task PlayAsync(LibrarySentenceLine line, CancellationToken ct)
    {
        // Without audio it returns at once, so play-all moves through the sentences separated only
        // by the gap.
        if (!HasAudio || !line.HasAudio) return;
        // Cancellation is rethrown so callers stop. Any other failure is logged and that sentence
        // is skipped.
        try { await _playLine(line, ct); }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) { AppLog.Warn("[Library] 읽기 문장 소리 실패 — 넘어감", ex); }
    }

    /// <summary>
    /// Math.Round rounds midpoints to even by default. With a scale of 1.5, 600 gives 900.
    /// </summary>
    private int Pace(int ms) => (int)Math.Round(ms * PaceScale);

    /// <summary>연출자용: 읽기 단계를 원하는 모습으로 세운다 — 재생 없이.</summary>
    public void Preview(int heard, int current, ReadMode mode, bool kor, string? word = null)
    {
        Cancel();
        // The first heard lines are marked done and the rest are cleared.
        for (var i = 0; i < Lines.Count; i++) Lines[i].IsDone = i < heard;
        OnHeardChanged();
        // Clamped to the last line: heard 3 gives 2, and a heard count larger than the line count
        // gives Count-1.
        if (heard > 0) LastIndex = Math.Min(heard, Lines.Count) - 1;
        CurrentIndex = current;
        Mode = mode;
        ShowKor = kor;
        // Selects the first word whose text matches exactly.
        SelectedWord = word is null ? null : Words.FirstOrDefault(w => w.Word == word);
    }

    /// <summary>
    /// A token is a letter followed by letters, straight or curly apostrophes, or hyphens, so
    /// "don't" and "well-known" stay whole.
    /// </summary>
    private static readonly Regex Token = new(@"[A-Za-z][A-Za-z'’-]*", RegexOptions.Compiled);
    private static readonly string[] Endings = ["s", "es", "ed", "d", "ing", "er", "est", "ly"];

    /// <summary>
    /// The old token is cancelled and the audio stopped before a new source is issued.
    /// </summary>
    private CancellationToken Restart()
    {
        Cancel();
        _stopAudio();
        _cts = new CancellationTokenSource();
        return _cts.Token;
    }

    private void Cancel()
    {
        _cts?.Cancel();
        _cts = null;
    }

    /// <summary>책을 덮을 때 — 소리를 끊고, 멈춘 상태는 그대로 둔다.</summary>
    public void Stop()
    {
        Cancel();
        _stopAudio();
        // A paused state is kept so that play-all can still resume.
        if (Mode is ReadMode.All or ReadMode.One) Mode = ReadMode.Idle;
    }

    /// <summary>책 속 단어의 뜻까지 붙인다 — 화면은 <see cref="LibraryReadWord"/>만 있으면 띄운다.</summary>
    /// <remarks>
    /// 자리를 못 찾으면 그 단어만 건너뛴다 — 책 하나를 통째로 버리지 않는다.
    /// </remarks>
    internal static IReadOnlyList<LibraryReadWord> FindWords(
        IReadOnlyList<LibrarySentenceLine> lines, IEnumerable<LibraryWord> words)
    {
        var bySentence = new List<LibraryReadWord>();
        // Words are placed in WordNo order, so earlier words claim spots first and a later word
        // that would overlap moves on to another sentence.
        foreach (var word in words.OrderBy(w => w.WordNo))
        {
            if (string.IsNullOrWhiteSpace(word.Word) || string.IsNullOrWhiteSpace(word.Meaning)) continue;
            var order = Enumerable.Range(0, lines.Count).ToList();
            // SentenceNo is 1-based, and that sentence is tried first: SentenceNo 3 with 5 lines
            // gives the order [2,0,1,3,4].
            if (word.SentenceNo is { } n && n >= 1 && n <= lines.Count)
            {
                order.Remove(n - 1);
                order.Insert(0, n - 1);
            }
            foreach (var i in order)
            {
                var spot = Locate(lines[i].Eng, word.Word.Trim());
                if (spot is null) continue;
                // Skips a sentence where the found spot overlaps a word already placed there.
                if (bySentence.Any(f => f.SentenceIndex == i
                    && f.Start < spot.Value.Item1 + spot.Value.Item2
                    && spot.Value.Item1 < f.Start + f.Length)) continue;
                bySentence.Add(new LibraryReadWord(i, spot.Value.Item1, spot.Value.Item2,
                    word.Word.Trim(), word.Meaning.Trim(), word.Pos));
                // Each word is placed at most once.
                break;
            }
        }
        // Sorted by sentence and then by position within it.
        return bySentence.OrderBy(f => f.SentenceIndex).ThenBy(f => f.Start).ToList();
    }

    /// <summary>단어가 문장 어디에 있는지.</summary>
    /// <remarks>
    /// 띄어쓰기가 있는 단어는 문장 안에서 그대로 찾는다.
    /// 그 밖에는 문장을 낱말로 잘라 놓고 단어와 같은 낱말(또는 그 형태)인지만 본다.
    /// </remarks>
    private static (int, int)? Locate(string sentence, string word)
    {
        // A phrase is matched as a case-insensitive substring, without checking token boundaries.
        if (word.Contains(' '))
        {
            var exact = sentence.IndexOf(word, StringComparison.OrdinalIgnoreCase);
            return exact >= 0 ? (exact, word.Length) : null;
        }
        // For a single word, the first token in the sentence that is a form of it wins.
        var target = word.ToLowerInvariant();
        foreach (Match m in Token.Matches(sentence))
            if (IsFormOf(m.Value.ToLowerInvariant(), target)) return (m.Index, m.Length);
        return null;
    }

    /// <summary>형태가 다른 같은 단어인지 — says·saying·states, tried·trying·tries.</summary>
    private static bool IsFormOf(string token, string word)
    {
        if (token == word) return true;
        // Only the endings in Endings count, so "play" matches "plays" and "played" but not
        // "player's".
        // "d" counts only after an e ("like", "liked") and "ly" only after three letters or more,
        // so "an" does not match "and", nor "on" "only".
        if (token.StartsWith(word, StringComparison.Ordinal) && Endings.Contains(token[word.Length..])
            && (token[word.Length..] != "d" || word.EndsWith('e'))
            && (token[word.Length..] != "ly" || word.Length > 2)) return true;
        // "make" matches "making".
        if (word.Length > 2 && word.EndsWith('e') && token == word[..^1] + "ing") return true;
        // "try" matches "tries" and "tried", and "happy" matches "happier" and "happiest".
        if (word.Length > 2 && word.EndsWith('y')
            && (token == word[..^1] + "ies" || token == word[..^1] + "ied"
                || token == word[..^1] + "ier" || token == word[..^1] + "iest")) return true;
        return false;
    }
}
