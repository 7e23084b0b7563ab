using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Selmelin.WPF.Common.Models.Content.Library;
using Selmelin.WPF.Common.Models.Content.Mocktest;
using Selmelin.WPF.Common.Services.Network.ApiClients;
using Selmelin.WPF.Common.ViewModels.Base;

namespace Selmelin.Learning.Library.ViewModels.Phases;

public sealed record TranslateSentence(long SentenceId, string[] EngChunks, string[] KorChunks)
{
    public static TranslateSentence From(LibrarySentence s) => new(s.SentenceId, s.EngChunks, s.KorChunks);
    public static TranslateSentence From(MocktestSentence s) => new(s.SentenceId, s.EngChunks, s.KorChunks);
}

public sealed class LibraryTranslateLine : BaseViewModel
{
    private TranslateState _state = TranslateState.Todo;
    private double _reservedHeight;
    /// <summary>
    /// Each value k means a cut after word k, and only 0 to Words.Length - 2 are accepted; the
    /// sorted set keeps the chunks in order and holds no duplicates.
    /// </summary>
    private readonly SortedSet<int> _cuts = new();
    private LibraryTranslationGrade? _grade;

    public LibraryTranslateLine(TranslateSentence sentence, int index)
    {
        Source = sentence;
        Index = index;
        // Joining and then splitting flattens chunks that contain spaces into single words, and
        // removing empty entries drops doubled spaces.
        Words = string.Join(' ', sentence.EngChunks)
            .Split(' ', System.StringSplitOptions.RemoveEmptyEntries);
        Rebuild();
    }

    public TranslateSentence Source { get; }
    public int Index { get; }
    public string No => (Index + 1).ToString();
    public string[] Words { get; }
    public ObservableCollection<LibraryTranslateChunk> Chunks { get; } = new();
    public ObservableCollection<LibraryTranslateGroupRow> Groups { get; } = new();
    public System.Action<LibraryTranslateLine>? CutsChanged { get; set; }

    public TranslateState State
    {
        get => _state;
        set
        {
            if (_state == value) return;
            SetProperty(ref _state, value);
            OnPropertyChanged(nameof(IsActive)); OnPropertyChanged(nameof(IsDone)); OnPropertyChanged(nameof(IsTodo)); Rebuild();
        }
    }

    public bool IsActive => State == TranslateState.Active;
    public bool IsDone => State == TranslateState.Done;
    public bool IsTodo => State == TranslateState.Todo;
    public double ReservedHeight { get => _reservedHeight; set => SetProperty(ref _reservedHeight, value); }
    public IReadOnlyCollection<int> Cuts => _cuts;
    public bool HasCuts => _cuts.Count > 0;

    public void ToggleCut(int k)
    {
        // A cut after the last word would leave an empty chunk; with 5 words, k may only be 0 to
        // 3.
        if (!IsActive || k < 0 || k >= Words.Length - 1) return;
        if (!_cuts.Remove(k)) _cuts.Add(k);
        Rebuild();
        OnPropertyChanged(nameof(HasCuts));
        // The listener is told after Rebuild, so it sees the new chunks.
        CutsChanged?.Invoke(this);
    }

    public void SetWritten(IEnumerable<int> cuts, IReadOnlyList<string> answers)
    {
        _cuts.Clear();
        foreach (var k in cuts)
            if (k >= 0 && k < Words.Length - 1) _cuts.Add(k);
        Rebuild();
        // Answers are matched to chunks by position; extra answers are ignored, and chunks past
        // the list keep any carried-over text.
        for (var i = 0; i < Chunks.Count && i < answers.Count; i++) Chunks[i].Answer = answers[i];
        OnPropertyChanged(nameof(HasCuts));
    }

    private void Rebuild()
    {
        // Answers are keyed by first word. With 6 words and a cut at 2, the chunks are (0,2) and
        // (3,5); adding a cut at 4 gives (0,2), (3,4) and (5,5), where the first two keep their
        // text and the third starts empty.
        var typed = Chunks.ToDictionary(c => c.FirstWord, c => c.Answer);
        Chunks.Clear();
        var bounds = State == TranslateState.Todo ? new List<int>() : _cuts.ToList();
        var ranges = new List<(int first, int last)>();
        var from = 0;
        // With cuts {1,3} and 6 words, the ranges are (0,1), (2,3) and (4,5).
        foreach (var k in bounds) { ranges.Add((from, k)); from = k + 1; }
        ranges.Add((from, Words.Length - 1));
        for (var i = 0; i < ranges.Count; i++)
        {
            var (first, last) = ranges[i];
            Chunks.Add(new LibraryTranslateChunk(this, i, first, last, i < ranges.Count - 1)
            {
                Answer = typed.TryGetValue(first, out var a) ? a : ""
            });
        }
    }

    public IReadOnlyList<string> Answers => Chunks.Select(c => c.Answer ?? "").ToList();

    public Task? Grading { get; set; }

    public LibraryTranslationGrade? Grade
    {
        get => _grade;
        set
        {
            // Clearing Groups on a null grade removes the comparison rows; every property that
            // depends on the grade is then raised.
            SetProperty(ref _grade, value);
            Groups.Clear();
            if (value is not null)
                foreach (var g in value.Groups) Groups.Add(new LibraryTranslateGroupRow(g, Source));
            OnPropertyChanged(nameof(Score));
            OnPropertyChanged(nameof(ScoreText));
            OnPropertyChanged(nameof(Tier));
            OnPropertyChanged(nameof(IsGraded));
            OnPropertyChanged(nameof(CutDiffers));
            OnPropertyChanged(nameof(DiffNote));
        }
    }

    public bool IsGraded => Grade is not null;
    public int Score => Grade?.SentenceScore ?? 0;
    public string ScoreText => IsGraded ? LibraryBookStartViewModel.PointText(Score) : "–";
    public string Tier => LibraryReadAlongLine.TierOf(Score);

    public string CutText => string.Join("  /  ", Chunks.Select(c => c.Eng));
    public bool CutDiffers => Grade is { SameCuts: false };
    public string DiffNote => HasCuts
        ? "끊은 자리가 정답과 달라서, 겹치는 덩어리끼리 묶어 비교했어요"
        : "끊지 않고 썼어요 — 문장 전체로 비교했어요 · 정답은 끊어 읽기로 보여 줘요";

    public void RaiseResult() => OnPropertyChanged(nameof(CutText));

    public void Reset()
    {
        _cuts.Clear();
        Grading = null;
        Grade = null;
        State = TranslateState.Todo;
        Chunks.Clear();
        Rebuild();
        OnPropertyChanged(nameof(HasCuts));
    }
}

public sealed class LibraryTranslateChunk : BaseViewModel
{
    public LibraryTranslateChunk(LibraryTranslateLine line, int order, int first, int last, bool slashAfter)
    {
        Line = line;
        Order = order;
        FirstWord = first;
        LastWord = last;
        // Copying i into at gives each command its own word index. A word gets a gap toggle when
        // the line is Active, or a plain space otherwise, but never after the chunk's last word.
        for (var i = first; i <= last; i++)
        {
            var at = i;
            Words.Add(new LibraryTranslateWord(
                line.Words[i],
                i < last && line.IsActive,
                i < last && !line.IsActive,
                new RelayCommand(() => line.ToggleCut(at)),
                line.Words[i] + " 뒤를 / 로 나누기"));
        }
        SlashButton = slashAfter && line.IsActive;
        SlashText = slashAfter && line.IsDone;
        // Removes the cut after this chunk's last word, which joins it with the next chunk.
        UnslashCommand = new RelayCommand(() => line.ToggleCut(last));
    }

    public LibraryTranslateLine Line { get; }
    public int Order { get; }
    public int FirstWord { get; }
    public int LastWord { get; }
    public ObservableCollection<LibraryTranslateWord> Words { get; } = new();
    public string Eng => string.Join(' ', Line.Words[FirstWord..(LastWord + 1)]);
    public bool SlashButton { get; }
    public bool SlashText { get; }
    public System.Windows.Input.ICommand UnslashCommand { get; }
    public bool ShowBox => Line.IsActive;
    public bool ShowWritten => Line.IsDone;

    private string _answer = "";
    public string Answer
    {
        get => _answer;
        set
        {
            // Null is stored as an empty string. IsEmpty is only cleared here, once the text is
            // not blank; something else must set it.
            SetProperty(ref _answer, value ?? "");
            OnPropertyChanged(nameof(WrittenText));
            if (IsEmpty && _answer.Trim().Length > 0) IsEmpty = false;
        }
    }
    /// <summary>
    /// Puts U+2060 (word joiner) between a word's letters so it does not break inside a word, and
    /// collapses runs of spaces.
    /// </summary>
    public string WrittenText => string.Join(' ', (Answer ?? "").Trim()
        .Split(' ', System.StringSplitOptions.RemoveEmptyEntries)
        .Select(w => string.Join('\u2060', w.ToCharArray())));

    private bool _isEmpty;
    public bool IsEmpty { get => _isEmpty; set => SetProperty(ref _isEmpty, value); }
    public string Placeholder => Order == 0 ? "우리말로" : "";

    private bool _wantsFocus;
    public event System.EventHandler? FocusRequested;
    public void RequestFocus()
    {
        _wantsFocus = true;
        FocusRequested?.Invoke(this, System.EventArgs.Empty);
    }
    public bool TakeFocusWish()
    {
        // Reading the flag also clears it, so each focus request is acted on once; WantsFocus
        // reads it without clearing.
        var v = _wantsFocus;
        _wantsFocus = false;
        return v;
    }
    public bool WantsFocus => _wantsFocus;
}

public sealed record LibraryTranslateWord(
    string Text, bool HasGap, bool HasSpace,
    System.Windows.Input.ICommand ToggleCommand, string GapLabel);

public sealed class LibraryTranslateGroupRow
{
    public LibraryTranslateGroupRow(LibraryTranslationGroup g, TranslateSentence sentence)
    {
        Eng = g.Eng;
        Mine = string.IsNullOrWhiteSpace(g.Mine) ? "(비어 있음)" : g.Mine;
        Answer = g.Answer;
        Score = g.Score;
        // ChunkFrom and ChunkTo are 1-based and are clamped to 1 to n. With 4 English chunks, 3
        // Korean chunks and a group of 2 to 5, k runs 2 to 3, and only k = 2 gets a following
        // slash.
        var n = System.Math.Min(sentence.EngChunks.Length, sentence.KorChunks.Length);
        var last = System.Math.Min(n, g.ChunkTo);
        for (var k = System.Math.Max(1, g.ChunkFrom); k <= last; k++)
            Cuts.Add(new LibraryTranslateModelCut(sentence.EngChunks[k - 1], sentence.KorChunks[k - 1], k < last));
    }
    public string Eng { get; }
    public string Mine { get; }
    public string Answer { get; }
    public int Score { get; }
    /// <summary>
    /// A score of 100 or more is Good, 0 or less is Low, and anything in between is Mid.
    /// </summary>
    public string Kind => Score >= 100 ? "Good" : Score <= 0 ? "Low" : "Mid";
    public bool IsMulti => Cuts.Count > 1;
    public List<LibraryTranslateModelCut> Cuts { get; } = new();
}
