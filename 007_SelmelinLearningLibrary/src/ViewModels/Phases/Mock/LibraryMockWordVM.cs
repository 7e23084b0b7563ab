using System.Text.RegularExpressions;
using System.Windows.Input;
using Selmelin.Learning.Kit.Audio.Playback;
using Selmelin.Shared.Academy;
using Selmelin.WPF.Common.Models.Content.Library;
using Selmelin.WPF.Common.Models.Content.Mocktest;
using Selmelin.WPF.Common.ViewModels.Base;

namespace Selmelin.Learning.Library.ViewModels.Phases.Mock;

#region 이 학생이 지금 보는 단어 한 개 — 화면의 한 항목

/// <summary>모의고사 단어 한 개 — 목록의 한 항목으로, 카드와 조각 줄을 함께 가진다.</summary>
public sealed class MockWordItem : BaseViewModel
{
    private bool _isOpen;

    public MockWordItem(MocktestWord source, int no, Action<MockWordItem> toggle)
    {
        No = no;
        Word = source.Word;
        Meaning = source.Meaning;
        SentenceId = source.SentenceId;
        AudioUrl = source.AudioUrl;
        IsSplit = source.IsSplit;
        Note = source.EtymologyNote;
        // The index marks only the first part, which decides whether a dash is drawn before it.
        Parts = source.Parts.Select((p, i) => new MockWordPartItem(p, i)).ToList();
        ToggleCommand = new RelayCommand(() => toggle(this));
        Card = new LibraryWordCard(new LibraryWord { Word = source.Word, Meaning = source.Meaning }, no);
    }

    public int No { get; }
    public string Word { get; }
    public string Meaning { get; }
    public long SentenceId { get; }
    public string AudioUrl { get; }

    /// <summary>쪼갬 가족 — true면 조각을 찍으며 쓰고, false면 원어 하나를 쓴다.</summary>
    public bool IsSplit { get; }
    public bool IsVocab => !IsSplit;

    /// <summary>어원 설명 — 쓰기 탭의 줄에는 뒤쪽에 오른쪽 화살표를 붙인다.</summary>
    public string Note { get; }
    public string NoteArrow => Note.Length > 0 ? Note + " →" : "";

    /// <summary>가족·층별 조각 — 단어 탭의 분해 줄이다.</summary>
    public IReadOnlyList<MockWordPartItem> Parts { get; }

    public ICommand ToggleCommand { get; }

    /// <summary>단어 카드 — 처음엔 낱말과 뜻만 담고, 문장을 받으면 WithSentence로 바꾼다.</summary>
    public LibraryWordCard Card { get; private set; }
    internal void WithSentence(LibrarySentenceLine line, LibraryReadWord spot)
        => Card = new LibraryWordCard(Card.Source, No, line, spot);   // new — 출처는 둔다

    /// <summary>펼쳐 둔 한 항목 — 탭을 했던 그 항목만 열리고, 다른 항목은 닫힌다.</summary>
    public bool IsOpen
    {
        get => _isOpen;
        set => SetProperty(ref _isOpen, value);
    }

    private bool _seen;

    /// <summary>이 항목을 한 번이라도 펼쳤는지.</summary>
    public bool Seen
    {
        get => _seen;
        set => SetProperty(ref _seen, value);
    }
}

/// <summary>단어의 조각 하나 — 글씨와 설명, 종류와 그 이름이다.</summary>
public sealed class MockWordPartItem
{
    public MockWordPartItem(MocktestWordPart part, int index)
    {
        Text = part.Text;
        Hint = part.Hint;
        Kind = part.Kind;
        IsFirst = index == 0;
        Name = part.Kind switch { "PRE" => "접두사", "SUF" => "접미사", "ROOT" => "어원", _ => ModuleCatalog.Label("WORD") };
    }

    public string Text { get; }        // 글씨
    public string Hint { get; }        // 뜻·설명 — 없으면 빈 줄이 된다
    public string Kind { get; }        // ROOT PRE SUF WORD

    /// <summary>종류 이름 — 어원·접두사·접미사, 그리고 글자 없는 층은 단어.</summary>
    public string Name { get; }

    public bool IsFirst { get; }       // 앞말 – 뒷말의 줄표를 가르는 차례

    /// <summary>글씨에 맞춘 칸 너비 — 줄표와 다른 칸이 넓은 칸의 글씨 뒤로 배기지 않게 가른다.</summary>
    public double MinWidth => Math.Max(TextWidth(Name, 12), TextWidth(Hint, 14)) + 14;

    /// <summary>글씨 너비의 어림값 — 한글 글자는 이만큼, 그 밖의 글자는 그 절반쯤이다.</summary>
    private static double TextWidth(string s, double px) => s.Sum(ch => ch is >= '가' and <= '힣' ? px : px * 0.55);
}

#endregion

#region 단어 쓰기 탭 — 단어마다 칸을 차례로 열어 쓰게 한다

/// <summary>단어 쓰기 연습 — 단어마다 조각 칸과 합친 말 칸을 차례로 열고, 다 쓰면 소리를 들려준 뒤 다음 단어로 넘긴다.</summary>
public sealed class LibraryMockWordWriteViewModel : BaseViewModel
{
    /// <summary>합친 말을 맞힌 뒤 소리 전의 쉼(BeforeSound)과 소리 뒤의 쉼(AfterSound).</summary>
    private const int BeforeSoundMs = 400, AfterSoundMs = 300;

    /// <summary>소리가 나지 않았을 때 다음 단어로 넘기기 전의 쉼.</summary>
    private const int SilentShowMs = 1000;

    private readonly ISoundEffectPlayer _sounds;
    private readonly Func<string, CancellationToken, Task>? _playSound;
    private readonly Func<double> _paceScale;
    private readonly Action _changed;
    private CancellationTokenSource? _cts;
    private int _wordIndex;
    private bool _isAllDone;

    public IReadOnlyList<MockWriteWord> Words { get; private set; } = [];

    public LibraryMockWordWriteViewModel(ISoundEffectPlayer sounds, Func<double> paceScale, Action changed,
        Func<string, CancellationToken, Task>? playSound = null)
    { _sounds = sounds; _playSound = playSound; _paceScale = paceScale; _changed = changed; }

    public int WordIndex { get => _wordIndex; private set { SetProperty(ref _wordIndex, value); OnPropertyChanged(nameof(Current)); OnPropertyChanged(nameof(NoText)); } }
    /// <summary>
    /// Clamped so a stray index still yields a word; null only when there are no words.
    /// </summary>
    public MockWriteWord? Current => Words.Count > 0 ? Words[Math.Clamp(WordIndex, 0, Words.Count - 1)] : null;

    public string NoText => (WordIndex + 1).ToString();
    public string CountText => $"/ {Words.Count}";
    public bool IsAllDone { get => _isAllDone; private set => SetProperty(ref _isAllDone, value); }

    /// <summary>단어들로 새 연습을 만들고 첫 단어의 첫 칸을 연다.</summary>
    public void Start(IEnumerable<MockWordItem> words)
    {
        Stop();
        Words = words.Select(w => new MockWriteWord(w)).ToList();
        OnPropertyChanged(nameof(Words)); OnPropertyChanged(nameof(CountText));
        IsAllDone = false; WordIndex = 0; Open(0);
    }

    public void Reset()
    { Stop(); Words = []; OnPropertyChanged(nameof(Words)); IsAllDone = false; WordIndex = 0; }

    public void Enter(MockWriteBox box)
    {
        // Ignores boxes that are not open and blank answers, so an empty Enter is neither a miss
        // nor a pass.
        var word = Current; if (word is null || !box.IsActive || box.Text.Trim().Length == 0) return;
        if (!Same(box.Text, box.Model)) { box.Miss(); _sounds.Play(SoundEffect.WrongTap); return; }

        box.Pass();
        // Only the whole-word box ends the word; a part box opens the next box instead.
        if (ReferenceEquals(box, word.Whole)) _ = FinishWordAsync(word);
        else word.OpenNext();
    }

    private async Task FinishWordAsync(MockWriteWord word)
    {
        word.IsDone = true;
        // Read before any await, since the delays below let WordIndex change only through this
        // same method.
        var last = WordIndex >= Words.Count - 1;
        // On the last word IsAllDone is raised at once, before the audio, so the finished state
        // shows while the sound still plays.
        if (last) { IsAllDone = true; _changed(); }
        // Cancels the previous finish sequence, so a second quick finish cannot advance WordIndex
        // twice.
        var ct = NewToken();
        try
        {
            await DelayAsync(BeforeSoundMs, ct);
            var played = await PlayAsync(word, ct);
            await DelayAsync(played ? AfterSoundMs : SilentShowMs, ct);   // 소리 난 날의 뒤쉼, 안 난 날의 쉼
            // WordIndex stays on the last word, so Current keeps showing it.
            if (last) return;   // 끝낸 단어는 그대로 보여 두고 멈춘다
            WordIndex++; Open(WordIndex);
        }
        catch (OperationCanceledException) { /* 연습을 멈추거나 새로 시작한 경우 */ }
    }

    /// <summary>합친 말을 맞힌 뒤 들려주는 낱말 소리 — 나는 동안 IsSpeaking을 켠다.</summary>
    private async Task<bool> PlayAsync(MockWriteWord word, CancellationToken ct)
    {
        if (_playSound is null || word.AudioUrl.Length == 0) return false;
        word.IsSpeaking = true;
        try { await _playSound(word.AudioUrl, ct); return true; }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) { Selmelin.WPF.Common.Services.System.AppLog.Warn($"[Library] 모의고사 단어 연습2 낱말 소리 실패 — {word.Word}", ex); return false; }
        finally { word.IsSpeaking = false; }
    }

    private async Task DelayAsync(int ms, CancellationToken ct)
    {
        // The pause is scaled by the pace factor, e.g. 400 ms at 0.5 is 200 ms; a result of 0 or
        // less skips the wait but still honours cancellation.
        var pace = (int)Math.Round(ms * _paceScale());
        if (pace > 0) await Task.Delay(pace, ct);
        // Checked even when no delay ran, so a cancelled token never lets the next step run.
        ct.ThrowIfCancellationRequested();
    }

    /// <summary>index번째 단어를 지금 단어로 표시하고 그 첫 칸을 연다.</summary>
    private void Open(int index)
    { foreach (var (w, i) in Words.Select((w, i) => (w, i))) w.IsCurrent = i == index; if (index < Words.Count) Words[index].Begin(); _changed(); }

    public static bool Same(string written, string model)
    {
        var a = Plain(written); if (a.Length == 0) return false;
        // Accepts the whole model or any one comma-separated alternative, so "go, went" matches
        // either "go" or "went"; an answer that is empty after cleaning never matches.
        return a == Plain(model) || model.Split(',').Any(m => Plain(m) == a);
    }

    /// <summary>
    /// Drops parenthesized notes first, then whitespace, tilde, period, comma, middle dot and
    /// hyphen, so "re-(back) turn" and "return" compare equal.
    /// </summary>
    private static string Plain(string s) => Regex.Replace(Regex.Replace(s ?? "", @"\([^)]*\)", ""), @"[\s~.,·\-]", "");

    private CancellationToken NewToken()
    { _cts?.Cancel(); _cts = new CancellationTokenSource(); return _cts.Token; }

    public void Stop() { _cts?.Cancel(); _cts = null; }

    /// <summary>그림용 — 앞의 칸들을 맞게 쓰고, step 단계에서 멈춘다.</summary>
    public void Preview(IEnumerable<MockWordItem> words, int index, int step, bool wrong)
    {
        Start(words);   // 새 연습이라 첫째 칸이 열린다(OpenNext)
        // Start already opened word 0; this moves the current mark to the requested index, which
        // Begin opens only if untouched.
        WordIndex = Math.Clamp(index, 0, Words.Count - 1); Open(WordIndex);
        var word = Words[WordIndex];
        var boxes = word.Boxes;
        // Fills the first step boxes with their correct text; step beyond the box count stops at
        // the last box.
        for (var n = 0; n < Math.Min(step, boxes.Count); n++)
        {
            boxes[n].Text = boxes[n].Model;
            if (!ReferenceEquals(boxes[n], word.Whole)) Enter(boxes[n]);    // 칸을 넘기며 보낸다
            else { boxes[n].Pass(); word.IsDone = true; word.IsSpeaking = word.AudioUrl.Length > 0; IsAllDone = WordIndex >= Words.Count - 1; }
        }
        // Cancels anything Enter may have started so the preview stays frozen.
        Stop();
        if (!wrong) return;
        // The wrong-answer look goes on the box left open after the filled steps, if any.
        var t = word.Boxes.FirstOrDefault(b => b.IsActive);
        if (t is not null) { t.Text = "다른 글"; t.Miss(); }
    }
}

/// <summary>쓰는 단어 하나 — 조각 칸들과 합친 말 칸을 차례로 연다.</summary>
public sealed class MockWriteWord : BaseViewModel
{
    public MockWriteWord(MockWordItem source)
    {
        Word = source.Word; IsSplit = source.IsSplit;
        Note = source.Note; Meaning = source.Meaning; AudioUrl = source.AudioUrl;
        Joined = source.IsSplit ? source.Parts.Select(p => new MockJoinedPiece(p.Text, p.Kind)).ToList() : [new MockJoinedPiece(source.Word, "")];
        Parts = source.IsSplit ? source.Parts.Select(p => new MockWriteBox(p.Text, p.Hint, p.Kind, p.Name, p.IsFirst)).ToList() : [];
        // The whole box's model is the meaning, so the student types the meaning, checked by Same.
        Whole = new MockWriteBox("", source.Meaning, "", "", isFirst: true);   // 합친 말 칸엔 낱말 머리말이 없다
        // The whole-word box always comes last, so it opens only after every part box is done.
        Boxes = Parts.Append(Whole).ToList();
    }

    public string Word { get; }
    public bool IsSplit { get; }
    public bool IsVocab => !IsSplit;
    public string Note { get; }
    public bool HasNote => Note.Length > 0;
    public string Meaning { get; }
    public string AudioUrl { get; }
    public IReadOnlyList<MockJoinedPiece> Joined { get; }
    public IReadOnlyList<MockWriteBox> Parts { get; }
    public MockWriteBox Whole { get; }
    public IReadOnlyList<MockWriteBox> Boxes { get; }

    private bool _showWhole;
    public bool ShowWhole { get => _showWhole; private set => SetProperty(ref _showWhole, value); }
    /// <summary>이 단어가 지금 쓰는 단어인지.</summary>
    private bool _isCurrent;
    public bool IsCurrent { get => _isCurrent; set => SetProperty(ref _isCurrent, value); }

    /// <summary>이 단어를 다 썼는지.</summary>
    private bool _isDone;
    public bool IsDone { get => _isDone; set { SetProperty(ref _isDone, value); OnPropertyChanged(nameof(IsWriting)); } }
    public bool IsWriting => !IsDone;

    /// <summary>낱말 소리가 나는 동안 켜진다.</summary>
    private bool _isSpeaking;
    public bool IsSpeaking { get => _isSpeaking; set => SetProperty(ref _isSpeaking, value); }

    /// <summary>열려 있거나 끝난 칸이 하나도 없을 때만 첫 칸을 연다.</summary>
    internal void Begin() { if (Boxes.All(b => !b.IsActive && !b.IsDone)) OpenNext(); }

    /// <summary>다음 닫힌 칸을 연다 — 빈 칸이면 쓸 말이 없으니 맞힌 칸으로 치고 넘어간다.</summary>
    internal void OpenNext()
    {
        foreach (var b in Boxes)
        {
            if (b.IsDone) continue;
            // A part with no text has nothing to type, so it passes on its own; the whole-word box
            // is never skipped this way even if its model is blank.
            if (b.Model.Trim().Length == 0 && !ReferenceEquals(b, Whole)) { b.Pass(); continue; }
            // ShowWhole turns on only when the whole-word box is the one being opened.
            ShowWhole = ReferenceEquals(b, Whole);
            b.Open();
            break;
        }
    }
}

/// <summary>쓰는 칸 하나 — 칸의 폭을 글씨에 맞추어 둔다.</summary>
public sealed class MockWriteBox : BaseViewModel
{
    public MockWriteBox(string piece, string model, string kind, string name, bool isFirst)
    { Piece = piece; Model = model; Kind = kind; Name = name; IsFirst = isFirst; }

    public string Piece { get; }   // 조각 글씨 — 합친 말 칸은 비어 있다
    public string Model { get; }   // 바른 글 — 안 보이지만 칸의 폭은 이만큼 잡힌다
    public string Kind { get; }    // ROOT PRE SUF WORD
    public string Name { get; }    // 어원·접두사·접미사 / 단어(글씨 없는 층)
    public bool IsFirst { get; }

    /// <summary>칸의 폭 — 조각 글씨와 바른 글 중 넓은 쪽에 맞추되, 170보다 좁지 않게 한다.</summary>
    public double ColumnWidth => Math.Max(170, Math.Max(Piece.Length * 44 + 16, TextWidth(Model) + 48));

    /// <summary>글씨 너비의 어림값 — 한글 글자는 22, 그 밖의 글자는 12.5로 친다.</summary>
    private static double TextWidth(string s) => s.Sum(ch => ch is >= '가' and <= '힣' ? 22 : 12.5);

    private string _text = "";
    /// <summary>
    /// Any change to the text clears the wrong mark, so a miss shows only until the student edits.
    /// </summary>
    public string Text { get => _text; set { if (_text == value) return; SetProperty(ref _text, value); IsWrong = false; } }

    private bool _isActive;
    public bool IsActive { get => _isActive; private set { SetProperty(ref _isActive, value); OnPropertyChanged(nameof(IsLocked)); } }
    private bool _isDone;
    public bool IsDone { get => _isDone; private set { SetProperty(ref _isDone, value); OnPropertyChanged(nameof(IsLocked)); } }
    public bool IsLocked => !IsActive && !IsDone;   // 아직 넘어오지 않은 칸 — 입력기를 그리지 않는다

    private bool _isWrong;
    public bool IsWrong { get => _isWrong; private set => SetProperty(ref _isWrong, value); }

    public event EventHandler? Missed;

    /// <summary>칸이 열릴 때 입력칸에 포커스를 달라고 알린다.</summary>
    public event EventHandler? FocusRequested;
    private bool _focusWish;
    /// <summary>열릴 때 남긴 포커스 요청을 한 번만 돌려주고 지운다.</summary>
    public bool TakeFocusWish() { var w = _focusWish; _focusWish = false; return w; }

    internal void Open() { IsActive = true; _focusWish = true; FocusRequested?.Invoke(this, EventArgs.Empty); }
    internal void Pass() { IsActive = false; IsWrong = false; IsDone = true; }
    internal void Miss() { IsWrong = true; Missed?.Invoke(this, EventArgs.Empty); }
}

/// <summary>이어 붙인 낱말의 한 조각 — 글씨와 그 종류다.</summary>
public sealed record MockJoinedPiece(string Text, string Kind);

#endregion
